// ============================================================================
// FileName: SIPAvtUnitHeader.cs
//
// Description:
// Sets the information of a SIP User Agent.
// ============================================================================

using System.Text.RegularExpressions;

namespace SIPSorcery.SIP
{
    public class SIPAvtUnitHeader
    {
        private string m_hardwareIdentifier = "";
        private string m_softwareIdentifier = "";
        private string m_softwareVersion = "";

        /// <summary>
        /// Identifies the hardware of the SIP User Agent.
        /// </summary>
        public string HardwareIdentifier
        {
            get { return m_hardwareIdentifier; }
            set { m_hardwareIdentifier = value; }
        }

        /// <summary>
        /// Identifies the software the SIP User Agent is using.
        /// </summary>
        public string SoftwareIdentifier
        {
            get { return m_softwareIdentifier; }
            set { m_softwareIdentifier = value; }
        }

        /// <summary>
        /// The software version of the software of the SIP User Agent.
        /// E.g. 3.14.1
        /// </summary>
        public string SoftwareVersion
        {
            get { return m_softwareVersion; }
            set { m_softwareVersion = value; }
        }

        public static SIPAvtUnitHeader ParseHeader(string headerStr)
        {
            // The greedy groups let a value contain ';', with the split made at the last ";APPL="
            // and ";VER=". The keys must appear in this order and are case-sensitive.
            var unitRegex = new Regex("^HW=(?<hwId>.*);APPL=(?<swId>.*);VER=(?<swVer>.*)$");

            var unitHeader = new SIPAvtUnitHeader();

            // All spaces are removed, including those inside values, so "HW=Box 1" parses as
            // "Box1". A null header throws.
            var match = unitRegex.Match(headerStr.Trim().Replace(" ", ""));
            // If the format does not match, all three fields stay empty strings and no error is
            // raised.
            if (match.Success)
            {
                var hwIdMatch = match.Groups["hwId"];
                if (hwIdMatch.Success)
                {
                    unitHeader.HardwareIdentifier = hwIdMatch.Value;
                }
                var swIdMatch = match.Groups["swId"];
                if (swIdMatch.Success)
                {
                    unitHeader.SoftwareIdentifier = swIdMatch.Value;
                }
                var swVerMatch = match.Groups["swVer"];
                if (swVerMatch.Success)
                {
                    unitHeader.SoftwareVersion = swVerMatch.Value;
                }
            }

            return unitHeader;
        }

        public override string ToString()
        {
            // Mirrors the parse pattern, so values without spaces, or with ';' where it does not
            // precede "APPL=" or "VER=", survive a round trip.
            return $"HW={m_hardwareIdentifier};APPL={m_softwareIdentifier};VER={m_softwareVersion}";
        }
    }
}
