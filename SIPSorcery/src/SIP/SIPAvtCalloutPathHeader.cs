/*
 * Holds a two-valued call-out path and converts it to and from header text. ParseHeader trims the
 * input and compares it without regard to case, and any text other than "whatsapp" or "teams"
 * gives TEAMS. ToString writes the value back in lowercase, so a parsed header always prints in a
 * standard form.
 */
namespace SIPSorcery.SIP
{
    public enum SIPCallOutPathEnum
    {
        TEAMS = 0,
        WHATSAPP = 1,
    }

    public class SIPAvtCalloutPathHeader
    {
        private SIPCallOutPathEnum m_calloutPath;

        /// <summary>
        /// The callout path the call should be using.
        /// </summary>
        public SIPCallOutPathEnum CalloutPath
        {
            get { return m_calloutPath; }
            set { m_calloutPath = value; }
        }

        public static SIPAvtCalloutPathHeader ParseHeader(string headerStr)
        {
            var calloutHeader = new SIPAvtCalloutPathHeader();

            // The null-conditional keeps a null input from throwing; null then fails both
            // comparisons and falls to the default.
            var pathHeader = headerStr?.Trim();
            if (string.Equals(pathHeader, "whatsapp", System.StringComparison.OrdinalIgnoreCase))
            {
                calloutHeader.CalloutPath = SIPCallOutPathEnum.WHATSAPP;
            }
            else if (string.Equals(pathHeader, "teams", System.StringComparison.OrdinalIgnoreCase))
            {
                calloutHeader.CalloutPath = SIPCallOutPathEnum.TEAMS;
            }
            else
            {
                // Default.
                calloutHeader.CalloutPath = SIPCallOutPathEnum.TEAMS;
            }

            return calloutHeader;
        }

        public override string ToString()
        {
            switch (CalloutPath)
            {
                case SIPCallOutPathEnum.WHATSAPP:
                    return "whatsapp";
                // Any value other than WHATSAPP, including an undefined cast integer, prints as
                // teams, matching the parser's default.
                default:
                    return "teams";
            }
        }
    }
}
