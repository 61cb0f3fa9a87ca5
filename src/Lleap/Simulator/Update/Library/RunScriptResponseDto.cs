/*
 * Carries the result text and error text from a script run.
 */
namespace Lleap.Simulator.Update.Library
{
    public class RunScriptResponseDto
    {
        public string Result { get; set; }
        public string Error { get; set; }
    }
}
