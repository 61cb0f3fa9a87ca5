/*
 * Enumerates link speed and duplex choices, numbered 0 for AutoDetect through 4.
 */
namespace Lleap.Simulator.Update.Library.Enums
{
    public enum Intel100PROSpeedDuplex
    {
        AutoDetect = 0,
        HalfDuplex10Mbps = 1,
        FullDuplex10Mbps = 2,
        HalfDuplex100Mbps = 3,
        FullDuplex100Mbps = 4
    }
}
