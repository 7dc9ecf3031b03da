/*
 * Adds a selectable passive slot with a normal and a "Hunger" variant to a character prefab, then
 * runs the Hunger rules on the server each physics tick. While Hunger is selected, evolution buffs
 * and progress are zeroed each tick. The per-run kill count kept on the master is mirrored into a
 * stacking buff, and health drains once per second by an amount that grows with kills. OnKill
 * raises the count, heals, spawns the absorption visual and broadcasts it. ApplyStats, used as a
 * stat hook, removes base regen and adds attack speed per kill stack.
 */
using System;
using System.Linq;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KaisaRoR2
{
    public class KaisaHunger : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance; Selected compares the slot's current skill by reference
        /// against Hungry, so Install must have run first.
        /// </summary>
        public static SkillDef Normal;
        public static SkillDef Hungry;
        public static BuffDef KillStacks;
        public GenericSkill PassiveSlot;
        CharacterBody body;
        /// <summary>
        /// Accumulates fixed time between drains, carrying any fraction of a second over to the
        /// next tick.
        /// </summary>
        float drainClock;
        /// <summary>
        /// Last seen selection, used to react once when the loadout choice changes.
        /// </summary>
        bool wasSelected;
        public bool Selected { get { return PassiveSlot && PassiveSlot.skillDef == Hungry; } }

        public static void Install(GameObject prefab)
        {
            Normal = Passive("KAISA_PASSIVE", "Passive");
            Hungry = Passive("KAISA_HUNGER", "Hunger");

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "KaisaPassiveFamily";
            family.variants = new[]
            {
                new SkillFamily.Variant { skillDef = Normal, viewableNode = new ViewablesCatalog.Node("KAISA_PASSIVE", false) },
                new SkillFamily.Variant { skillDef = Hungry, viewableNode = new ViewablesCatalog.Node("KAISA_HUNGER", false) }
            };
            ContentAddition.AddSkillFamily(family);

            // Components added to an inactive object do not run Awake until it is activated, so
            // the slot's family is set by reflection before GenericSkill initialises; the original
            // active state is restored afterwards.
            var wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            var generic = prefab.AddComponent<GenericSkill>();
            generic.skillName = "KaisaPassive";
            generic.loadoutTitleToken = "KAISA_PASSIVE_SLOT";
            generic.hideInCharacterSelect = false;
            generic.hideInLoadoutSelect = false;
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(generic, family);
            prefab.AddComponent<KaisaHunger>().PassiveSlot = generic;
            // Rebuilds the locator's skill list from every GenericSkill on the prefab, so the new
            // passive slot is included alongside the existing ones.
            typeof(SkillLocator).GetField("allSkills", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(prefab.GetComponent<SkillLocator>(), prefab.GetComponents<GenericSkill>());
            prefab.SetActive(wasActive);

            KillStacks = ScriptableObject.CreateInstance<BuffDef>();
            KillStacks.name = "KaisaHungerKills";
            KillStacks.canStack = true;
            KillStacks.isDebuff = false;
            KillStacks.buffColor = Color.white;
            KillStacks.iconSprite = KaisaPlugin.Icon("Hunger");
            ContentAddition.AddBuffDef(KillStacks);
        }

        static SkillDef Passive(string token, string icon)
        {
            // A placeholder skill: it consumes no stock and its activation state is Idle on the
            // "Weapon" machine.
            var skill = ScriptableObject.CreateInstance<KaisaPassiveDef>();
            skill.name = token; skill.skillName = token; skill.skillNameToken = token;
            skill.skillDescriptionToken = token + "_DESC"; skill.icon = KaisaPlugin.Icon(icon);
            skill.activationState = new SerializableEntityStateType(typeof(Idle));
            skill.activationStateMachineName = "Weapon"; skill.baseMaxStock = 1;
            skill.requiredStock = 1; skill.stockToConsume = 0; skill.rechargeStock = 0;
            skill.fullRestockOnAssign = true; skill.cancelSprintingOnActivation = false;
            ContentAddition.AddSkillDef(skill); return skill;
        }

        void Awake() { body = GetComponent<CharacterBody>(); }
        void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !Run.instance || Run.instance.isGameOverServer) return;
            // On a selection change, the clock is reset and stats are recalculated, so ApplyStats
            // adds or removes the regen and attack speed changes straight away.
            var selected = Selected; if (selected != wasSelected) { drainClock = 0f; wasSelected = selected; body.RecalculateStats(); }
            if (selected)
            {
                // Evolution buffs, Charge stacks, stored progress and the controller's evolving
                // timer are cleared every tick, so evolution cannot build up while Hunger is
                // active.
                if (body.HasBuff(KaisaPlugin.Evolved)) { body.ClearTimedBuffs(KaisaPlugin.Evolved.buffIndex); body.SetBuffCount(KaisaPlugin.Evolved.buffIndex, 0); }
                if (body.HasBuff(KaisaPlugin.Charge)) body.SetBuffCount(KaisaPlugin.Charge.buffIndex, 0);
                if (body.master) { var store = body.master.GetComponent<EvolutionStorage>(); if (store) store.Progress = 0; }
                var controller = GetComponent<KaisaController>(); if (controller) controller.EvolvingUntil = 0f;
            }
            // Stays 0 when Hunger is not selected, so the next line strips any leftover kill
            // stacks.
            var kills = 0;
            if (selected && body.master) { var store = body.master.GetComponent<KaisaHungerStorage>(); if (store) kills = store.CountFor(Run.instance); }
            if (body.GetBuffCount(KillStacks) != kills) body.SetBuffCount(KillStacks.buffIndex, kills);
            // Dead, unselected or paused (timeScale 0) bodies reset the clock, so no drain backlog
            // builds up to be applied later.
            if (!selected || !body.healthComponent || !body.healthComponent.alive || Time.timeScale <= 0f) { drainClock = 0f; return; }
            drainClock += Time.fixedDeltaTime;
            // One drain per whole elapsed second; with a fixedDeltaTime of 0.02 that is one drain
            // every 50 ticks.
            while (drainClock >= 1f)
            {
                drainClock--; var health = body.healthComponent;
                // Writes the synced health value directly rather than dealing damage.
                health.Networkhealth = KaisaHungerRules.AfterDrain(health.health, health.fullHealth, kills);
            }
        }

        public void OnKill(DamageReport report)
        {
            if (!NetworkServer.active || !Run.instance || Run.instance.isGameOverServer || !Selected || !body || !body.master || !body.healthComponent || !body.healthComponent.alive || report == null) return;
            // Credit only kills dealt by this body itself against an enemy team.
            if (report.attackerBody != body || !report.victimBody || !report.victimBody.teamComponent ||
                !TeamMask.GetUnprotectedTeams(body.teamComponent.teamIndex).HasTeam(report.victimBody.teamComponent.teamIndex)) return;
            // The storage lives on the master and is created lazily, so the count survives
            // respawns of the body within a run.
            var store = body.master.GetComponent<KaisaHungerStorage>(); if (!store) store = body.master.gameObject.AddComponent<KaisaHungerStorage>();
            var kills = store.AddKill(Run.instance); body.SetBuffCount(KillStacks.buffIndex, kills); body.RecalculateStats();
            // Heals a fixed share of full health: 200 full health gives 10 HP per kill.
            body.healthComponent.Heal(body.healthComponent.fullHealth * KaisaHungerRules.HealFraction, default(ProcChainMask), true);
            var position = report.victimBody.corePosition;
            // The server spawns the visual locally and also broadcasts it; clients that are also
            // the server ignore the broadcast, so the host sees it once.
            KaisaAbsorption.Spawn(position, body);
            KaisaNetwork.Send(new KaisaVisualMessage { kind = KaisaVisualMessage.Absorption, body = KaisaNetwork.Id(body.gameObject), position = position });
        }

        public static void ApplyStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs stats)
        {
            var passive = body.GetComponent<KaisaHunger>(); if (!passive || !passive.Selected) return;
            // Subtracting the body's own base and per-level regen cancels natural regeneration.
            stats.baseRegenAdd -= body.baseRegen;
            stats.levelRegenAdd -= body.levelRegen;
            // Each kill stack adds 1%; 30 stacks give +0.30 attack speed.
            stats.attackSpeedMultAdd += body.GetBuffCount(KillStacks) * KaisaHungerRules.AttackSpeedPerKill;
        }
    }

    public class KaisaHungerStorage : MonoBehaviour
    {
        Run ownerRun; int kills;
        /// <summary>
        /// A different Run reference resets the count, so kills never carry between runs.
        /// </summary>
        public int CountFor(Run run) { if (ownerRun != run) { ownerRun = run; kills = 0; } return kills; }
        /// <summary>
        /// Saturates at int.MaxValue instead of wrapping.
        /// </summary>
        public int AddKill(Run run) { CountFor(run); if (kills < int.MaxValue) kills++; return kills; }
    }
    public static class KaisaHungerRules
    {
        public const float DrainFraction = .005f, ExtraDrainPerHundred = .005f, HealFraction = .05f, AttackSpeedPerKill = .01f;
        /// <summary>
        /// Integer division makes the extra drain step every 100 kills: 250 kills gives 0.005 + 2 ×
        /// 0.005 = 0.015, i.e. 3 HP per second at 200 full health.
        /// </summary>
        public static float DrainForKills(int kills) { return DrainFraction + Math.Max(0, kills) / 100 * ExtraDrainPerHundred; }
        // Always leaves at least 1 HP; zero is handled as already dead.
        public static float AfterDrain(float health, float fullHealth, int kills = 0) { return health <= 1f || fullHealth <= 0f ? health : Math.Max(1f, health - fullHealth * DrainForKills(kills)); }
    }
}
