// ============================================================================
// FileName: SIPAvtStudioListHeader.cs
//
// Description:
// Sets the studio affiliation of a SIP User Agent.
// ============================================================================

using System.Collections.Generic;
using System.Linq;

namespace SIPSorcery.SIP
{
    public class SIPAvtStudioListHeader
    {
        /// <summary>
        /// Starts empty, so a header built without parsing prints as an empty string.
        /// </summary>
        private List<int> m_studios = new List<int>();

        /// <summary>
        /// The studio IDs that the agent is affiliated with.
        /// </summary>
        public List<int> Studios
        {
            get { return m_studios; }
            set { m_studios = value; }
        }

        public static SIPAvtStudioListHeader ParseHeader(string headerStr)
        {
            var studioListHeader = new SIPAvtStudioListHeader();
            var studios = new List<int>();

            // Spaces are stripped before splitting, so "2, 5 ,7" yields 2, 5 and 7; empty entries
            // from "2,,5" or a trailing comma fail int.TryParse and are skipped, while duplicates
            // are kept.
            foreach (var sId in headerStr.Trim().Replace(" ", "").Split(','))
            {
                if (int.TryParse(sId, out var studioId))
                {
                    studios.Add(studioId);
                }
            }

            studioListHeader.Studios = studios;
            return studioListHeader;
        }

        public override string ToString()
        {
            // Output is ascending whatever the parse order, so [7, 2, 5] prints "2,5,7", and the
            // list itself is not reordered.
            return string.Join(",", m_studios.OrderBy(s => s));
        }
    }
}
