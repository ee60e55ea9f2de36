/*
 * Names two audio sampling rates, 8 kHz and 16 kHz, with fixed integer values 0 and 1.
 */
namespace SIPSorcery.Media
{
    public enum AudioExternalSamplingRatesEnum
    {
        SampleRate8KHz = 0,
        SampleRate16KHz = 1,
    }
}
