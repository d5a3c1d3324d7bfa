/*
 * Implements a stand-using character's networked sound and barrage-target messages, a stepped
 * dash-collision helper, a death voice, a grab pose and two skill states driven by a key-polling
 * component. DioSoundMessage hands each received cue to DioAudioRelay. DioBarrageTargetMessage
 * carries the barrage target from the authority through the server to the other peers. On the
 * authoritative client, DioExtraMoves polls keys, puts DioStandBlock, DioRoadRoller, DioExKnives,
 * DioBarrage or DioBloodDrain onto the "Weapon" state machine, keeps their ready times and draws a
 * cooldown panel above the HUD health bar. DioBarrage calls BarrageEnded on exit to restart its
 * cooldown, and on the server DioBloodDrain attaches DioGrabHold to a caught enemy and
 * DioDrainPose to itself, then removes both on exit.
 */
using System.Collections.Generic;
using EntityStates;
using LocalStandCombat;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
namespace EyesOfHeavenDio;

/// <summary>
/// Network payload for one sound cue. Sequence and Operation are only copied through here, so their
/// meaning is set by whatever reads them.
/// </summary>
public sealed class DioSoundMessage : INetMessage, ISerializableObject
{
    internal GameObject Owner;
    internal string Cue;
    internal float Gain;
    internal uint Sequence;
    internal byte Operation;
    internal bool ServerEvent;
    internal bool Relayed;

    public DioSoundMessage() { }
    internal DioSoundMessage(GameObject owner, string cue, float gain, uint sequence, byte operation, bool serverEvent, bool relayed)
    {
        Owner = owner;
        Cue = cue;
        Gain = gain;
        Sequence = sequence;
        Operation = operation;
        ServerEvent = serverEvent;
        Relayed = relayed;
    }

    /// <summary>
    /// Fields are written in the same order Deserialize reads them, so reordering one side without
    /// the other misreads every later field.
    /// </summary>
    public void Serialize(NetworkWriter writer)
    {
        writer.Write(Owner);
        writer.Write(Cue);
        writer.Write(Gain);
        writer.Write(Sequence);
        writer.Write(Operation);
        writer.Write(ServerEvent);
        writer.Write(Relayed);
    }

    public void Deserialize(NetworkReader reader)
    {
        Owner = reader.ReadGameObject();
        Cue = reader.ReadString();
        Gain = reader.ReadSingle();
        Sequence = reader.ReadUInt32();
        Operation = reader.ReadByte();
        ServerEvent = reader.ReadBoolean();
        Relayed = reader.ReadBoolean();
    }

    /// <summary>
    /// The whole message is passed on without filtering, so any checks happen in
    /// DioAudioRelay.Received.
    /// </summary>
    public void OnReceived() => DioAudioRelay.Received(this);
}

/// <summary>
/// Tells the other peers which hurt box the continuous barrage follows, so their copies of the
/// stand aim at the same target.
/// </summary>
public sealed class DioBarrageTargetMessage : INetMessage, ISerializableObject
{
    GameObject owner;
    HurtBoxReference target;
    bool relayed;
    public DioBarrageTargetMessage() { }

    /// <summary>
    /// On the server, the message goes straight to the clients with relayed set to true. On a
    /// client, it goes to the server with relayed set to false, and the server re-broadcasts it in
    /// OnReceived.
    /// </summary>
    internal static void Publish(GameObject owner, HurtBox target) => new DioBarrageTargetMessage
    {
        owner = owner,
        target = HurtBoxReference.FromHurtBox(target),
        relayed = NetworkServer.active
    }.Send(NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server);

    public void Serialize(NetworkWriter writer)
    {
        writer.Write(owner);
        // The hurt box travels as a HurtBoxReference and is turned back into a HurtBox with
        // ResolveHurtBox when the message is applied.
        writer.Write(target);
        writer.Write(relayed);
    }

    public void Deserialize(NetworkReader reader)
    {
        owner = reader.ReadGameObject();
        target = reader.ReadHurtBoxReference();
        relayed = reader.ReadBoolean();
    }

