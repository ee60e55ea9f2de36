//-----------------------------------------------------------------------------
// Filename: SDPMediaContentTypeEnum.cs
//
// Description: Media format of any session. (RFC4566)
//-----------------------------------------------------------------------------

namespace SIPSorcery.Net
{
    /// <summary>
    /// a=content:(see Table5: Media Stream Purposes of RFC4796)
    /// </summary>
    public enum SDPMediaContentTypeEnum
    {
        /// <summary>
        /// Undefined is zero, so it is the default for any field of this type until a value is
        /// assigned.
        /// </summary>
        Undefined = 0,
        Main = 1,
        Slides = 2 // Content is something shared to be reviewed and discussed.
    }
}
