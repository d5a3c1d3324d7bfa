/*
 * Mirrors DIO's time-stop state from the server to clients. The server sets the stopped flag and
 * end time and marks the object dirty. Serialization sends the remaining seconds instead of an
 * absolute time, and each client rebuilds the end time from its own clock. Only the client whose
 * local player owns this body plays the start and end transitions. Update plays the resume sound
 * shortly before the end and finishes half a second after it.
 */
using RoR2; using UnityEngine; using UnityEngine.Networking;

namespace EyesOfHeavenDio
{
    // Syncs the time-stop state of the DIO body to clients.
    public sealed class DioNetworkPresentation : NetworkBehaviour
    {
        CharacterBody body;
        bool stopped, presented, resumePlayed;
        float ends;
        void Awake() { body = GetComponent<CharacterBody>(); }
        public void ServerTimeStop(bool active, float seconds = 0f)
        { if (!NetworkServer.active) return; stopped = active; ends = Time.time + Mathf.Clamp(seconds, 0f, 15f); SetDirtyBit(1u); }
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        { writer.Write(stopped); writer.Write(Mathf.Max(0f, ends - Time.time)); return true; }
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            bool active = reader.ReadBoolean(); float remaining = reader.ReadSingle();
            // Values are read before this return because the reader must be consumed even on the
            // host.
            if (NetworkServer.active) return;
            stopped = active; ends = Time.time + Mathf.Clamp(remaining, 0f, 15f);
            if (!body || !DioInput.IsLocal(body)) return;
            if (active) { presented = true; resumePlayed = false; DioFeedback.MainTimeTransition(false, true, remaining, false, body); }
            else if (presented) { DioFeedback.MainTimeTransition(true, true, 15f, true); presented = false; }
        }
        void Update()
        {
            if (NetworkServer.active || !presented) return;
            if (!body || !body.healthComponent || !body.healthComponent.alive || !Run.instance) { Finish(); return; }
            // With a resume tick time of 1, the sound plays 1.15 seconds before ends.
            if (!resumePlayed && Time.time >= ends - DioPlugin.TimeResumeTickTime.Value - .15f)
            {
                resumePlayed = true;
                DioFeedback.Sound(gameObject, "time-resume", 1f);
            }
            // If no stop-off message arrives, the transition still ends half a second after the
            // expected end.
            if (Time.time >= ends + .5f) Finish();
        }
        void Finish()
        {
            if (presented) DioFeedback.MainTimeTransition(true, true, 15f, true);
            presented = false;
            stopped = false;
        }
        void OnDisable() { Finish(); }
    }
}