    public void OnReceived()
    {
        // Messages are dropped for objects without DioVisualDriver, and for stands that are no
        // longer in a continuous attack, such as a barrage that has already ended.
        if (!owner || !owner.GetComponent<DioVisualDriver>()) return;
        CharacterBody body = owner.GetComponent<CharacterBody>();
        StandPrimaryController stand = owner.GetComponent<StandPrimaryController>();
        if (!body || !stand || !stand.Continuous) return;

        // A client-sent message reaching the server is marked relayed, forwarded to the clients
        // and then applied on the server too. A message that is already relayed, such as a host's
        // own broadcast, is dropped here so it is not applied twice. Clients accept only relayed
        // copies.
        if (NetworkServer.active)
        {
            if (relayed) return;
            relayed = true;
            this.Send(NetworkDestination.Clients);
        }
        else if (!relayed)
        {
            return;
        }
        // The authoritative peer chose this target itself, so only the other peers follow it.
        if (!body.hasEffectiveAuthority) stand.FollowContinuous(target.ResolveHurtBox());
    }
}

public static class DioDashCollision
{
    // Steps up onto adjacent ground and stops before movement that would be blocked.
    public static Vector3 Move(Vector3 from, Vector3 desired, Vector3 center, float radius, float halfHeight,
        float feetOffset, int mask)
    {
        // The path is cut into steps no longer than 0.3 units. A 1-unit move gives ceil(3.33) = 4
        // steps of 0.25, and a zero-length move still gives one step.
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, desired) / 0.3f));
        Vector3 safe = from;
        // The cast capsule is 0.03 thinner than the body, but never thinner than 0.1.
        float castRadius = Mathf.Max(0.1f, radius - 0.03f);
        // Offset from the capsule centre to the centres of its end spheres. With halfHeight 1 and
        // radius 0.5, the spheres sit 0.5 above and below the centre.
        Vector3 axis = Vector3.up * (halfHeight - radius);
        for (int i = 1; i <= steps; i++)
        {
            Vector3 candidate = Vector3.Lerp(from, desired, (float)i / steps);
            // The ground probe starts 1.5 above the higher of the candidate and the last safe
            // height and reaches 4 down. Walkable ground, with normal.y above 0.5 (slopes under
            // 60°), lifts the candidate to ground plus feetOffset plus 0.08, which is what lets
            // the body step up.
            if (Physics.Raycast(new Vector3(candidate.x, Mathf.Max(candidate.y, safe.y) + 1.5f, candidate.z),
                    Vector3.down, out RaycastHit ground, 4f, mask, QueryTriggerInteraction.Ignore) &&
                ground.normal.y > .5f) candidate.y = Mathf.Max(candidate.y, ground.point.y + feetOffset + .08f);
            Vector3 delta = candidate - safe;
            // && binds tighter than ||, so the sweep from the last safe point is skipped for
            // near-zero moves, but the overlap test at the candidate always runs. The first
            // blocked step ends the loop, so the result is the last clear point, which can be
            // `from` itself.
            if (delta.sqrMagnitude > 1e-6f && Physics.CapsuleCast(safe + center + axis, safe + center - axis, castRadius,
                    delta.normalized, out RaycastHit _, delta.magnitude, mask, QueryTriggerInteraction.Ignore) ||
                Physics.CheckCapsule(candidate + center + axis, candidate + center - axis, castRadius, mask,
                    QueryTriggerInteraction.Ignore)) break;
            safe = candidate;
        }
        return safe;
    }
}

/// <summary>
/// The death voice has two triggers, the server death event and polling the alive flag in Update.
/// Whichever fires first plays the sound, and `played` stops the second.
/// </summary>
public sealed class DioDeathVoice : MonoBehaviour
{
    CharacterBody body;
    bool played;

    void Awake() => body = GetComponent<CharacterBody>();
    void OnEnable() => GlobalEventManager.onCharacterDeathServer += OnDeath;
    void OnDisable() => GlobalEventManager.onCharacterDeathServer -= OnDeath;

    void OnDeath(DamageReport report)
    {
        if (report.victimBody == body) PlayOnce();
    }

    void Update()
    {
        if (body && body.healthComponent && !body.healthComponent.alive) PlayOnce();
    }

    void PlayOnce()
    {
        // Only the server plays the sound. Clients that see the death in Update return here
        // without setting `played`.
        if (played || !body || !NetworkServer.active) return;
        played = true;
        DioFeedback.ServerSound(gameObject, "death-voice", 1f);
    }
}

