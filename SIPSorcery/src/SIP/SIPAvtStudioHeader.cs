// ============================================================================
// FileName: SIPAvtStudioHeader.cs
//
// Description:
// Sets the studio affiliation of a SIP User Agent.
// ============================================================================

namespace SIPSorcery.SIP
{
    public class SIPAvtStudioHeader
    {
        private int m_studio;

        /// <summary>
        /// The studio ID that the agent is affiliated with.
        /// </summary>
        public int Studio
        {
            get { return m_studio; }
            set { m_studio = value; }
        }

        public static SIPAvtStudioHeader ParseHeader(string headerStr)
        {
            var studioHeader = new SIPAvtStudioHeader();
            // Unparseable or empty input leaves Studio at 0, so a header reading "0" cannot be
            // told apart from a missing or invalid one.
            if (int.TryParse(headerStr, out var studioId))
            {
                studioHeader.Studio = studioId;
            }

            return studioHeader;
        }

        public override string ToString()
        {
            // Formats only the integer, so ParseHeader(ToString()) gives back the same Studio.
            return $"{Studio}";
        }
    }
}
