/*
 * Registers a playable survivor with Risk of Rain 2 through BepInEx and R2API. On Awake it binds
 * config entries, loads the asset bundle beside the plugin DLL and clones the Commando body. It
 * then changes that body's stats, buffs, skills, model and lobby display, and hooks stat
 * recalculation and kill events. The skill entity states do little work themselves: they call into
 * KaisaController, and their serialized fields tell non-authority copies which target was picked
 * or whether the dash started. Bundle must be loaded before Icon is asked for a name that has no
 * PNG file, so Initialize loads it before creating buffs or skills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace KaisaRoR2
{
    /// <summary>
    /// These are hard dependencies, so BepInEx will not load this plugin unless each listed R2API
    /// module is present.
    /// </summary>
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("lanlebex.kaisa.prototype", "KaiSa", "0.2.17")]
    public class KaisaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake. Icon reads Instance.Info.Location, so Icon cannot run before
        /// Awake.
        /// </summary>
        public static KaisaPlugin Instance;
        /// <summary>
        /// These stay null until Initialize creates them, and the stat hook and skill code read
        /// them.
        /// </summary>
        public static BuffDef Plasma, Charge, Speed, Haste, Evolved;
        public static ConfigEntry<float> PrimaryDamage, MissileDamage, PlasmaDamage, MissingHealth, Shield, EvoDuration, QRadius, RDistance;
        public static ConfigEntry<KeyboardShortcut> EvolutionKey;
        public static GameObject Model;
        public static AssetBundle Bundle;
        public static Material EffectMaterial;
        /// <summary>
        /// A miss is cached too: when the bundle has no sprite, null is stored, and later calls
        /// return that null without searching again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        public static Color Violet = new Color(0.64f, 0.18f, 1f);
        /// <summary>
        /// Looks up the cache first, then a PNG named after the sprite in an Icons folder beside
        /// the DLL, then a sprite of the same name in Bundle. A PNG always takes precedence over a
        /// bundle sprite with the same name.
        /// </summary>
        public static Sprite Icon(string name)
        {
            if (icons.TryGetValue(name, out Sprite result)) return result;
            string directory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Instance.Info.Location), "Icons");
            string file = System.IO.Path.Combine(directory, name + ".png");
            if (System.IO.File.Exists(file))
            {
                // The 2x2 size is only a starting value, because LoadImage resizes the texture to
                // the decoded image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(file)))
                {
                    result = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                    icons[name] = result;
                    return result;
                }
                // A file that fails to decode has its texture destroyed and then falls through to
                // the bundle lookup.
                Object.Destroy(texture);
            }
            result = Bundle.LoadAsset<Sprite>(name);
            icons[name] = result;
            return result;
        }
        public void Log(string message)
        {
            Logger.LogInfo(message);
        }
        /// <summary>
        /// Config is bound before Initialize because skills and hooks read these entries. One try
        /// block guards all the install steps, so an exception stops every later step. For example,
        /// a missing bundle means the network, damage-colour and skin-scroll installs never run,
        /// and KAISA_READY is never logged.
        /// </summary>
        void Awake()
        {
            Instance = this;
            KaisaVoice.Configure(Config);
            PrimaryDamage = Config.Bind("Damage", "Primary", 1.10f, "Damage coefficient per primary shot.");
            MissileDamage = Config.Bind("Damage", "QMissile", 0.65f, "Damage coefficient per Q missile.");
            PlasmaDamage = Config.Bind("Damage", "Plasma", 2f, "Damage coefficient of five-stack detonation.");
            MissingHealth = Config.Bind("Damage", "MissingHealthFraction", 0.04f, "Additional missing-health damage, capped at 10x character damage.");
            Shield = Config.Bind("Defense", "RBarrierFraction", 0.35f, "R grants temporary RoR2 barrier as a fraction of full health. Uses game barrier decay.");
            EvoDuration = Config.Bind("Evolution", "Duration", 30f, "Seconds of evolved form.");
            RDistance = Config.Bind("Skills", "RDashDistance", 28f, "Dash distance in metres. Movement input takes priority; otherwise uses aim direction. No target required.");
            QRadius = Config.Bind("Skills", "QRadius", 35f, "Q distributes missiles among visible enemies within this radius in metres.");
            EvolutionKey = Config.Bind("Controls", "Evolve", new KeyboardShortcut(KeyCode.V), "Activate stored evolution charge.");
            try
            {
                Initialize();
                KaisaNetwork.Install();
                KaisaDamageColors.Install();
                KaisaSkinScroll.Install();
                Logger.LogInfo("KAISA_READY 0.2.17");
            }
            catch (Exception exception)
            {
                Logger.LogError("KAISA_INIT_FAILED " + exception);
            }
        }
        void Initialize()
        {
            // The bundle file must be named kaisaassets and sit beside the DLL. A missing file
            // throws, and Awake's catch logs the exception.
            string bundlePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "kaisaassets");
            if (!System.IO.File.Exists(bundlePath)) throw new System.IO.FileNotFoundException("Required KaiSa AssetBundle is missing", bundlePath);
            Bundle = AssetBundle.LoadFromFile(bundlePath);
            KaisaAudio.Load(Bundle);
            Model = Bundle.LoadAsset<GameObject>("KaisaModel");
            if (!Model) throw new Exception("KaisaModel is missing from bundle");
            EffectMaterial = Bundle.LoadAsset<Material>("VoidFX");
            if (!EffectMaterial) throw new Exception("VoidFX material is missing from bundle");
            // This is a diagnostic line. It counts renderers and the shared materials that have a
            // main texture.
            Logger.LogInfo("KAISA_MODEL_CHECK renderers=" + Model.GetComponentsInChildren<Renderer>().Length + " texturedMaterials=" + Model.GetComponentsInChildren<Renderer>().SelectMany(r => r.sharedMaterials).Count(m => m && m.mainTexture));
            // WaitForCompletion blocks until the Commando prefab is loaded. The clone is
            // registered for networking (third argument true) because it serves as a networked
            // body.
            GameObject commando = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            GameObject body = PrefabAPI.InstantiateClone(commando, "KaisaBody", true);
            CharacterBody stats = body.GetComponent<CharacterBody>();
            stats.baseNameToken = "KAISA_NAME";
            stats.subtitleNameToken = "KAISA_SUBTITLE";
            stats.baseMaxHealth = 110f;
            stats.levelMaxHealth = 33f;
            stats.baseDamage = 12f;
            stats.levelDamage = 2.4f;
            stats.baseArmor = 0f;
            stats.baseMoveSpeed = 7f;
            stats.bodyColor = Violet;
            // The second Icon call is served from the cache. With no Portrait sprite, the code
            // falls back to a Texture2D asset named Portrait.
            stats.portraitIcon = Icon("Portrait") ? Icon("Portrait").texture : Bundle.LoadAsset<Texture2D>("Portrait");
            // Only Plasma can stack, and it is hidden from the buff bar. All the other buffs are
            // single on/off flags.
            Plasma = MakeBuff("KaisaPlasma", true);
            Charge = MakeBuff("KaisaCharge", false);
            Plasma.isHidden = true;
            Speed = MakeBuff("KaisaSpeed", false);
            Haste = MakeBuff("KaisaHaste", false);
            Evolved = MakeBuff("KaisaEvolved", false);
            // Speed and Haste share the supercharge icon and are tinted white, overriding the
            // violet and Passive icon that MakeBuff set.
            Speed.iconSprite = Haste.iconSprite = Icon("E_Supercharge"); Speed.buffColor = Haste.buffColor = Color.white;
            body.AddComponent<KaisaController>();
            body.AddComponent<KaisaTargetVisual>();
            body.AddComponent<KaisaVoiceController>();
            body.AddComponent<KaisaEvolutionScreen>();
            body.AddComponent<KaisaHungerGlow>();
            body.AddComponent<KaisaAfterimages>();
            InstallModel(body);
            SkillLocator skills = body.GetComponent<SkillLocator>();
            // The primary is the only hold skill, so holding the key keeps firing. Its cooldown is
            // 0.
            SetSkill(skills.primary, typeof(KaisaPrimary), "KAISA_PRIMARY", 0, true, "Primary");
            SetSkill(skills.secondary, typeof(KaisaQ), "KAISA_Q", 7, false, "Q");
            // This must follow the secondary SetSkill call, because AddSkillVariant appends to
            // whatever family the slot currently holds.
            AddSkillVariant(skills.secondary, typeof(KaisaPlasmaQ), "KAISA_PLASMA_Q", 8, "W");
            SetSkill(skills.utility, typeof(KaisaE), "KAISA_E", 12, false, "E");
            SetSkill(skills.special, typeof(KaisaR), "KAISA_R", 20, false, "R");
            // The passive entry is disabled, but its tokens and icon are still filled in.
            skills.passiveSkill.enabled = false;
            skills.passiveSkill.skillNameToken = "KAISA_PASSIVE";
            skills.passiveSkill.skillDescriptionToken = "KAISA_PASSIVE_DESC";
            skills.passiveSkill.icon = Icon("Passive");
            KaisaHunger.Install(body);
            ContentAddition.AddBody(body);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Kaisa";
            survivor.bodyPrefab = body;
            // The display is cloned from an empty object with networking off, and the temporary
            // template is destroyed once the clone exists.
            GameObject template = new GameObject("KaisaDisplayTemplate");
            GameObject display = PrefabAPI.InstantiateClone(template, "KaisaDisplay", false);
            Object.Destroy(template);
            CharacterModel displayModel = display.AddComponent<CharacterModel>();
            GameObject displayVisual = new GameObject("KaisaVisual");
            displayVisual.transform.SetParent(display.transform, false);
            // This lifts the lobby visual 0.9 units above the display root.
            displayVisual.transform.localPosition = Vector3.up * 0.9f;
            KaisaSkins.Install(display, displayModel, displayVisual.transform, true);
            display.SetActive(true);
            survivor.displayPrefab = display;
            survivor.primaryColor = Violet;
            survivor.descriptionToken = "KAISA_DESCRIPTION";
            survivor.outroFlavorToken = "KAISA_OUTRO";
            survivor.mainEndingEscapeFailureFlavorToken = "KAISA_OUTRO";
            // A high sort position places this survivor after entries with lower values in the
            // selection list.
            survivor.desiredSortPosition = 99.0f;
            ContentAddition.AddSurvivorDef(survivor);
            AddLanguage();
            // Speed adds 1 to the move-speed multiplier, doubling speed when no other bonus
            // applies. Haste adds 0.4 to attack speed while evolved and 0.25 otherwise, so base
            // 1.0 becomes 1.4 or 1.25. A body with no KaisaController gets the 0.25 value.
            RecalculateStatsAPI.GetStatCoefficients += (CharacterBody character, RecalculateStatsAPI.StatHookEventArgs args) => {
                if (character.HasBuff(Speed)) args.moveSpeedMultAdd += 1f;
                KaisaController marker = character.GetComponent<KaisaController>();
                if (character.HasBuff(Haste)) args.attackSpeedMultAdd += marker && marker.IsEvolved ? 0.4f : 0.25f;
                KaisaHunger.ApplyStats(character, args);
            };
            GlobalEventManager.onCharacterDeathGlobal += OnKill;
            // Runs once the catalogs have loaded and logs the body index the catalog gave
            // KaisaBody.
            RoR2Application.onLoad += () => { var index = BodyCatalog.FindBodyIndex("KaisaBody"); Logger.LogInfo("KAISA_CATALOG_CHECK bodyIndex=" + index + " assetBundle=" + (Bundle != null)); };
        }
        /// <summary>
        /// Creates a buff, tints it violet, gives it the Passive icon and registers it with the
        /// content system. Callers override the colour and icon afterwards where needed.
        /// </summary>
        static BuffDef MakeBuff(string name, bool stack)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.canStack = stack;
            buff.buffColor = Violet;
            buff.iconSprite = Icon("Passive");
            ContentAddition.AddBuffDef(buff);
            return buff;
        }
        /// <summary>
        /// Every skill runs on the Weapon state machine and holds one stock that recharges one at a
        /// time. The cooldown begins on activation, not when the state ends.
        /// </summary>
        static SkillDef CreateSkill(Type state, string token, float cooldown, bool hold, string icon)
        {
            ContentAddition.AddEntityState(state, out _);
            // Only KaisaQ gets KaisaRainSkillDef, which ties readiness to having targets. The
            // plasma Q variant uses a plain SkillDef.
            SkillDef skill = state == typeof(KaisaQ) ? ScriptableObject.CreateInstance<KaisaRainSkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
            skill.name = token; skill.skillName = token; skill.skillNameToken = token; skill.skillDescriptionToken = token + "_DESC"; skill.icon = Icon(icon);
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = "Weapon"; skill.baseMaxStock = 1; skill.rechargeStock = 1; skill.requiredStock = 1; skill.stockToConsume = 1;
            skill.baseRechargeInterval = cooldown; skill.beginSkillCooldownOnSkillEnd = false; skill.fullRestockOnAssign = true;
            skill.mustKeyPress = !hold;
            // E is the only skill that keeps sprinting active. No skill forces sprint or is
            // cancelled by sprinting.
            skill.cancelSprintingOnActivation = state != typeof(KaisaE); skill.canceledFromSprinting = false; skill.forceSprintDuringState = false;
            // This priority decides what a new activation can cut into. Primary, at Any, can only
            // replace states whose minimum priority is Any.
            skill.interruptPriority = state == typeof(KaisaPrimary) ? InterruptPriority.Any : InterruptPriority.Skill;
            ContentAddition.AddSkillDef(skill);
            return skill;
        }
        /// <summary>
        /// Builds a one-variant family for the skill and writes it into the slot's _skillFamily
        /// field by reflection. This replaces the family inherited from the cloned Commando body.
        /// </summary>
        static void SetSkill(GenericSkill slot, Type state, string token, float cooldown, bool hold, string icon)
        {
            SkillDef skill = CreateSkill(state, token, cooldown, hold, icon);
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = token + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(token, false, null) } };
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(slot, family);
            ContentAddition.AddSkillFamily(family);
        }
        /// <summary>
        /// Appends a tap-only variant to the slot's current family. If SetSkill has not run on the
        /// slot first, the variant would join the inherited Commando family instead.
        /// </summary>
        static void AddSkillVariant(GenericSkill slot, Type state, string token, float cooldown, string icon)
        {
            SkillDef skill = CreateSkill(state, token, cooldown, false, icon);
            System.Collections.Generic.List<SkillFamily.Variant> variants = slot.skillFamily.variants.ToList();
            variants.Add(new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(token, false, null) });
            slot.skillFamily.variants = variants.ToArray();
        }
        /// <summary>
        /// Gives the body an empty item display rule set, so no item models attach, and disables
        /// every renderer from the cloned model. A new child then carries the skin visuals.
        /// </summary>
        static void InstallModel(GameObject body)
        {
            ModelLocator locator = body.GetComponent<ModelLocator>();
            CharacterModel bodyModel = locator.modelTransform.GetComponent<CharacterModel>();
            ItemDisplayRuleSet noItemDisplays = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            noItemDisplays.name = "KaisaNoItemDisplays";
            noItemDisplays.keyAssetRuleGroups = new ItemDisplayRuleSet.KeyAssetRuleGroup[0];
            noItemDisplays.GenerateRuntimeValues();
            bodyModel.itemDisplayRuleSet = noItemDisplays;
            foreach (Renderer renderer in locator.modelTransform.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
            GameObject visual = new GameObject("KaisaVisual");
            visual.transform.SetParent(locator.modelTransform, false);
            visual.transform.position = body.transform.position;
            visual.transform.localRotation = Quaternion.identity;
            Vector3 parentScale = locator.modelTransform.lossyScale, bodyScale = body.transform.lossyScale;
            // Scaling by body over parent keeps the visual at the body's world scale. For example,
            // a parent lossy scale of 2 and a body scale of 1 give a local scale of 0.5, which is
            // 1 in world space.
            visual.transform.localScale = new Vector3(bodyScale.x / parentScale.x, bodyScale.y / parentScale.y, bodyScale.z / parentScale.z);
            KaisaSkins.Install(locator.modelTransform.gameObject, bodyModel, visual.transform, false);
        }
        /// <summary>
        /// Unhooks the death event and shuts down the two installers that have Shutdown methods.
        /// </summary>
        void OnDestroy()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnKill;
            KaisaDamageColors.Shutdown();
            KaisaSkinScroll.Shutdown();
        }
        /// <summary>
        /// Runs only on the server. It needs a killer that has a KaisaController and a master, and
        /// a victim on a different team. When the hunger component is selected it takes the kill;
        /// otherwise evolution progress goes to an EvolutionStorage on the master, which is created
        /// on first use. The boss test comes first, so an elite boss gives 20, a plain elite 8 and
        /// anything else 4.
        /// </summary>
        static void OnKill(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.attackerBody || !report.victimBody) return;
            CharacterBody attacker = report.attackerBody;
            if (!attacker.GetComponent<KaisaController>() || !attacker.master || !report.victimBody.teamComponent || report.victimBody.teamComponent.teamIndex == attacker.teamComponent.teamIndex) return;
            KaisaHunger hunger = attacker.GetComponent<KaisaHunger>();
            if (hunger && hunger.Selected) hunger.OnKill(report);
            else { var storage = attacker.master.GetComponent<EvolutionStorage>(); if (!storage) storage = attacker.master.gameObject.AddComponent<EvolutionStorage>(); storage.AddProgress(report.victimBody.isBoss ? 20 : report.victimBody.isElite ? 8 : 4); }
        }
        static void AddLanguage()
        {
            KaisaLocalization.Install();
        }
    }

    /// <summary>
    /// The Q skill is neither ready nor executable without targets. Overriding IsReady as well as
    /// CanExecute makes the HUD show it as unavailable, not only refuse the cast.
    /// </summary>
    public class KaisaRainSkillDef : SkillDef
    {
        static bool HasTargets(GenericSkill skillSlot)
        {
            KaisaController controller = skillSlot ? skillSlot.GetComponent<KaisaController>() : null;
            return controller && controller.HasQTargets();
        }
        public override bool CanExecute(GenericSkill skillSlot) { return base.CanExecute(skillSlot) && HasTargets(skillSlot); }
        public override bool IsReady(GenericSkill skillSlot) { return base.IsReady(skillSlot) && HasTargets(skillSlot); }
    }

    /// <summary>
    /// Each shot's state lasts 0.64 seconds divided by attack speed. Attack speed is floored at
    /// 0.1, so the longest duration is 6.4 seconds; at attack speed 1.6 a shot lasts 0.4 seconds.
    /// </summary>
    public class KaisaPrimary : BaseSkillState
    {
        private float duration;
        private HurtBox target;
        private Vector3 aimDirection;
        private NetworkInstanceId targetBody;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = 0.64f / Mathf.Max(0.1f, attackSpeedStat);
            var c = GetComponent<KaisaController>(); if (!c) return;
            // Only the authority picks the target and aim. On other instances these fields keep
            // whatever OnDeserialize read, and Primary runs on every instance with them.
            if (base.isAuthority) { target = c.PrimaryTarget(); aimDirection = GetAimRay().direction; }
            c.Primary(target, aimDirection);
        }
        /// <summary>
        /// Writes the hurt-box reference plus a network id of the target's health object. The id is
        /// a second way to find the target if the reference cannot be resolved.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(HurtBoxReference.FromHurtBox(target)); writer.Write(aimDirection); writer.Write(target && target.healthComponent ? KaisaNetwork.Id(target.healthComponent.gameObject) : targetBody); }
        /// <summary>
        /// When the hurt-box reference does not resolve, the body is looked up by the sent id and
        /// its main hurt box is used.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); target = reader.ReadHurtBoxReference().ResolveHurtBox(); aimDirection = reader.ReadVector3(); targetBody = reader.ReadNetworkId(); if (!target) { var body = KaisaNetwork.Find(targetBody); CharacterBody cb = body ? body.GetComponent<CharacterBody>() : null; if (cb) target = cb.mainHurtBox; } }
        public override void FixedUpdate() { base.FixedUpdate(); if (base.fixedAge >= duration && base.isAuthority) outer.SetNextStateToMain(); }
        /// <summary>
        /// Another primary press, at Any, cannot cut a shot short. Skill-priority abilities can.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Skill; }
    }

    /// <summary>
    /// Only the server fires the missiles. Other instances play the cast effects, and the authority
    /// returns to the main state after 0.25 seconds.
    /// </summary>
    public class KaisaQ : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var c = GetComponent<KaisaController>(); if (!c) return;
            if (NetworkServer.active) c.Q(); else c.PlayQCast();
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (base.fixedAge > 0.25f && base.isAuthority) outer.SetNextStateToMain(); }
    }

    /// <summary>
    /// Same split as Q, but the state lasts 0.1 seconds, and any activation can interrupt it.
    /// </summary>
    public class KaisaE : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var c = GetComponent<KaisaController>(); if (!c) return;
            if (NetworkServer.active) c.E(); else c.PlayECast();
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (base.fixedAge > 0.1f && base.isAuthority) outer.SetNextStateToMain(); }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Any; }
    }

    /// <summary>
    /// The authority attempts the dash and serializes whether it succeeded. Other instances run the
    /// flight visuals only when told it succeeded.
    /// </summary>
    public class KaisaR : BaseSkillState
    {
        private KaisaController c;
        private bool completed;
        private bool refunded;

        public override void OnEnter()
        {
            base.OnEnter();
            c = GetComponent<KaisaController>();
            if (base.isAuthority)
            {
                completed = c && c.R();
                // A failed dash gives its stock back right away. The refunded flag keeps OnExit
                // from giving it back a second time.
                if (!completed) RefundStock();
            }
            else if (completed && c)
            {
                c.RFlying = true;
                c.PlayRCast();
            }
        }
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(completed);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            completed = reader.ReadBoolean();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!base.isAuthority) return;
            // The authority leaves once the dash failed, the controller is gone or the flight has
            // ended.
            if (!completed || !c || !c.RFlying) outer.SetNextStateToMain();
        }
        void RefundStock()
        {
            if (refunded || !base.isAuthority || !base.skillLocator || !base.skillLocator.special) return;
            refunded = true;
            base.skillLocator.special.AddOneStock();
        }
        /// <summary>
        /// Only PrioritySkill or stronger states can interrupt the dash.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.PrioritySkill; }
        public override void OnExit()
        {
            if (!completed) RefundStock();
            if (base.isAuthority && c) c.CancelR();
            // On a non-authority copy of a dash that succeeded, the barrier is granted only when
            // that copy runs on the server, and flight ends on every such copy.
            if (!base.isAuthority && c && completed) { if (NetworkServer.active) c.GrantRBarrier(); c.RFlying = false; c.EndR(true); }
            base.OnExit();
        }
    }
}