/// <summary>
/// The execution order of 50 makes LateUpdate run after default-order (0) scripts, so the sampled
/// pose is applied after their changes.
/// </summary>
[DefaultExecutionOrder(50)]
public sealed class DioDrainPose : MonoBehaviour
{
    CharacterBody victim;
    DioGrabHold hold;
    Transform space;
    Transform hand;
    Transform root;
    Animation animation;
    AnimationClip contact;
    Quaternion rotation;
    Quaternion localRotation;
    bool wasEnabled;

    /// <summary>
    /// Begin caches the victim's DioGrabHold, the model root's current rotation, the first
    /// "_atk_l2" clip, the " body" renderer and the " l hand" bone. Animation is switched off only
    /// when the clip is found, so its playback does not overwrite the sampled pose. LateUpdate is
    /// called once right away so the pose shows in the same frame.
    /// </summary>
    public void Begin(CharacterBody target)
    {
        victim = target;
        hold = target.GetComponent<DioGrabHold>();
        root = GetComponent<DioVisualDriver>().dioRoot.transform;
        rotation = root.rotation;
        localRotation = root.localRotation;
        animation = root.GetComponentInChildren<Animation>(true);
        if (animation)
        {
            wasEnabled = animation.enabled;
            foreach (AnimationState state in animation)
                if (state.name.EndsWith("_atk_l2"))
                {
                    contact = state.clip;
                    break;
                }
            if (contact) animation.enabled = false;
        }
        foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (renderer.name.EndsWith(" body"))
            {
                space = renderer.transform;
                break;
            }
        foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
            if (bone.name.EndsWith(" l hand"))
            {
                hand = bone;
                break;
            }
        LateUpdate();
    }

    void LateUpdate()
    {
        if (!victim || !victim.healthComponent.alive || !hand || !contact || !animation) return;
        // The pose is frozen at a quarter of the clip, for example 0.5 s into a 2 s clip. The
        // rotation captured in Begin is reapplied, and the hand's position from DioPoseSolver is
        // handed to the hold as the contact point.
        contact.SampleAnimation(animation.gameObject, contact.length * .25f);
        root.rotation = rotation;
        if (hold) hold.SetContact(DioPoseSolver.VisualPosition(space, hand));
    }

    /// <summary>
    /// Restores Animation's earlier enabled state and the root's local rotation, then plays the
    /// "_bas_nut" action. DioBloodDrain disables this component before destroying it so this
    /// restore runs at once.
    /// </summary>
    void OnDisable()
    {
        if (animation) animation.enabled = wasEnabled;
        if (root) root.localRotation = localRotation;
        GetComponent<DioVisualDriver>()?.Action("_bas_nut", .15f, false, false);
    }
}

public sealed class DioExtraMoves : MonoBehaviour
{
    CharacterBody body;
    EntityStateMachine weapon;
    float barrageReady;
    float drainReady;
    float rollerReady;
    float exReady;
    GUIStyle moveStyle;
    GUIStyle cooldownStyle;
    Vector2 panelAnchor;

    // The Road Roller channels for seconds and must not
    // be replaced by another input (e.g. Blood Drain over the shared weapon machine).
    public bool RoadRollerActive => weapon && weapon.state is DioRoadRoller;
    /// <summary>
    /// While either special is running, Update ignores every other move key.
    /// </summary>
    public bool SpecialBusy => weapon && (weapon.state is DioRoadRoller || weapon.state is DioExKnives);

    // Bad attempts (self-eject) back off instead of retrying every frame.
    public void ExFailed() => exReady = Time.time + 3f;
    /// <summary>
    /// Replaces the current ready time with now + 1 s, cutting the 45 s cooldown that was set when
    /// the state was entered.
    /// </summary>
    public void RoadRollerFailed() => rollerReady = Time.time + 1f;
    /// <summary>
    /// DioBarrage calls this from OnExit, so the 8 s cooldown set when the barrage starts is pushed
    /// back to count from when it ends.
    /// </summary>
    public void BarrageEnded() => barrageReady = Time.time + 8f;

