/*
 * Returns the COM port names of devices whose Windows Plug and Play caption contains the given
 * driver name. First it reads device captions through WMI (Win32_PnPEntity), keeping those that
 * contain a "(COMn)" part. Then it keeps each system serial port name whose "(name)" appears in
 * one of those captions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZalneRia.Tools
{
    public class SerialPortHelper
    {
        /// <summary>
        /// 刷新com口列表
        /// </summary>
        public static List<string> RefreshPortList(string DriverName = "CH340")
        {
            List<string> CaptionList = new List<string>();

            // The WMI query is retried every 500 ms until it succeeds, with no limit, so the
            // method can block for as long as WMI fails.
            while (true)
            {
                try
                {
                    using ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
                   "SELECT * FROM Win32_PnPEntity");
                    Regex regex = new Regex(@"\(COM\d+\)");
                    using var found = searcher.Get();
                    foreach (var s in found)
                    {
                        // A caption such as "USB-SERIAL CH340 (COM3)" is kept; captions without a
                        // COM number or without the driver name are skipped.
                        if (s["Caption"] != null && regex.IsMatch(s["Caption"].ToString()) && s["Caption"].ToString().Contains(DriverName))
                        {

                            CaptionList.Add(s["Caption"].ToString());
                        }
                    }
                }
                catch
                {
                    Task.Delay(500).Wait();
                    continue;
                }
                break;
            }
            List<string> list= new List<string>();
            try
            {
                string[] ports = SerialPort.GetPortNames();//通过系统方法获取COM端口名
                foreach (string str in ports)
                {

                    string port = str;
                    // Cuts the name at a null character, so "COM3\0x" becomes "COM3".
                    if (str.IndexOf('\0') > 0)
                    {
                        port = str.Substring(0, str.IndexOf('\0'));
                    }
                    foreach (var item in CaptionList)
                    {                        
                        // Matching the parenthesised name keeps COM1 from matching a caption that
                        // holds "(COM10)".
                        if (item.Contains($"({port})"))
                        {
                            list.Add(port);
                            break;
                        }
                    }

                }
            }
            catch
            {
            }
            // Distinct removes repeated port names.
            return list.Distinct().ToList();
        }
    }
}
