/*
 * Carries a block of log text returned by the service.
 */
namespace Lleap.Simulator.Update.Library
{
    public class LogDto
    {
        public string LogText { get; set; }
    }
}