    void Start()
    {
        body = GetComponent<CharacterBody>();
        // The machine named "Weapon" is used, and if several share that name the last one wins.
        // With none, Update does nothing.
        foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>())
            if (machine.customName == "Weapon") weapon = machine;
    }

    void Update()
    {
        // Moves are read only on the authoritative, living body, while the game is not paused and
        // the mouse cursor is hidden.
        if (!DioInput.Allowed(body) || !body || !body.hasEffectiveAuthority ||
            !body.healthComponent.alive || !weapon || Time.timeScale == 0f ||
            MPEventSystemManager.kbmEventSystem && MPEventSystemManager.kbmEventSystem.isCursorVisible) return;
        if (SpecialBusy) return;
        // Check order sets priority. Block, Road Roller and EX knives each return on success.
        // Barrage and drain can both be tried in the same frame, but a drain then meets the
        // barrage's PrioritySkill minimum. A cooldown starts only when SetInterruptState accepts
        // the state.
        if (DioInput.Pressed(DioPlugin.StandBlockKey.Value, 5) &&
            weapon.SetInterruptState(new DioStandBlock(), InterruptPriority.Skill)) return;
        if (DioInput.Pressed(DioPlugin.RoadRollerKey.Value, 3) && Time.time >= rollerReady &&
            weapon.SetInterruptState(new DioRoadRoller(), InterruptPriority.PrioritySkill))
        {
            rollerReady = Time.time + 45f;
            return;
        }
        if (DioInput.Pressed(DioPlugin.ExKnivesKey.Value, 4) && Time.time >= exReady &&
            weapon.SetInterruptState(new DioExKnives(), InterruptPriority.PrioritySkill))
        {
            exReady = Time.time + 40f;
            return;
        }
        if (DioInput.Pressed(DioPlugin.BarrageKey.Value, 0) && Time.time >= barrageReady &&
            weapon.SetInterruptState(new DioBarrage(), InterruptPriority.Skill))
        {
            barrageReady = Time.time + 8f;
        }
        if (DioInput.Pressed(DioPlugin.DrainKey.Value, 1) && Time.time >= drainReady &&
            weapon.SetInterruptState(new DioBloodDrain(), InterruptPriority.Skill))
        {
            drainReady = Time.time + 12f;
        }
    }

    readonly List<RectTransform> buffRects = new List<RectTransform>();
    readonly Vector3[] healthCorners = new Vector3[4];

    void OnGUI()
    {
        // The anchor is recomputed on every GUI call, so the panel follows the HUD as it moves or
        // resizes.
        if (!DioInput.IsLocal(body) || !body || !body.hasEffectiveAuthority || !Run.instance) return;
        panelAnchor = FindPanelAnchor();
        DrawMove("Barrage", "MUDA barrage", DioPlugin.BarrageKey.Value, 0, barrageReady);
        DrawMove("BloodDrain", "Blood drain", DioPlugin.DrainKey.Value, 1, drainReady);
        DrawMove("StandJump", "Stand jump", DioPlugin.StandJumpKey.Value, 2,
            GetComponent<DioStandJump>()?.ReadyAt ?? 0f);
        DrawMove("RoadRoller", "Ultimate: Road Roller", DioPlugin.RoadRollerKey.Value, 3, rollerReady);
        DrawMove("ExKnives", "EX knives", DioPlugin.ExKnivesKey.Value, 4, exReady);
        DrawMove("StandBlock", "Stand block", DioPlugin.StandBlockKey.Value, 5, 0f,
            GetComponent<DioStandGuard>()?.Blocking ?? false ? "GUARD" : "HOLD");
    }

    Vector2 FindPanelAnchor()
    {
        // UI scale is the screen height over 1080, clamped to 0.7–1.5. At 720p, 0.667 becomes 0.7,
        // and at 1440p it is 1.333.
        float scale = Mathf.Clamp(Screen.height / 1080f, .7f, 1.5f);
        // Fallback position used when no HUD targets this body: 20·scale from the left and
        // 100·scale from the bottom, since GUI y grows downward.
        Vector2 anchor = new Vector2(20f * scale, Screen.height - 100f * scale);
        foreach (HUD hud in HUD.readOnlyInstanceList)
        {
            if (!hud || hud.targetBodyObject != gameObject || !hud.healthBar) continue;
            RectTransform healthRect = hud.healthBar.transform as RectTransform;
            if (!healthRect) continue;
            Canvas canvas = healthRect.GetComponentInParent<Canvas>();
            Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            healthRect.GetWorldCorners(healthCorners);
            float top = float.NegativeInfinity;
            foreach (Vector3 c in healthCorners)
            {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(camera, c);
                top = Mathf.Max(top, p.y);
            }
            // Screen-point y grows upward; `topEdge` becomes the highest edge of the bar and its
            // buffs.
            float topEdge = top;
            // Include the buff strip; it lives outside the health bar.
            if (hud.buffDisplay)
            {
                hud.buffDisplay.GetComponentsInChildren(false, buffRects);
                foreach (RectTransform buff in buffRects)
                {
                    buff.GetWorldCorners(healthCorners);
                    foreach (Vector3 c in healthCorners)
                        topEdge = Mathf.Max(topEdge, RectTransformUtility.WorldToScreenPoint(camera, c).y);
                }
            }
            // Screen.height - topEdge converts to GUI coordinates. The bottom row's top edge is
            // then 54·scale above the highest point of the health bar and buffs.
            anchor = new Vector2(16f * scale, Screen.height - topEdge - 54f * scale);
            break;
        }
        // Row 0 is drawn 170·scale above the anchor. This floor keeps it at least 34·scale + 28
        // pixels below the top of the screen.
        anchor.y = Mathf.Max(204f * scale + 28f, anchor.y);
        return anchor;
    }

    void DrawMove(string icon, string name, KeyCode key, int row, float ready, string status = null)
    {
        float scale = Mathf.Clamp(Screen.height / 1080f, .7f, 1.5f);
        float x = panelAnchor.x;
        // Rows are 34·scale apart, with row 5 at the anchor. At scale 1 with anchor.y 800, row 0
        // sits at 630 and row 5 at 800.
        float y = panelAnchor.y - (5 - row) * 34 * scale;
        Color old = GUI.color;
        GUI.color = new Color(0.055f, 0.035f, 0.015f, 0.82f);
        GUI.DrawTexture(new Rect(x, y, 330 * scale, 32 * scale), Texture2D.whiteTexture);
        GUI.color = ready > Time.time ? new Color(0.5f, 0.5f, 0.5f, 0.85f) : Color.white;
        Texture2D texture = DioUi.Texture(icon);
        if (texture) GUI.DrawTexture(new Rect(x + 3 * scale, y + 2 * scale, 28 * scale, 28 * scale), texture, ScaleMode.ScaleToFit);
        GUI.color = old;
        // The styles are built lazily, because GUI.skin can only be read during OnGUI. The font
        // size is refreshed every call to follow the scale.
        if (moveStyle == null)
        {
            moveStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
            cooldownStyle = new GUIStyle(moveStyle) { alignment = TextAnchor.MiddleRight };
        }
        moveStyle.fontSize = cooldownStyle.fontSize = Mathf.RoundToInt(14f * scale);
        // Shows the gamepad binding for this row if a gamepad was used recently, otherwise the
        // keyboard key's name.
        string label = ExtraGamepad.RecentlyUsed ? ExtraGamepad.Label(DioPlugin.GamepadMoves[row].Value) : key.ToString();
        GUI.Label(new Rect(x + 38 * scale, y, 231 * scale, 32 * scale), label + "  " + name, moveStyle);
        cooldownStyle.normal.textColor = ready > Time.time ? new Color(1f, .45f, .45f) : new Color(.85f, .9f, .85f);
        // The right column shows the status override (GUARD/HOLD for block) if there is one,
        // otherwise the whole seconds left, rounded up (3.2 s left shows "4s"), or READY.
        GUI.Label(new Rect(x + 270 * scale, y, 52 * scale, 32 * scale),
            status ?? (ready > Time.time ? Mathf.CeilToInt(ready - Time.time) + "s" : "READY"), cooldownStyle);
    }
}

