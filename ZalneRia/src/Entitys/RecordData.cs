/*
 * Pairs an optional Cdr with its Record bytes held in a growable list.
 */
using System.Collections.Generic;

namespace ZalneRia.Entitys
{
    public class RecordData
    {
        public CDR? Cdr { get; set; }
        public List<byte> Record { get; set; }
    }
}
