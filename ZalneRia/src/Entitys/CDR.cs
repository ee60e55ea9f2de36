/*
 * Records one call: its identifiers, direction, parties, codec, start, answer and end times, the
 * RingSec and AnswerSec integers and a status string. AnswerTime is nullable, so it can stay null
 * when there is no answer time.
 */
using ZalneRiaComm.Enums;
using System;

namespace ZalneRia.Entitys
{
    public class CDR
    {
        public string CallID { get; set; }
        public string IMEI { get; set; }
        public string ICCID { get; set; }
        public DirectionType CdrType { get; set; }
        public string Caller { get; set; }
        public string Callee { get; set; }
        public string Codec { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset? AnswerTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public int RingSec { get; set; }
        public int AnswerSec { get; set; }
        public string Status { get; set; }
    }

}
