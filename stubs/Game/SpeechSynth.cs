// Stand-in for the speech library the game ships (Klattersynth): the buffer fill that clears
// the samples it has not synthesised yet, with its field and method under the library's names.
using System;

namespace Strobotnik.Klattersynth
{
    public class SpeechSynth
    {
        /// <summary>Samples already written to the buffer.</summary>
        private int ai;

        public SpeechSynth(int written) { ai = written; }

        /// <summary>Clears the written part of the buffer; throws when the count is past its end.</summary>
        private void a(float[] buffer) => Array.Clear(buffer, 0, ai);

        public void Fill(float[] buffer) => a(buffer);
    }
}
