// Stand-in for the SIPSorceryMedia.Abstractions package (the media end point types of SIPSorcery),
// which no registry here serves. Only the members the program calls.
namespace SIPSorceryMedia.Abstractions
{
    public interface IAudioSource
    {
    }

    public interface IAudioSink
    {
    }

    /// <summary>
    /// The audio end points a media session carries.
    /// </summary>
    public class MediaEndPoints
    {
        public IAudioSource? AudioSource { get; set; }
        public IAudioSink? AudioSink { get; set; }
    }
}
