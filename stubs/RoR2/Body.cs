// A plain stand-in for Risk of Rain 2's bodies, health, damage and targeting, written so the mod runs here; not the real thing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }
    public enum DamageColorIndex { Default, Bleed, Heal, Item, Fragile, WeakPoint, Poison, CritHeal, Void }
    [Flags] public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }
    public struct DamageTypeCombo { public DamageSource damageSource; }
    public struct ProcChainMask { public uint mask; }

    public struct TeamMask
    {
        public byte a;
        public static TeamMask GetUnprotectedTeams(TeamIndex team) => new() { a = (byte)(((1 << (int)TeamIndex.Count) - 1) & ~(1 << (int)team)) };
        public bool HasTeam(TeamIndex team) => team >= 0 && (a & 1 << (int)team) != 0;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new() { intVal = 11 }, entityPrecise = new() { intVal = 22 };
    }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }

    public class CharacterDirection : MonoBehaviour { public Vector3 forward = Vector3.forward; }

    public class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup { public UnityEngine.Object keyAsset; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
        /// <summary>
        /// Empty in this stub. RoR2 builds its runtime lookup of display rules here.
        /// </summary>
        public void GenerateRuntimeValues() { }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable] public struct RendererInfo { public Renderer renderer; public Material defaultMaterial; public ShadowCastingMode defaultShadowCastingMode; public bool ignoreOverlays; }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        [SerializeField] SkinnedMeshRenderer mainSkinnedMeshRenderer;
    }

    public class HurtBoxGroup : MonoBehaviour { public HurtBox[] hurtBoxes = new HurtBox[0]; public HurtBox mainHurtBox; }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup;
    }

    public struct HurtBoxReference
    {
        public NetworkInstanceId rootObjectId;
        public byte hurtBoxIndexPlusOne;
        public static HurtBoxReference FromHurtBox(HurtBox box) => !box || !box.healthComponent ? default
            : new() { rootObjectId = box.healthComponent.GetComponent<NetworkIdentity>().netId, hurtBoxIndexPlusOne = (byte)(box.indexInGroup + 1) };
        public HurtBox ResolveHurtBox()
        {
            var root = hurtBoxIndexPlusOne == 0 ? null : NetworkServer.FindLocalObject(rootObjectId);
            var group = root ? root.GetComponentInChildren<HurtBoxGroup>() : null;
            return group && hurtBoxIndexPlusOne <= group.hurtBoxes.Length ? group.hurtBoxes[hurtBoxIndexPlusOne - 1] : null;
        }
    }

    public static class NetworkExtensions
    {
        public static void Write(this NetworkWriter writer, HurtBoxReference reference) { writer.Write(reference.rootObjectId); writer.Write(reference.hurtBoxIndexPlusOne); }
        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader) => new() { rootObjectId = reader.ReadNetworkId(), hurtBoxIndexPlusOne = reader.ReadByte() };
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool state) { wasDown = down; down = state; }
        }
        Vector3 aim = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4;
        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        public Vector3 aimOrigin => transform.position + Vector3.up * 1.4f;
        public Ray GetAimRay() => new(aimOrigin, aimDirection);
    }

    /// <summary>Moves its body by velocity and rootMotion each FixedUpdate, on the side that has authority; the ground is y = 0.</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, rootMotion, moveDirection;
        public Vector3 netGroundNormal = Vector3.up;
        public bool isGrounded => transform.position.y <= 1e-3f && velocity.y <= 0f;
        CharacterBody body;
        void Awake() { body = GetComponent<CharacterBody>(); }
        void FixedUpdate()
        {
            if (!body.hasAuthority) return;
            var dt = Time.fixedDeltaTime;
            var flat = Vector3.MoveTowards(new Vector3(velocity.x, 0, velocity.z), moveDirection * body.moveSpeed, body.acceleration * dt);
            velocity = new Vector3(flat.x, isGrounded ? 0f : velocity.y + Physics.gravity.y * dt, flat.z);
            var p = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            if (p.y < 0f) { p.y = 0f; velocity.y = 0f; }
            transform.position = p;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100, levelMaxHealth, baseDamage = 12, levelDamage, baseArmor, baseMoveSpeed = 7, baseAttackSpeed = 1, baseRegen, levelRegen, baseCrit, baseAcceleration = 80;
        public Color bodyColor;
        public Texture portraitIcon;
        public bool isBoss, isElite, isSprinting;
        public uint skinIndex;
        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        public float level = 1, maxHealth, damage, attackSpeed, moveSpeed, regen, crit, acceleration, radius = 1f;
        public HealthComponent healthComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public HurtBox mainHurtBox { get; private set; }
        NetworkIdentity identity;
        int[] buffs = new int[0];
        readonly List<(BuffIndex index, float timer)> timedBuffs = new();
        float sinceCombat, sinceDanger;

        public Vector3 corePosition => transform.position + Vector3.up;
        public bool hasAuthority => !identity || identity.hasAuthority;
        public bool outOfCombat => sinceCombat >= 5f;
        public bool outOfDanger => sinceDanger >= 7f;

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>(); inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>(); characterDirection = GetComponent<CharacterDirection>();
            teamComponent = GetComponent<TeamComponent>(); skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>(); identity = GetComponent<NetworkIdentity>();
            var group = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            mainHurtBox = group ? group.mainHurtBox : null;
            instances.Add(this);
            RecalculateStats();
        }
        void OnDestroy() => instances.Remove(this);

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            sinceCombat += Time.fixedDeltaTime; sinceDanger += Time.fixedDeltaTime;
            for (var i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (index, timer) = timedBuffs[i];
                timer -= Time.fixedDeltaTime;
                if (timer > 0) { timedBuffs[i] = (index, timer); continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(index);
            }
        }

        internal void OnTakeDamage() => sinceCombat = sinceDanger = 0f;
        internal void OnDealDamage() => sinceCombat = 0f;

        public void RecalculateStats()
        {
            var args = RecalculateStatsAPI.Collect(this);
            var up = level - 1;
            maxHealth = baseMaxHealth + levelMaxHealth * up;
            damage = baseDamage + levelDamage * up;
            attackSpeed = baseAttackSpeed * (1f + args.attackSpeedMultAdd);
            // isSprinting plays no part in move speed here. RoR2 multiplies move speed by the
            // body's sprinting multiplier while the body sprints.
            moveSpeed = baseMoveSpeed * (1f + args.moveSpeedMultAdd);
            regen = baseRegen + args.baseRegenAdd + (levelRegen + args.levelRegenAdd) * up;
            crit = baseCrit; acceleration = baseAcceleration;
        }

        public bool RollCrit() => Util.CheckRoll(crit);
        /// <summary>
        /// Empty in this stub. In RoR2 it starts a timer during which the body keeps facing its aim
        /// direction.
        /// </summary>
        public void SetAimTimer(float duration) { }

        ref int Count(BuffIndex index)
        {
            if (buffs.Length < BuffCatalog.buffCount) Array.Resize(ref buffs, BuffCatalog.buffCount);
            return ref buffs[(int)index];
        }
        public int GetBuffCount(BuffIndex index) => index < 0 ? 0 : Count(index);
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void AddBuff(BuffDef def) => AddBuff(def.buffIndex);
        public void AddBuff(BuffIndex index)
        {
            // This runs on any side here. RoR2's AddBuff logs a warning and does nothing when the
            // network server is not active.
            if (index < 0 || !BuffCatalog.GetBuffDef(index).canStack && Count(index) > 0) return;
            Count(index)++;
            RecalculateStats();
        }
        public void RemoveBuff(BuffDef def) => RemoveBuff(def.buffIndex);
        public void RemoveBuff(BuffIndex index)
        {
            if (index < 0 || Count(index) == 0) return;
            Count(index)--;
            RecalculateStats();
        }
        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0 || Count(index) == count) return;
            Count(index) = Math.Max(0, count);
            RecalculateStats();
        }
        public void AddTimedBuff(BuffDef def, float duration)
        {
            var i = timedBuffs.FindIndex(t => t.index == def.buffIndex);
            if (!def.canStack && i >= 0) { timedBuffs[i] = (def.buffIndex, Math.Max(timedBuffs[i].timer, duration)); return; }
            timedBuffs.Add((def.buffIndex, duration));
            AddBuff(def);
        }
        public void ClearTimedBuffs(BuffIndex index)
        {
            foreach (var t in timedBuffs.Where(t => t.index == index).ToList()) { timedBuffs.Remove(t); RemoveBuff(index); }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, barrier;
        public CharacterBody body { get; private set; }
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float Networkhealth { get => health; set => health = value; }
        void Awake() { body = GetComponent<CharacterBody>(); }
        void FixedUpdate()
        {
            if (NetworkServer.active && alive && body.regen > 0f) health = Math.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
            if (NetworkServer.active && barrier > 0f) barrier = Math.Max(0f, barrier - fullHealth / 30f * Time.fixedDeltaTime);
        }

        /// <summary>Barrier takes damage first; a killing blow raises onCharacterDeathGlobal.</summary>
        public void TakeDamage(DamageInfo info)
        {
            // There is no server check here. RoR2's TakeDamage logs a warning and returns at once
            // when the network server is not active.
            if (!alive || info.rejected) return;
            // A crit always doubles damage here. RoR2 multiplies it by the attacker's crit
            // multiplier, which is 2 unless items raise it.
            var amount = info.damage * (info.crit ? 2f : 1f);
            // Only positive base armor reduces damage here, so a body with 50 armor takes 100/150
            // of the hit, and armor from buffs is not counted. In RoR2, the armor stat also
            // counts, and negative armor raises damage.
            if (body.baseArmor > 0f) amount *= 100f / (100f + body.baseArmor);
            var absorbed = Math.Min(barrier, amount);
            barrier -= absorbed;
            health = Math.Max(0f, health - (amount - absorbed));
            DamageNumberManager.SpawnDamageNumber(amount, info.position, info.crit, gameObject, DamageColor.FindColor(info.damageColorIndex));
            body.OnTakeDamage();
            var attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            if (attacker) attacker.OnDealDamage();
            if (alive) return;
            foreach (var box in GetComponentsInChildren<HurtBox>()) box.gameObject.SetActive(false);
            GlobalEventManager.RaiseDeath(new DamageReport(info, this, amount));
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            var before = health;
            health = Math.Min(fullHealth, health + amount);
            return health - before;
        }

        public void AddBarrier(float value) { if (alive) barrier = Math.Min(fullHealth, barrier + value); }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody, victimBody;
        public HealthComponent victim;
        public float damageDealt;
        public DamageReport(DamageInfo info, HealthComponent victim, float damageDealt)
        {
            damageInfo = info; this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim.body;
            attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public static class DamageColor
    {
        static readonly Color[] colors = { Color.white, new(.6f, .05f, .05f), new(.2f, 1f, .2f), new(1f, .9f, .4f), new(.8f, .8f, .8f), new(1f, .5f, 0f), new(.6f, .9f, .2f), new(.4f, 1f, .4f), new(.9f, .6f, 1f) };
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Color FindColor(DamageColorIndex colorIndex) => (int)colorIndex >= 0 && (int)colorIndex < colors.Length ? colors[(int)colorIndex] : Color.white;
    }

    /// <summary>Keeps each damage number shown, with its colour, for the host to print.</summary>
    public static class DamageNumberManager
    {
        public static readonly List<(GameObject victim, float amount, bool crit, Color color)> Shown = new();
        public static void SpawnDamageNumber(float amount, Vector3 position, bool crit, GameObject victim, Color color) => Shown.Add((victim, amount, crit, color));
    }

    public class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new();
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
        /// <summary>Item procs on hit; a body with no items has none.</summary>
        public void OnHitEnemy(DamageInfo info, GameObject victim) { }
        /// <summary>
        /// Empty in this stub. RoR2 runs item effects here that trigger on any hit, not only on
        /// enemies.
        /// </summary>
        public void OnHitAll(DamageInfo info, GameObject hitObject) { }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle }
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public bool filterByLoS = true;
        public SortMode sortMode = SortMode.Distance;
        public TeamMask teamMaskFilter = new() { a = byte.MaxValue };
        List<(HurtBox box, float distance, float angle)> candidates = new();

        /// <summary>Each live body's main hurt box in the team mask, within distance and angle, in sight of the world if asked.</summary>
        public void RefreshCandidates()
        {
            candidates = CharacterBody.readOnlyInstancesList
                .Where(b => b && b.isActiveAndEnabled && b.mainHurtBox && b.mainHurtBox.isActiveAndEnabled && b.healthComponent.alive && b.teamComponent && teamMaskFilter.HasTeam(b.teamComponent.teamIndex))
                .Select(b => { var to = b.mainHurtBox.transform.position - searchOrigin; return (b.mainHurtBox, to.magnitude, Vector3.Angle(searchDirection, to)); })
                .Where(c => c.Item2 <= maxDistanceFilter && c.Item3 <= maxAngleFilter)
                .Where(c => !filterByLoS || !Physics.Linecast(searchOrigin, c.mainHurtBox.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                .ToList();
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(c => c.distance).ToList();
            else if (sortMode == SortMode.Angle) candidates = candidates.OrderBy(c => c.angle).ToList();
        }
        public void FilterOutGameObject(GameObject go) => candidates.RemoveAll(c => c.box.healthComponent && c.box.healthComponent.gameObject == go);
        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.box);
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
        public static bool CheckRoll(float percentChance) => percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : UnityEngine.MonoBehaviour { }
}
