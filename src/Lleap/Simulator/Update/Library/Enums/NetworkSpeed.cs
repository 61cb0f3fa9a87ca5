/*
 * Network speed states. NotRetrieved is 0 and is therefore the default value.
 */
namespace Lleap.Simulator.Update.Library.Enums
{
    public enum NetworkSpeed
    {
        NotRetrieved,
        NotApplicable,
        OptimizedForSpeed,
        OptimizedForStability
    }
}
