// Stand-in for the Xam.Plugin.Connectivity device plug-in (not served here): only the members App1 calls.
// The connection is up unless the host (the phone's stand-in) says the device is offline.
namespace Plugin.Connectivity
{
    public class Connectivity
    {
        public bool IsConnected { get; set; } = true;
    }

    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }
}
