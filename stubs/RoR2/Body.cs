// Stand-in for the game's characters: CharacterBody (stats from base and level, buffs, parts), HealthComponent (damage, crit,
// death event, heal), teams, hurtboxes and their network reference, buffs, CharacterMaster, the player's input
// controller (keys and pad 0 into the body's InputBankTest) and a plain enemy AI.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseDamage = 12f, levelDamage = 2.4f, baseMoveSpeed = 7f,
            sprintingSpeedMultiplier = 1.45f, baseCrit = 1f;
        public float level = 1f;
        public bool allSkillsDisabled;
        public CharacterMaster master;
        public HurtBox mainHurtBox;
        List<BuffDef> buffs = new List<BuffDef>();

        // Health and damage grow per level above 1; the other stats are their base values, attack speed is 1.
        public float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1f);
        public float damage => baseDamage + levelDamage * (level - 1f);
        public float moveSpeed => baseMoveSpeed;
        public float attackSpeed => 1f;
        public float crit => baseCrit;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool hasEffectiveAuthority => GetComponent<NetworkIdentity>().hasAuthority;

        // The body's transform is its centre; the feet are at the bottom of its capsule.
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition
        {
            get
            {
                var capsule = GetComponent<CapsuleCollider>();
                return transform.TransformPoint(capsule.center) - Vector3.up * (capsule.height * .5f * transform.lossyScale.y);
            }
        }
        public float radius { get { var s = transform.lossyScale; return GetComponent<CapsuleCollider>().radius * Mathf.Max(s.x, s.z); } }

        // One entry per stack.
        public void AddBuff(BuffDef buff) => buffs.Add(buff);
        public void RemoveBuff(BuffDef buff) => buffs.Remove(buff);
        public bool HasBuff(BuffDef buff) => buffs.Contains(buff);

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public class HealthComponent : MonoBehaviour
    {
        float missing;
        bool dead;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 100f;
        // Kept as the health missing, so a level up raises health with the maximum.
        public float health => dead ? 0f : Mathf.Max(0f, fullHealth - missing);
        public bool alive => !dead;

        // Server only: crit doubles, HiddenInvincibility blocks; reaching zero raises the death event once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || dead || body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return;
            missing += Mathf.Min(damageInfo.damage * (damageInfo.crit ? 2f : 1f), health);
            if (health > 0f) return;
            dead = true;
            GlobalEventManager.RaiseDeath(new DamageReport(this));
        }

        public void Heal(float amount, ProcChainMask procChainMask, bool nonRegen) => missing -= Mathf.Min(amount, fullHealth - health);
    }

    public struct ProcChainMask { }

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Count }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public struct TeamMask
    {
        int mask;
        public static TeamMask all => new TeamMask { mask = (1 << (int)TeamIndex.Count) - 1 };
        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) => mask &= ~(1 << (int)team);
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    // A hurtbox named by its body's object, so it can travel over the network; every body has one hurtbox, its main one.
    public struct HurtBoxReference
    {
        public GameObject rootObject;
        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) =>
            hurtBox && hurtBox.healthComponent ? new HurtBoxReference { rootObject = hurtBox.healthComponent.gameObject } : default;
        public HurtBox ResolveHurtBox()
        {
            var body = rootObject ? rootObject.GetComponent<CharacterBody>() : null;
            return body ? body.mainHurtBox : null;
        }
    }

    public static class HurtBoxReferenceNetworkExtensions
    {
        public static void Write(this NetworkWriter writer, HurtBoxReference value) => writer.Write(value.rootObject);
        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader) => new HurtBoxReference { rootObject = reader.ReadGameObject() };
    }

    public class BuffDef : ScriptableObject { }

    public static class RoR2Content
    {
        public static class Buffs
        {
            // Damage taken while this is on is ignored.
            public static readonly BuffDef HiddenInvincibility = ScriptableObject.CreateInstance<BuffDef>();
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        CharacterBody body;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body;

        // Makes a live copy of bodyPrefab owned by this master, on its team; a player's body has local authority.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var instance = Instantiate(bodyPrefab, position, rotation);
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            instance.GetComponent<TeamComponent>().teamIndex = teamIndex;
            instance.GetComponent<NetworkIdentity>().localPlayerAuthority = playerCharacterMasterController;
            return body;
        }
    }

    // Each frame, for a master a local user plays: W/A/S/D move relative to the aim, Mouse0, Mouse1, LeftShift and R are
    // skills 1 to 4, Space jumps; pad 0 adds RT, LT, RB, LB for skills 1 to 4 and A for jump.
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        [StructLayout(LayoutKind.Sequential)] struct PadState { public uint packet; public ushort buttons; public byte leftTrigger, rightTrigger; public short lx, ly, rx, ry; }
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")] static extern uint XInputGetState(uint index, out PadState state);
        static bool noPad;
        public CharacterMaster master => GetComponent<CharacterMaster>();

        static PadState ReadPad()
        {
            PadState state = default;
            if (noPad) return state;
            try { if (XInputGetState(0, out state) != 0) state = default; }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { noPad = true; }
            return state;
        }
        static float Axis(KeyCode positive, KeyCode negative) => (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);

        void Update()
        {
            var owner = master;
            var body = owner ? owner.GetBody() : null;
            var bank = body ? body.inputBank : null;
            if (!bank) return;
            bool local = false;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) local |= user.cachedMaster == owner;
            if (!local) return;
            var pad = ReadPad();
            Vector3 forward = Vector3.ProjectOnPlane(bank.aimDirection, Vector3.up);
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : body.transform.forward;
            bank.moveVector = Vector3.ClampMagnitude(forward * Axis(KeyCode.W, KeyCode.S) + Vector3.Cross(Vector3.up, forward) * Axis(KeyCode.D, KeyCode.A), 1f);
            bank.skill1.PushState(Input.GetKey(KeyCode.Mouse0) || (pad.buttons & 2048) != 0 || pad.rightTrigger > 30);
            bank.skill2.PushState(Input.GetKey(KeyCode.Mouse1) || (pad.buttons & 1024) != 0 || pad.leftTrigger > 30);
            bank.skill3.PushState(Input.GetKey(KeyCode.LeftShift) || (pad.buttons & 512) != 0);
            bank.skill4.PushState(Input.GetKey(KeyCode.R) || (pad.buttons & 256) != 0);
            bank.jump.PushState(Input.GetKey(KeyCode.Space) || (pad.buttons & 4096) != 0);
        }
    }
}

namespace RoR2.CharacterAI
{
    // On a master: faces its body to the nearest living body of another team within 60 m and walks to 6 m of it.
    public class BaseAI : MonoBehaviour
    {
        void FixedUpdate()
        {
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            var bank = body ? body.inputBank : null;
            if (!bank || !body.healthComponent || !body.healthComponent.alive) return;
            CharacterBody target = null;
            float best = 60f;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || !other.healthComponent || !other.healthComponent.alive) continue;
                var team = TeamComponent.GetObjectTeam(other.gameObject);
                float distance = Vector3.Distance(other.corePosition, body.corePosition);
                if (team == TeamIndex.None || team == TeamComponent.GetObjectTeam(body.gameObject) || distance >= best) continue;
                best = distance;
                target = other;
            }
            if (!target) { bank.moveVector = Vector3.zero; return; }
            Vector3 to = target.corePosition - body.corePosition;
            bank.aimDirection = to;
            bank.moveVector = best > 6f ? Vector3.ProjectOnPlane(to, Vector3.up).normalized : Vector3.zero;
        }
    }
}
