/*
 * Device management command codes, grouped by numeric range: scanning and import, device and LED
 * actions, SMS cleanup, then script and result.
 */
using System.Collections.Generic;

namespace ZalneRiaComm.Enums
{
    /// <summary>
    /// 设备管理命令类型
    /// </summary>
    public enum DeviceManageCmdType : int
    {
        Scan = 0,
        List = 1,
        ImportSip = 2,
        /// <summary>
        /// Each member has a fixed value, so reordering these lines keeps the codes unchanged.
        /// </summary>
        CleanMinutes = 10,
        RereadAudioCard = 11,
        Reboot = 12,
        Delete = 13,
        GetApiSip = 14,
        LedRed = 15,
        LedGreen = 16,
        LedPurple = 17,
        LedBlinkGreen = 18,
        LedReset = 19,
        LedBlue = 20,
        LedWhite = 21,
        LedCyan = 22,
        SmsBackDelDays = 30,
        RunScript = 97,
        DeviceCMDResult = 98
    }
}
