/*
 * Plays the death voice once for the owning body, triggered by the server's death event or by the
 * health component no longer being alive, whichever comes first. Only a body with effective
 * authority plays it, and played stops repeats.
 */
using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio
{
    public sealed class DioDeathVoice : MonoBehaviour
    {
        private CharacterBody body;
        private bool played;

        private void Awake() => body = GetComponent<CharacterBody>();
        /// <summary>
        /// Subscribing in OnEnable and unsubscribing in OnDisable pairs the two, so a disabled or
        /// destroyed object stops receiving death events.
        /// </summary>
        private void OnEnable() => GlobalEventManager.onCharacterDeathServer += OnDeath;
        private void OnDisable() => GlobalEventManager.onCharacterDeathServer -= OnDeath;

        private void OnDeath(DamageReport report)
        {
            if (report.victimBody == body) PlayOnce();
        }

        private void Update()
        {
            if (body && body.healthComponent && !body.healthComponent.alive) PlayOnce();
        }

        private void PlayOnce()
        {
            if (played || !body || !body.hasEffectiveAuthority) return;
            played = true;
            DioFeedback.Sound(gameObject, "death-voice", 1f);
        }
    }
}
