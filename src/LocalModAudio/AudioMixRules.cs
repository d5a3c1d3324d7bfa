/*
 * These are stateless rules for per-listener gain and for deciding which cues count as voice.
 */
using System;
namespace LocalModAudio
{
    internal static class AudioMixRules
    {
        internal static float ListenerGain(bool owner, bool teammate, float distance, float partyVolume)
        {
            if (owner) return 1f;
            if (!teammate || float.IsNaN(distance) || distance >= 80f) return 0f;
            // Distances up to 15 give full falloff; 47.5 gives 0.5, which squares to 0.25 before
            // party volume is applied.
            float falloff = Math.Max(0f, Math.Min(1f, (80f - distance) / 65f));
            return Math.Max(0f, Math.Min(1f, partyVolume)) * falloff * falloff;
        }
        internal static bool Voice(string cue)
        {
            // A cue counts as voice if its name contains "voice" in any case, or if it is one of
            // the four named cues.
            return cue != null && (cue.IndexOf("voice", StringComparison.OrdinalIgnoreCase) >= 0 || cue == "barrage" ||
                cue == "time-stop-r" || cue == "time-stop-main" || cue == "time-resume");
        }
    }
}
