/*
 * Runs the shared transfer and warp window in the flight scene.
 */
namespace TransferWarp
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class TransferWarpFlight : TransferWarpBase
    {
    }
}
