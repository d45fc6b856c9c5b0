// Stand-in for Bass.Net's Un4seen.BassWasapi (WASAPI output devices). There is no sound card here:
// it lists one silent, enabled default output device.
namespace Un4seen.BassWasapi
{
    public static class BassWasapi
    {
        public static bool BASS_WASAPI_GetDeviceInfo(int device, BASS_WASAPI_DEVICEINFO info)
        {
            if (device != 0)
                return false;
            info.name = "Silent output";
            info.IsEnabled = true;
            info.IsDefault = true;
            info.IsInput = false;
            return true;
        }
    }

    public sealed class BASS_WASAPI_DEVICEINFO
    {
        public string name;
        public bool IsEnabled { get; internal set; }
        public bool IsInput { get; internal set; }
        public bool IsDefault { get; internal set; }
    }
}
