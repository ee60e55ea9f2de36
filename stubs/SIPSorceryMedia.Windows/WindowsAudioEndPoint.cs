// Stand-in for the SIPSorceryMedia.Windows package (RTP media on Windows audio devices), which no
// registry here serves. It keeps the open capture and playback handles and the recordings by name, but
// plays and records no sound. Only the members the program calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows
{
    public class WindowsAudioEndPoint : IAudioSource, IAudioSink
    {
        /// <summary>
        /// Open capture handles, per capture device name.
        /// </summary>
        public static ConcurrentDictionary<string, List<string>> WcDIC { get; } = new();

        /// <summary>
        /// Open playback handles, per playback device name.
        /// </summary>
        public static ConcurrentDictionary<string, List<string>> WoDIC { get; } = new();

        /// <summary>
        /// Recorded audio, per endpoint uuid; an entry's removal stops its recording.
        /// </summary>
        public static ConcurrentDictionary<string, byte[]> RecordStreamDIC { get; } = new();

        private readonly string inDeviceName;
        private readonly string outDeviceName;

        public WindowsAudioEndPoint(string inDeviceName, string outDeviceName)
        {
            this.inDeviceName = inDeviceName;
            this.outDeviceName = outDeviceName;
            Open(WcDIC, inDeviceName);
            Open(WoDIC, outDeviceName);
        }

        public string uuid { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// The name the current recording is kept under.
        /// </summary>
        public string? RecordName { get; private set; }

        public void StartRecord(string name)
        {
            RecordName = name;
            RecordStreamDIC[uuid] = Array.Empty<byte>();
        }

        public void Close()
        {
            Close(WcDIC, inDeviceName);
            Close(WoDIC, outDeviceName);
        }

        private void Open(ConcurrentDictionary<string, List<string>> handles, string device)
        {
            var list = handles.GetOrAdd(device, _ => new List<string>());
            lock (list)
            {
                list.Add(uuid);
            }
        }

        private void Close(ConcurrentDictionary<string, List<string>> handles, string device)
        {
            if (handles.TryGetValue(device, out var list))
            {
                lock (list)
                {
                    list.Remove(uuid);
                }
            }
        }
    }
}
