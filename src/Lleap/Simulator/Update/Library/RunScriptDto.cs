/*
 * Carries a script to run together with its timeout value.
 */
namespace Lleap.Simulator.Update.Library
{
    public class RunScriptDto
    {
        public string Script { get; set; }

        public int Timeout { get; set; }
    }
}
