// Stand-in for the AudioSwitcher.AudioApi.CoreAudio package, which no registry here serves.
// Reads Windows' default playback and capture devices through NAudio's MMDeviceEnumerator and sets them
// through Windows' audio policy configuration interface, the only members the program calls.
using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace AudioSwitcher.AudioApi.CoreAudio
{
    public class CoreAudioController
    {
        private readonly MMDeviceEnumerator enumerator = new MMDeviceEnumerator();

        /// <summary>
        /// Windows' current default playback device, or null when there is none.
        /// </summary>
        public CoreAudioDevice? DefaultPlaybackDevice => GetDefault(DataFlow.Render);

        /// <summary>
        /// Windows' current default capture device, or null when there is none.
        /// </summary>
        public CoreAudioDevice? DefaultCaptureDevice => GetDefault(DataFlow.Capture);

        private CoreAudioDevice? GetDefault(DataFlow flow)
        {
            if (!enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
            {
                return null;
            }
            return new CoreAudioDevice(enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia).ID);
        }
    }

    public class CoreAudioDevice
    {
        public CoreAudioDevice(string id)
        {
            Id = id;
        }

        /// <summary>
        /// The endpoint id as Windows names it.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Makes this device the default for the console and multimedia roles.
        /// </summary>
        public bool SetAsDefault() => SetDefault(Role.Console) && SetDefault(Role.Multimedia);

        /// <summary>
        /// Makes this device the default for the communications role.
        /// </summary>
        public bool SetAsDefaultCommunications() => SetDefault(Role.Communications);

        private bool SetDefault(Role role)
        {
            var policy = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                return policy.SetDefaultEndpoint(Id, role) == 0;
            }
            finally
            {
                Marshal.ReleaseComObject(policy);
            }
        }

        [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
        private class PolicyConfigClient
        {
        }

        /// <summary>
        /// Windows' audio policy configuration; only SetDefaultEndpoint is called, the slots before it
        /// keep the vtable order.
        /// </summary>
        [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPolicyConfig
        {
            int GetMixFormat(string deviceId, IntPtr format);
            int GetDeviceFormat(string deviceId, int isDefault, IntPtr format);
            int ResetDeviceFormat(string deviceId);
            int SetDeviceFormat(string deviceId, IntPtr endpointFormat, IntPtr mixFormat);
            int GetProcessingPeriod(string deviceId, int isDefault, IntPtr defaultPeriod, IntPtr minimumPeriod);
            int SetProcessingPeriod(string deviceId, IntPtr period);
            int GetShareMode(string deviceId, IntPtr mode);
            int SetShareMode(string deviceId, IntPtr mode);
            int GetPropertyValue(string deviceId, IntPtr key, IntPtr value);
            int SetPropertyValue(string deviceId, IntPtr key, IntPtr value);
            int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
            int SetEndpointVisibility(string deviceId, int visible);
        }
    }
}
