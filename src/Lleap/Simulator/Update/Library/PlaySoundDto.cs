/*
 * Requests playing a sound file at a volume that defaults to 100.
 */
namespace Lleap.Simulator.Update.Library
{
    public class PlaySoundDto
    {
        public string Path { get; set; }
        public int Volume { get; set; } = 100;
    }
}
