/*
 * Accepts only nonzero sequence numbers newer than the last one accepted, and handles wraparound.
 */
namespace LocalModAudio
{
    internal sealed class AudioSequence
    {
        private bool initialized;
        private uint last;
        internal bool Accept(uint sequence)
        {
            // The signed difference handles wraparound: after 0xFFFFFFFF, a sequence of 1 is
            // accepted.
            if (sequence == 0 || initialized && unchecked((int)(sequence - last)) <= 0) return false;
            initialized = true; last = sequence; return true;
        }
    }
}
