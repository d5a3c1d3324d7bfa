using RoR2;
using UnityEngine;

namespace EyesOfHeavenDio;

/// <summary>
/// The World throws a grounded DIO upward; afterwards, while he is still airborne, holding jump
/// keeps him at his height until jump is let go, he lands, or Cancel is called.
/// </summary>
public sealed class DioStandJump : MonoBehaviour
{
    // Rises about 9.6 m at a gravity of 30 m/s².
    const float LaunchSpeed = 24f;
    CharacterBody body;
    DioExtraMoves moves;
    bool airborne, hovering;
    float launchedAt, hoverHeight;

    public float ReadyAt { get; private set; }

    /// <summary>
    /// Ends the hover for this jump; the cooldown keeps running.
    /// </summary>
    public void Cancel() => airborne = hovering = false;

    void Start()
    {
        body = GetComponent<CharacterBody>();
        moves = GetComponent<DioExtraMoves>();
    }

    void Update()
    {
        if (!body || !body.hasEffectiveAuthority || !body.healthComponent.alive || !DioInput.Allowed(body) ||
            moves && moves.SpecialBusy || Time.time < ReadyAt || !DioInput.Pressed(DioPlugin.StandJumpKey.Value, 2)) return;
        CharacterMotor motor = body.characterMotor;
        if (!motor || !motor.enabled || !motor.isGrounded) return;
        ReadyAt = Time.time + 8f;
        motor.velocity = new Vector3(motor.velocity.x, LaunchSpeed, motor.velocity.z);
        airborne = true;
        hovering = false;
        launchedAt = Time.time;
        DioVisualDriver visual = GetComponent<DioVisualDriver>();
        if (visual)
        {
            visual.SummonFeedback(body.footPosition);
            visual.Action("_bas_jump_lp", .5f, true);
        }
        DioFeedback.Sound(gameObject, "stand-swing", .8f);
    }

    void FixedUpdate()
    {
        if (!airborne) return;
        CharacterMotor motor = body ? body.characterMotor : null;
        // The motor may still report ground on the first steps after the launch.
        if (!motor || !motor.enabled || !body.hasEffectiveAuthority || !body.healthComponent.alive ||
            motor.isGrounded && Time.time > launchedAt + .2f)
        {
            Cancel();
            return;
        }
        bool held = body.inputBank && body.inputBank.jump.down;
        // The hover starts once the rise is spent, so it never cuts the launch or a double jump
        // short.
        if (held && !hovering && motor.velocity.y <= 0f)
        {
            hovering = true;
            hoverHeight = transform.position.y;
        }
        if (!held) hovering = false;
        // Steering back to the held height gives zero vertical speed at rest and also returns
        // what gravity took during the last step.
        if (hovering)
            motor.velocity = new Vector3(motor.velocity.x, (hoverHeight - transform.position.y) / Time.fixedDeltaTime, motor.velocity.z);
    }
}
