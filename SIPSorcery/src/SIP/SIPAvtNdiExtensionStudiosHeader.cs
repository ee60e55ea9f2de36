// ============================================================================
// FileName: SIPAvtNdiExtensionStudiosHeader.cs
//
// Description:
// Specifies a list of Studios for the AVT NDI Extension. 
// ============================================================================

using System.Collections.Generic;
using System.Linq;

namespace SIPSorcery.SIP
{
    public class SIPAvtNdiExtensionStudiosHeader
    {
        private List<int> m_studios = new List<int>();

        /// <summary>
        /// A list of studios to receive VITC frames for.
        /// </summary>
        public List<int> Studios
        {
            get { return m_studios; }
            set { m_studios = value; }
        }

        /// <summary>
        /// headerStr must not be null, because Trim is called on it directly.
        /// </summary>
        public static SIPAvtNdiExtensionStudiosHeader ParseHeader(string headerStr)
        {
            var studiosHeader = new SIPAvtNdiExtensionStudiosHeader();
            var studios = new List<int>();

            // Spaces are removed before splitting on commas, so "3, x, 1,,3" gives [3, 1, 3]:
            // entries that int.TryParse rejects are dropped silently, and duplicates and input
            // order are kept.
            foreach (var sId in headerStr.Trim().Replace(" ", "").Split(','))
            {
                if (int.TryParse(sId, out var studioId))
                {
                    studios.Add(studioId);
                }
            }

            studiosHeader.Studios = studios;
            return studiosHeader;
        }

        public override string ToString()
        {
            // Only the output is sorted and the stored list keeps its order, so [3, 1, 3] prints
            // as "1,3,3" and an empty list prints an empty string.
            return string.Join(",", m_studios.OrderBy(s => s));
        }
    }
}