public sealed class DioBarrage : BaseSkillState
{
    StandPrimaryController stand;
    DioVisualDriver visual;
    DioAudioPlayback barrageAudio;
    float nextVoice;
    float nextSync;
    HurtBox lastSent;

    public override void OnEnter()
    {
        base.OnEnter();
        stand = StandPrimaryController.Of(gameObject);
        // Starts the stand's continuous attack along the current aim. The visual barrage is
        // refreshed every Update after this so it follows the aim.
        stand.BeginContinuous(GetAimRay(), isAuthority);
        visual = GetComponent<DioVisualDriver>();
        if (visual) visual.SustainBarrage(GetAimRay());
    }

    public override void Update()
    {
        base.Update();
        if (visual) visual.SustainBarrage(GetAimRay());
    }

    float nextPunch = .28f;
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The authority leaves the state as soon as the key is released or input is no longer
        // allowed.
        if (isAuthority && (!DioInput.Allowed(characterBody) ||
            !DioInput.Held(DioPlugin.BarrageKey.Value, 0)))
        {
            outer.SetNextStateToMain();
            return;
        }
        stand.TickContinuous(GetAimRay(), Time.fixedDeltaTime, isAuthority);
        // The target is published whenever it changes, and otherwise every 0.5 s, so peers that
        // missed a message catch up.
        if (isAuthority && (stand.Target != lastSent || fixedAge >= nextSync))
        {
            lastSent = stand.Target;
            nextSync = fixedAge + .5f;
            DioBarrageTargetMessage.Publish(gameObject, lastSent);
        }
        Ray ray = GetAimRay();
        // An active stand supplies its own attack ray through TryAttackRay. Without an active
        // stand, the attack uses the plain aim ray, and only while the stand is hidden. Any frame
        // without an attack pushes the next punch 0.06 s ahead.
        bool usedStand = stand.Active ? stand.TryAttackRay(out ray) : !stand.Visible;
        if (!stand.Active) ray = GetAimRay();
        if (!usedStand) { nextPunch = fixedAge + .06f; return; }
        // The voice is restarted once its clip length has passed. The handle is kept so OnExit can
        // destroy the sound that is playing.
        if (fixedAge >= nextVoice)
        {
            nextVoice = fixedAge + DioFeedback.ClipDuration("barrage", 4.4f);
            barrageAudio = DioFeedback.Sound(gameObject, "barrage", 1f);
        }
        if (isAuthority && fixedAge >= nextPunch)
        {
            // The interval is 0.156 s divided by the stand's animation speed, floored at 0.07 s. A
            // speed of 2 gives 0.078 s, and a speed of 3 (0.052 s) is clamped to 0.07 s. Each
            // punch reaches 3.5 units with the stand active and 8 without.
            nextPunch = fixedAge + Mathf.Max(.07f, .156f / StandPrimaryRules.AnimationSpeed(attackSpeedStat));
            BulletAttack attack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = ray.origin,
                aimVector = ray.direction,
                maxDistance = stand.Active ? 3.5f : 8f,
                radius = 1.1f,
                damage = damageStat * 1.1f,
                force = 30f,
                isCrit = RollCrit(),
                procCoefficient = .4f,
                bulletCount = 1,
                smartCollision = true,
                stopperMask = LayerIndex.world.mask,
                hitEffectPrefab = null,
                falloffModel = BulletAttack.FalloffModel.None,
                hitCallback = (BulletAttack bullet, ref BulletAttack.BulletHit hit) =>
                {
                    // Impact sound and effect play only on living bodies of another team. The
                    // default callback still handles every hit, damage included.
                    if (hit.hitHurtBox && hit.hitHurtBox.healthComponent && hit.hitHurtBox.healthComponent.alive &&
                        hit.hitHurtBox.healthComponent.body && hit.hitHurtBox.healthComponent.body.teamComponent &&
                        hit.hitHurtBox.healthComponent.body.teamComponent.teamIndex != GetTeam())
                    {
                        DioFeedback.Sound(gameObject, "impact", .35f);
                        DioFeedback.Impact(hit.point, .3f, false);
                    }
                    return BulletAttack.defaultHitCallback(bullet, ref hit);
                },
            };
            attack.Fire();
        }
    }

    public override void OnExit()
    {
        if (barrageAudio) Destroy(barrageAudio.gameObject);
        if (stand) stand.StopContinuous();
        if (visual) visual.StopBarrage();
        GetComponent<DioExtraMoves>()?.BarrageEnded();
        base.OnExit();
    }

    /// <summary>
    /// Skill-priority inputs such as Blood Drain cannot cut the barrage short.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}

