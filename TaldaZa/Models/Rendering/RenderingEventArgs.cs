
/*
 * Carries the time and running status sent with RenderingResult.MessageReceived; only this
 * assembly can set them.
 */
namespace TaldaZa.Models.Rendering
{
    public sealed class RenderingEventArgs
    {
        public double Time { get; internal set; }

        public RunningStatus RunningStatus { get; internal set; }

        public RenderingEventArgs()
        {
        }
    }
}
