/*
 * Wraps ALSA playback, capture and mixer control for one sound device on Unix, using native PCM
 * and mixer handles held in fields. Blocking Play and Record calls open a PCM handle, configure it
 * through InitPlaybackPlay, stream the data, then release the handle. StartPlay and StartRecord do
 * the same setup and hand streaming to a long-running task, which pulls bytes queued by AddSamples
 * or fills the recording queue. Volume and mute accessors open the mixer, act on the element and
 * close it again on every call. CheckAlsaResult turns negative native codes into exceptions, and
 * the CloseAll methods release handles while logging native failures instead of throwing them.
 */
using NewLife.Log;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Alsa.Net.Internal;

public partial class UnixSoundDevice : ISoundDevice, IDisposable
{
    #region 公共变量 & 静态

    /// <summary>
    /// 声音设备设置
    /// </summary>
    public SoundDeviceSettings Settings { get; }

    #endregion

    #region 属性

    /// <summary>
    /// 设备标识
    /// </summary>
    public string uuid { get; set; }

    /// <summary>
    /// 播放音量
    /// </summary>
    public long PlaybackVolume
    {
        // Each read and write opens and closes the mixer, so this property has no cached value.
        get { return GetPlaybackVolume(); }
        set { SetPlaybackVolume(value); }
    }

    /// <summary>
    /// 播放静音
    /// </summary>
    public bool PlaybackMute
    {
        // Returns the last value written through the setter, not the live mixer state.
        get { return _playbackMute; }
        set { SetPlaybackSwitch(value); }
    }

    /// <summary>
    /// 录音音量
    /// </summary>
    public long RecordingVolume
    {
        // Reads the capture volume through the mixer and falls back to parsing amixer output if
        // the mixer call throws.
        get { return GetRecordingVolume(); }
        set { SetRecordingVolume(value); }
    }

    /// <summary>
    /// 录音静音
    /// </summary>
    public bool RecordingMute
    {
        // Returns the last value written through the setter, as PlaybackMute does.
        get { return _recordingMute; }
        set { SetRecordingSwitch(value); }
    }

    /// <summary>
    /// 麦克风 流速率
    /// </summary>
    public double MicRate
    {
        // Stored only; nothing in this class reads it.
        get { return _micRate; }
        set { _micRate = value; }
    }

    /// <summary>
    /// 话筒 流速率
    /// </summary>
    public double SpkRate
    {
        get { return _spkRate; }
        set { _spkRate = value; }
    }

    #endregion

    #region 事件

    /// <summary>
    /// Each event starts with a no-op handler, so raising it needs no subscriber check.
    /// </summary>
    public event Action<ISoundDevice, byte[]> OnDataAvailable = (_, _) => { };
    public event Action<ISoundDevice> OnDeviceNotFound = _ => { };

    #endregion

    #region 字段

    private static ILog log = XTrace.Log;
    // lock
    private static readonly object _LOCK_PLAY_START_CLOSE = new object();
    /// <summary>
    /// The lock objects are static, so every instance shares them and closing one device's playback
    /// or capture waits on any other device doing the same.
    /// </summary>
    private static readonly object _LOCK_RECORD_START_CLOSE = new object();
    private static readonly object _LOCK_DISPOSE = new object();

    // fields
    private double _micRate;
    private double _spkRate;
    private bool _recordingMute;
    private bool _playbackMute;
    /// <summary>
    /// Makes CloseAllPlayback run once per session; each blocking Play and StartPlay clears it
    /// before opening.
    /// </summary>
    private bool _playbackClosed;
    private bool _recordingClosed;
    /// <summary>
    /// Stays true from StartPlay until CloseAllPlayback or a failed open, and blocks a second
    /// session while set.
    /// </summary>
    private bool _inPlaying;
    private bool _inRecording;
    private nint _playbackHandle;
    private nint _recordingHandle;
    private nint _mixerHandle;
    private nint _element;
    private bool _disposed;
    private int _addSampleMaxCount;
    /// <summary>
    /// Holds pending playback audio one byte at a time; AddSamples fills it and StartPlay empties
    /// it.
    /// </summary>
    private ConcurrentQueue<byte> _samplesQueue = new ConcurrentQueue<byte>();
    private ConcurrentQueue<byte> _onRecordingSamples = new ConcurrentQueue<byte>();

