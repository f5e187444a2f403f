/*
 * Holds shared state for a check that uses two GIFs: two AnimatedProfileImage instances, a closed
 * flag set from a window event, and a list of passed check descriptions. It also has paused-state
 * predicates that a caller polls through WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanraro;

public partial class MainWindow
{
    sealed class GifChecks
    {
        public bool Closed;
        public AnimatedProfileImage First;
        public AnimatedProfileImage Last;
        public List<string> Checks;

        internal void OnClosed(object sender, EventArgs e) => Closed = true;

        internal bool FirstPlaying() => First.SourceInitialized && !First.Paused;

        internal bool LastPlayingFirstPaused() => Last.SourceInitialized && !Last.Paused && First.Paused;

        internal bool FirstPlayingLastPaused() => !First.Paused && Last.Paused;

        internal bool BothPaused() => First.Paused && Last.Paused;

        internal bool FirstResumedLastPaused() => !First.Paused && Last.Paused;

        /// <summary>
        /// Throws with the description on failure, so Checks only ever lists conditions that held,
        /// in the order they passed.
        /// </summary>
        internal void Check(bool condition, string description)
        {
            if (!condition)
                throw new InvalidOperationException(description);
            Checks.Add(description);
        }

        internal async Task WaitFor(Func<bool> condition, string description)
        {
            // Polls every 40 ms for up to 6 seconds, then evaluates the condition once more so a
            // late success still passes.
            var until = DateTime.UtcNow.AddSeconds(6);
            while (!condition() && DateTime.UtcNow < until)
                await Task.Delay(40);
            Check(condition(), description);
        }

        internal async Task Advances(AnimatedProfileImage image)
        {
            // Compares raw samples rather than hashes, so any byte difference counts as an
            // advance.
            byte[] original = SampleScaledPixels(image);
            bool advanced = false;
            // Samples every 80 ms, at most 30 times, and stops at the first change.
            for (int n = 0; n < 30 && !advanced; n++)
            {
                await Task.Delay(80);
                advanced = !original.SequenceEqual(SampleScaledPixels(image));
            }
            Check(advanced, "A visible GIF advances its displayed pixels.");
        }
    }
}
