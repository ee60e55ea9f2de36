/*
 * Holds an app upgrade's version text, file details, release notes and download URL.
 */
using System;

namespace ZalneRiaComm.Entitys
{
    public class AppUpgradeInfo
    {
        public string? NewVersionStr { get; set; }
        /// <summary>
        /// Parsed anew on each read; blank text yields 0.0.0, and unparsable text throws.
        /// </summary>
        public Version NewVersion => new Version(string.IsNullOrWhiteSpace(NewVersionStr) ? "0.0.0" : NewVersionStr);
        public string? FileName { get; set; }
        public string? FileSize { get; set; }
        public DateTime VerUpdateTime { get; set; }
        public string? VerInfo { get; set; }
        public string? Url { get; set; }
    }
}
