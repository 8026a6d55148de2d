// Stand-in for AudioSwitcher.AudioApi.CoreAudio, which is not served here: the machine's audio
// devices are a few playback and capture devices kept in memory for the life of the process.
// Volume, mute and the default device (one per type) change for real.
namespace AudioSwitcher.AudioApi
{
    public enum DeviceType
    {
        Playback,
        Capture,
        All
    }

    [Flags]
    public enum DeviceState
    {
        Active = 1,
        Disabled = 2,
        NotPresent = 4,
        Unplugged = 8,
        All = 15
    }
}

namespace AudioSwitcher.AudioApi.CoreAudio
{
    public class CoreAudioController
    {
        private static readonly List<CoreAudioDevice> Devices = new()
        {
            new("Speakers (Station Audio)", DeviceType.Playback, true),
            new("Headphones (VR Headset)", DeviceType.Playback, false),
            new("Microphone (Station Audio)", DeviceType.Capture, true),
            new("Microphone (VR Headset)", DeviceType.Capture, false)
        };

        public CoreAudioDevice DefaultPlaybackDevice => Default(DeviceType.Playback);
        public CoreAudioDevice DefaultCaptureDevice => Default(DeviceType.Capture);

        /// <summary>
        /// Every device counts as active: a state without the Active flag gives an empty list,
        /// whereas the library returns the devices in that state.
        /// </summary>
        public IEnumerable<CoreAudioDevice> GetDevices(DeviceType type, DeviceState state) =>
            Devices.Where(d => (type == DeviceType.All || d.Type == type) && state.HasFlag(DeviceState.Active)).ToList();

        public CoreAudioDevice GetDevice(Guid id) => Devices.FirstOrDefault(d => d.Id == id);

        private static CoreAudioDevice Default(DeviceType type) => Devices.FirstOrDefault(d => d.Type == type && d.IsDefaultDevice);

        internal static void SetDefault(CoreAudioDevice device)
        {
            lock (Devices)
                foreach (var d in Devices.Where(d => d.Type == device.Type))
                    d.IsDefaultDevice = d == device;
        }
    }

    public class CoreAudioDevice
    {
        internal CoreAudioDevice(string fullName, DeviceType type, bool isDefault)
        {
            FullName = fullName;
            Type = type;
            IsDefaultDevice = isDefault;
        }

        /// <summary>
        /// A new Guid each run, unlike the library, whose ids come from Windows' device ids and
        /// persist.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string FullName { get; }
        public DeviceType Type { get; }
        public double Volume { get; set; } = 50;
        public bool IsMuted { get; private set; }
        public bool IsDefaultDevice { get; internal set; }

        public Task<bool> MuteAsync(bool mute)
        {
            IsMuted = mute;
            return Task.FromResult(IsMuted);
        }

        public bool SetAsDefault()
        {
            CoreAudioController.SetDefault(this);
            return IsDefaultDevice;
        }
    }
}