// Client presses, the layered model grabs, and only the brain-owning server damages.
public sealed class DioBloodDrain : BaseSkillState
{
    bool fired;
    DioGrabHold hold;
    DioDrainPose grabPose;
    float caughtAt;
    float nextDrain;
    int ticks;
    bool crit;
    public override void OnEnter()
    {
        base.OnEnter();
        StartAimMode(2.5f, false);
        GetComponent<DioVisualDriver>()?.Action("_atk_l2", 2.1f, false, false);

        DioFeedback.Sound(gameObject, "swing", .8f);
        crit = RollCrit();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Once, at 0.3 s, the server fires a zero-damage probe whose hit callback performs the
        // grab.
        if (NetworkServer.active && !fired && fixedAge >= .3f)
        {
            fired = true;
            Ray ray = GetAimRay();
            new BulletAttack
            {
                owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = ray.direction,
                maxDistance = 8f, radius = .8f, damage = 0f, procCoefficient = 0f, bulletCount = 1u,
                // Server-only grab. AI victims only: a real player's whole body is a shared
                // LOCAL puppet, so a mesh pose there stuck forever in single player.
                hitCallback = (BulletAttack attack, ref BulletAttack.BulletHit hit) =>
                {
                    HealthComponent target = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
                    CharacterBody victim = target ? target.body : null;
                    // Only living, non-player enemies that are not already held can be caught, so
                    // a victim has at most one DioGrabHold.
                    if (victim && target.alive && !victim.isPlayerControlled && victim.teamComponent &&
                        victim.teamComponent.teamIndex != GetTeam() && !victim.GetComponent<DioGrabHold>())
                    {
                        hold = victim.gameObject.AddComponent<DioGrabHold>();
                        hold.Begin(characterBody, victim, ray.direction, false, 2f);
                        grabPose = gameObject.AddComponent<DioDrainPose>();
                        grabPose.Begin(victim);
                        caughtAt = fixedAge;
                        // BulletAttack.Fire runs this callback synchronously, so with nextDrain
                        // equal to fixedAge the drain block below can tick in this same update.
                        nextDrain = fixedAge;
                        HealToFull();
                        DioFeedback.ServerSound(gameObject, "blood-drain-voice", 1f);
                        DioFeedback.Impact(victim.corePosition, 1.4f, true);
                    }
                    return hit.collider; // stop the ray either way
                },
            }.Fire();
        }
        // Six ticks, 0.25 s apart, from the catch to 1.25 s after it. Each deals damageStat, so
        // the drain totals 6 × damageStat. The attacker is healed to full at the catch and again
        // after the sixth tick.
        if (NetworkServer.active && hold && hold.Victim && hold.Victim.healthComponent.alive &&
            fixedAge >= nextDrain && ticks < 6)
        {
            CharacterBody victim = hold.Victim;
            ticks++;
            nextDrain += .25f;
            DioFeedback.Impact(victim.corePosition, .65f, true);
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = gameObject, inflictor = gameObject, damage = damageStat, crit = crit,
                procCoefficient = .2f, position = victim.corePosition
            });
            if (ticks == 6) HealToFull();
        }
        // With a victim the state lasts 1.5 s from the catch; a miss ends it at 1.1 s. A client
        // authority never sees the server's catch, so it waits out a catch at .3 s: 1.8 s.
        if (isAuthority && ((hold && fixedAge >= caughtAt + 1.5f) || (!hold && fixedAge >= (NetworkServer.active ? 1.1f : 1.8f))))
            outer.SetNextStateToMain();
    }

    void HealToFull()
    {
        HealthComponent health = characterBody.healthComponent;
        // Heals only the missing amount, never a negative one, with an empty proc chain and the
        // non-regen flag set.
        if (health && health.alive) health.Heal(Mathf.Max(0f, health.fullHealth - health.health), default, true);
    }

    /// <summary>
    /// The pose is disabled before the hold is released, so the model is restored before the victim
    /// is let go. Both components are then destroyed.
    /// </summary>
    public override void OnExit()
    {
        if (grabPose)
        {
            grabPose.enabled = false; // Destroy has no effect until the next frame
            Destroy(grabPose);
        }
        if (hold)
        {
            hold.Release();
            Destroy(hold);
        }
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
