using ZalneRia.Entitys;
using ZalneRia.Enums;
using ZalneRia.Tools;
using Newtonsoft.Json;
using NewLife.Serialization;
using SIPSorcery.Net;
using SIPSorceryMedia.Encoders;
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Management;
using HandyControl.Themes;
using HandyControl.Controls;
using System.Timers;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using System.Windows.Forms;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using MiniExcelLibs;

namespace ZalneRia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Walks the port list from the stored s.MaxId onward, so ports already handled on an
        /// earlier call are not visited again.
        /// </summary>
        private async void OnDeviceAdded()
        {
            for (int i = 0; ; i++)
            {
                string portName;
                try
                {
                    // Indexing past the end of GetPortNames throws before s.MaxId advances, and the
                    // catch returns; that is the only way out of the loop. s.MaxId advances even
                    // when a later step fails.
                    portName = SerialPort.GetPortNames()[s.MaxId];
                    s.MaxId++;
                }
                catch { return; }

                try
                {
                    // Serial port at 230400 baud with 100 ms read and write timeouts, so a silent
                    // handset cannot block for long.
                    CallDevice device = new CallDevice(new GSMSerialPort(portName, 230400));

                    device.SerialPort.ReadTimeout = 100;
                    device.SerialPort.WriteTimeout = 100;

                    try
                    {
                        // A port name already in s.PortDIC means the handset was plugged in again,
                        // so the stored device is reused and marked present instead of the new
                        // one.
                        if (s.PortDIC.ContainsKey(portName))
                        {
                            //如果串口已经存在，说明接口重插入

                            s.PortDIC[portName].IsRemoved = false;
                            if (s.PortDIC[portName].Device != null)
                            {
                                // Shows the re-plug in the SIM status, but only when a device
                                // record is attached.
                                s.PortDIC[portName].Device.SIMStatus = "手机重插";
                               
                            }
                            device = s.PortDIC[portName];
                        }
                    }
                    catch (Exception ex) { }

                }
                catch (Exception ex)
                { }
            }

        }

    }
}
