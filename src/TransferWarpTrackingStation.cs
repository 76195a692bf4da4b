/*
 * Runs the shared transfer and warp window in the tracking station.
 */
namespace TransferWarp
{
    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class TransferWarpTrackingStation : TransferWarpBase
    {
    }
}