    #endregion

    #region 构造

    public UnixSoundDevice(SoundDeviceSettings settings, string uuid)
    {
        Settings = settings;
        this.uuid = uuid;
    }

    #endregion

    #region 播放方法

    public void Play(string wavPath)
    {
        // Opens the file read-only with read sharing, and disposes it after the blocking play
        // returns.
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));

        using var wavStream = File.Open(wavPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        this.Play(wavStream, CancellationToken.None);
    }

    public void Play(string wavPath, CancellationToken cancellationToken)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));

        using var wavStream = File.Open(wavPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        this.Play(wavStream, cancellationToken);
    }

    public void Play(Stream wavStream)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));

        this.Play(wavStream, CancellationToken.None);
    }

    public void Play(Stream wavStream, CancellationToken cancellationToken)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));

        nint pcm = default;
        int initRet = default;

        // Parses the WAV header before the device is opened, so a bad header fails without
        // touching ALSA.
        var wavStreamHeader = WavHeader.FromStream(wavStream);

        // Re-arms CloseAllPlayback for this play.
        _playbackClosed = false;
        OpenPlayback();

        // The format, channels and rate come from the file's header, not from Settings.
        InitPlaybackPlay(_playbackHandle, wavStreamHeader, ref pcm, ref initRet);

        Play(wavStream, wavStreamHeader, ref pcm, ref initRet, cancellationToken);

        // Runs only if the play returns normally; an exception leaves the handle open until
        // ClosePlayback or Dispose.
        CloseAllPlayback();
    }

    public void StartPlay(CancellationToken cancellationToken)
    {
        // A second call returns while a session is active. CloseAllPlayback clears this flag, and
        // so does a failed open.
        if (_inPlaying) return;
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));
        _inPlaying = true;

        try { OpenPlayback(); } catch { _inPlaying = false; throw; }

        // init
        nint pcm = default;
        int initRet = default;
        // Playback format comes from Settings because queued samples carry no header, so callers
        // must supply bytes in exactly this layout.
        var wavStreamHeader = WavHeader.Build(
            Settings.PlaySampleRate,
            Settings.PlayChannels,
            Settings.PlayBitsPerSample);
        // Drops bytes left from an earlier session so they are not played at the start of this
        // one.
        _samplesQueue.Clear();

        _playbackClosed = false;
        InitPlaybackPlay(_playbackHandle, wavStreamHeader, ref pcm, ref initRet);

        // play
        Task.Factory.StartNew(() => StartPlaybackPlay(wavStreamHeader, ref pcm, ref initRet, cancellationToken),
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Current);
    }

    public void AddSamples(byte[] data)
    {
        // The limit is checked once per call before any byte is queued, so a chunk is either taken
        // whole or dropped whole. For example, with a limit of 1000 and 999 bytes queued, a
        // 320-byte chunk is accepted and the queue reaches 1319.
        if (_samplesQueue.Count >= _addSampleMaxCount)
        {
            log.Info($"{uuid}: [{Settings.RecordingDeviceName}] buffer full, length=[{data.Length}] count=[{_samplesQueue.Count}]");
            return;
        }

        foreach (var d in data)
        {
            _samplesQueue.Enqueue(d);
        }
    }

    public void ClosePlayback()
    {
        CloseAllPlayback();
    }

    #endregion

    #region 录音

    public void CloseRecord()
    {
        CloseAllRecording();
    }

    public void Record(uint second, string savePath)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));

        // Creates or truncates the file and holds it exclusively until the recording ends.
        using var saveStream = File.Open(savePath, FileMode.Create, FileAccess.Write, FileShare.None);
        this.Record(second, saveStream);
    }

    public void Record(uint second, Stream saveStream)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));

        // The token cancels after the given number of seconds. For example, second = 5 stops the
        // capture loop about five seconds after it starts.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(second));
        Record(saveStream, timeout.Token);
    }

    public void Record(Stream saveStream, CancellationToken token)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));

        nint pcm = default;
        int initRet = default;

        var wavStreamHeader = WavHeader.Build(
            Settings.RecordingSampleRate,
            Settings.RecordingChannels,
            Settings.RecordingBitsPerSample);
        // The header is written first, so audio data follows it in the stream.
        wavStreamHeader.WriteToStream(saveStream);

        // Re-arms CloseAllRecording for this capture.
        _recordingClosed = false;
        OpenRecording();

        // Capture is configured with the same routine as playback, on the recording handle.
        InitPlaybackPlay(_recordingHandle, wavStreamHeader, ref pcm, ref initRet);

        Record(saveStream, wavStreamHeader, ref pcm, ref initRet, token);

        CloseAllRecording();
    }

    public void StartRecord(CancellationToken token)
    {
        // Ignores a call while a capture session is active; CloseAllRecording and a failed open
        // reset the flag.
        if (_inRecording) return;
        if (_disposed) throw new ObjectDisposedException(nameof(UnixSoundDevice));
        _inRecording = true;

        // init
        nint pcm = default;
        int initRet = default;
        var wavStreamHeader = WavHeader.Build(
            Settings.RecordingSampleRate,
            Settings.RecordingChannels,
            Settings.RecordingBitsPerSample);
        // Clears bytes captured in an earlier session before the new one starts.
        _onRecordingSamples.Clear();

        _recordingClosed = false;
        try { OpenRecording(); } catch { _inRecording = false; throw; }
        InitPlaybackPlay(_recordingHandle, wavStreamHeader, ref pcm, ref initRet);

        // record
        Task.Factory.StartNew(() => StartRecordingRecord(wavStreamHeader, ref pcm, ref initRet, token),
            token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Current);
    }

    #endregion

    #region Play

    /// <summary>
    /// Allocates a hardware-parameter block into pcm and fills it for interleaved read/write
    /// access. It sets format, channels, rate and a buffer size on the given handle, then commits
    /// them with snd_pcm_hw_params. Any negative return throws, leaving the handle open but
    /// unconfigured.
    /// </summary>
    private unsafe void InitPlaybackPlay(nint pcmHandle, WavHeader streamHeader, ref nint pcm, ref int initReturn)
    {
        CheckAlsaResult(
            AlsaNative.snd_pcm_hw_params_malloc(ref pcm),
            "Failed to allocate hardware parameter structure.");

        CheckAlsaResult(
            AlsaNative.snd_pcm_hw_params_any(pcmHandle, pcm),
            "Failed to initialize hardware parameter structure.");
        CheckAlsaResult(
            AlsaNative.snd_pcm_hw_params_set_access(pcmHandle, pcm, snd_pcm_access_t.SND_PCM_ACCESS_RW_INTERLEAVED),
            "Failed to set access type.");

        snd_pcm_format_t format;
        // The sample width is bits divided by 8 with integer division. For example, 16 bits gives
        // 2 and selects S16_LE, while 32 bits gives 4 and throws.
        switch (streamHeader.BitsPerSample / 8)
        {
            case 1:
                format = snd_pcm_format_t.SND_PCM_FORMAT_U8;
                break;
            case 2:
                format = snd_pcm_format_t.SND_PCM_FORMAT_S16_LE;
                break;
            case 3:
                format = snd_pcm_format_t.SND_PCM_FORMAT_S24_3LE;
                break;
            default:
                throw new AlsaDeviceException(1, "UNSUPPORTED BITS PER SAMPLE");
        }

        CheckAlsaResult(
            AlsaNative.snd_pcm_hw_params_set_format(pcmHandle, pcm, format),
            "Failed to set sample format.");
        CheckAlsaResult(
            AlsaNative.snd_pcm_hw_params_set_channels(pcmHandle, pcm, streamHeader.NumChannels),
            "Failed to set number of channels.");
        uint rate = streamHeader.SampleRate;
        // Asks for 160 frames; the _near call may store a different size the device supports.
        ulong bufferSize = 160;

        // initReturn is pinned so its address can be passed as the rounding-direction argument of
        // both _near calls.
        fixed (int* dir = &initReturn)
        {
            // The device may adjust the rate; the adjusted value is kept only in the local rate
            // and not written back to the header.
            CheckAlsaResult(
                AlsaNative.snd_pcm_hw_params_set_rate_near(pcmHandle, pcm, &rate, dir),
                "Failed to set sample rate.");
            CheckAlsaResult(
                AlsaNative.snd_pcm_hw_params_set_buffer_size_near(pcmHandle, pcm, &bufferSize, dir),
                "Failed to set buffer size.");                                                      // 设置缓冲区大小(帧)
        }

        CheckAlsaResult(
            AlsaNative.snd_pcm_hw_params(pcmHandle, pcm),
            "Failed to set PCM parameters.");
    }

    #endregion

    #region 混音

    private unsafe long GetPlaybackVolume()
    {
        // Fills _mixerHandle and _element, which the native call below reads.
        OpenMixer();

        long value;
        CheckAlsaResult(
            AlsaNative.snd_mixer_selem_get_playback_volume(_element, default, &value),
            "Failed to get playback volume.");

        CloseAllMixer();

        return value;
    }

    private void SetPlaybackVolume(long value)
    {
        OpenMixer();

        CheckAlsaResult(
            AlsaNative.snd_mixer_selem_set_playback_volume_all(_element, value),
            "Failed to set playback volume.");

        CloseAllMixer();
    }

    private unsafe long GetRecordingVolume()
    {
        long volume = 0L;

        try
        {
            OpenMixer();

            CheckAlsaResult(
                AlsaNative.snd_mixer_selem_get_capture_volume(_element, default, &volume),
                "Failed to get recording volume.");

            CloseAllMixer();

            return volume;
        }
        catch (Exception)
        {
            // Refuses to build an amixer command when the name contains a command separator,
            // redirection, substitution or newline character.
            if (!IsSafeCommandArgument(Settings.MixerDeviceName))
            {
                log.Error(uuid + ": invalid mixer device name");
                return 0;
            }

            // .Result blocks the caller until the command finishes.
            var (success, output) = AlsaDeviceHelper
                .RunCommand($"amixer get {Settings.MixerDeviceName}")
                .Result;

            if (success)
            {
                var lines = output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    // Takes the first numeric token after "Mono:" (a capture line reads
                    // "Mono: Capture 63 [100%]"). TryParse stores 0 when there is none.
                    if (line.Trim().StartsWith("Mono:"))
                    {
                        long.TryParse(
                            line.Trim()
                            .Replace("Mono:", "")
                            .Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(t => long.TryParse(t, out _))
                            , out volume);
                        // Only the first "Mono:" line is used.
                        break;
                    }
                }
                return volume;
            }
            else
            {
                log.Error(uuid + ": " + output);
                return 0;
            }
        }
    }

    private void SetRecordingVolume(long value)
    {
        // Skips the change silently when the name fails the character check.
        if (!IsSafeCommandArgument(Settings.MixerDeviceName)) return;

        var command = $"amixer set {Settings.MixerDeviceName} {value}";
        AlsaDeviceHelper.RunCommandNoResult(command).Wait();
    }

    private static bool IsSafeCommandArgument(string value)
    {
        // Returns true for null, or for a string containing none of the listed characters.
        return value == null || value.IndexOfAny(new[] { ';', '&', '|', '`', '$', '<', '>', '\n', '\r' }) < 0;
    }

    #endregion

    #region 开关控制

    private void SetPlaybackSwitch(bool on)
    {
        // The field is updated before the mixer call, so the getter shows the new value even if
        // the call throws.
        _playbackMute = on;

        OpenMixer();

        CheckAlsaResult(
            AlsaNative.snd_mixer_selem_set_playback_switch_all(_element, on ? 0 : 1),
            "Failed to set playback switch.");

        CloseAllMixer();
    }

    private void SetRecordingSwitch(bool on)
    {
        _recordingMute = on;

        OpenMixer();

        CheckAlsaResult(
            AlsaNative.snd_mixer_selem_set_capture_switch_all(_element, on ? 0 : 1),
            "Failed to set recording switch.");

        CloseAllMixer();
    }

    #endregion

    #region 资源管理

    private void CloseAllPlayback()
    {
        // The flag is set before the handle check, so a second call returns at once even when no
        // handle was opened.
        if (_playbackClosed) return;
        _playbackClosed = true;

        if (_playbackHandle == default) return;

        // Drop, hw_free and close run under the shared lock, and each failure is logged so close
        // is still attempted.
        lock (_LOCK_PLAY_START_CLOSE)
        {
            try
            {
                CheckAlsaResult(AlsaNative.snd_pcm_drop(_playbackHandle), "Failed to drop playback device.");
                CheckAlsaResult(AlsaNative.snd_pcm_hw_free(_playbackHandle), "Failed to free playback device.");
            }
            catch (AlsaDeviceException ex) { log.Error("[snd_pcm_drop]" + ex.Message); }
            try
            { CheckAlsaResult(AlsaNative.snd_pcm_close(_playbackHandle), "Failed to close playback device."); } catch (AlsaDeviceException ex) { log.Error("[snd_pcm_close]" + ex.Message); }

            // Clearing the flags here lets StartPlay open a new session.
            _inPlaying = false;
            _playbackHandle = default;
        }
    }

    private void CloseAllRecording()
    {
        if (_recordingClosed) return;
        _recordingClosed = true;

        if (_recordingHandle == default) return;

        lock (_LOCK_RECORD_START_CLOSE)
        {
            // Waits 100 ms while holding the lock before dropping the capture stream.
            Thread.Sleep(100);
            try
            {
                CheckAlsaResult(AlsaNative.snd_pcm_drop(_recordingHandle), "Failed to drop recording device.");
                CheckAlsaResult(AlsaNative.snd_pcm_hw_free(_recordingHandle), "Failed to drop recording device.");
            }
            catch (AlsaDeviceException ex) { log.Error("[snd_pcm_drop]" + ex.Message); }
            try
            { CheckAlsaResult(AlsaNative.snd_pcm_close(_recordingHandle), "Failed to close recording device."); } catch (AlsaDeviceException ex) { log.Error("[snd_pcm_close]" + ex.Message); }

            _inRecording = false;
            _recordingHandle = default;
        }
    }

    private void CloseAllMixer()
    {
        // Does nothing if the mixer was never opened or is already closed.
        if (_mixerHandle == default) return;

        try
        { CheckAlsaResult(AlsaNative.snd_mixer_close(_mixerHandle), "Failed to close mixer."); } catch (AlsaDeviceException ex) { log.Error("[snd_mixer_close]" + ex.Message); }

        // Clears _element too, because it belongs to the closed mixer handle.
        _mixerHandle = default;
        _element = default;
    }

    public void Dispose()
    {
        // Only the first call releases resources; later calls return.
        if (_disposed) return;
        _disposed = true;

        CloseAllPlayback();
        CloseAllRecording();
        CloseAllMixer();

        // Tells the garbage collector that no finalizer needs to run for this object.
        GC.SuppressFinalize(this);
    }

    #endregion

    #region 状态检查

    /// <summary>
    /// Non-negative results pass. A negative code throws with the device id, recording device name
    /// and the text from snd_strerror.
    /// </summary>
    private void CheckAlsaResult(int result, string message)
    {
        if (result >= 0) return;
        // ENODEV
        if (result == -19) Task.Run(() => OnDeviceNotFound?.Invoke(this));
        var errorString = Marshal.PtrToStringAnsi(AlsaNative.snd_strerror(result));
        throw new AlsaDeviceException(result,
            $"{uuid} [{Settings.RecordingDeviceName}] {message}, code {result}: {errorString}.");
    }

    #endregion
}
