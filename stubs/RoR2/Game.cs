// A plain stand-in for Risk of Rain 2's content, catalogs, players and runs, written so the mod runs here; not the real thing.
// It does the game's part: Boot makes the game's own content, FinishLoading fills the catalogs, StartHost and Join
// bring in the players, Run.Begin spawns their bodies from their survivor's prefab with their loadout.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public bool canStack, isHidden, isDebuff;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public struct ProjectileGhostReplacement { public GameObject projectilePrefab, projectileGhostReplacementPrefab; }
        [Serializable] public struct MinionSkinReplacement { public GameObject minionBodyPrefab; public SkinDef minionSkin; }
        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        /// <summary>The skin names objects of its rootObject; a copy of that model finds its own by the same path.</summary>
        public void Apply(GameObject model)
        {
            Transform Find(Component c)
            {
                var path = new List<string>();
                for (var t = c.transform; t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
                return path.Count == 0 ? model.transform : model.transform.Find(string.Join("/", path));
            }
            // Only object activations and renderer infos are applied here, and baseSkins are never
            // merged in; the game's SkinDef also swaps the meshes named in its meshReplacements
            // and builds on its base skins.
            foreach (var a in gameObjectActivations) Find(a.gameObject.transform)?.gameObject.SetActive(a.shouldActivate);
            var characterModel = model.GetComponent<CharacterModel>();
            if (characterModel && rendererInfos.Length > 0)
                characterModel.baseRendererInfos = rendererInfos.Select(r => { r.renderer = Find(r.renderer)?.GetComponent<Renderer>(); return r; }).ToArray();
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public static class ContentManager
    {
        public static readonly List<GameObject> bodyPrefabs = new();
        public static readonly List<SurvivorDef> survivorDefs = new();
        public static readonly List<BuffDef> buffDefs = new();
        public static readonly List<SkillDef> skillDefs = new();
        public static readonly List<SkillFamily> skillFamilies = new();
        public static readonly List<Type> entityStateTypes = new();
    }

    public static class BuffCatalog
    {
        static BuffDef[] defs = new BuffDef[0];
        public static int buffCount => defs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        internal static void Init() { defs = ContentManager.buffDefs.ToArray(); for (var i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i; }
    }

    public static class BodyCatalog
    {
        static GameObject[] prefabs = new GameObject[0];
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(prefabs, p => p.name == bodyName);
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < prefabs.Length ? prefabs[(int)index] : null;
        internal static void Init()
        {
            prefabs = ContentManager.bodyPrefabs.ToArray();
            for (var i = 0; i < prefabs.Length; i++) prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef FindSurvivorDef(string name) => ContentManager.survivorDefs.FirstOrDefault(s => s.cachedName == name);
    }

    public static class RoR2Content
    {
        public static class Buffs { public static BuffDef Cloak; }
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        public static bool loadFinished;

        /// <summary>The game's own content: the Commando and Lemurian bodies, their skills, its buffs.</summary>
        public static void Boot()
        {
            if (RoR2Content.Buffs.Cloak) return;
            RoR2Content.Buffs.Cloak = ScriptableObject.CreateInstance<BuffDef>();
            RoR2Content.Buffs.Cloak.name = "bdCloak";
            ContentManager.buffDefs.Add(RoR2Content.Buffs.Cloak);
            foreach (var (name, key) in new[] { ("CommandoBody", "RoR2/Base/Commando/CommandoBody.prefab"), ("LemurianBody", "RoR2/Base/Lemurian/LemurianBody.prefab") })
            {
                var prefab = BodyPrefab(name);
                ContentManager.bodyPrefabs.Add(prefab);
                Addressables.catalog[key] = () => prefab;
            }
        }

        /// <summary>The catalogs give content its indices, then onLoad fires.</summary>
        public static void FinishLoading()
        {
            BuffCatalog.Init(); BodyCatalog.Init();
            for (var i = 0; i < ContentManager.skillDefs.Count; i++) ContentManager.skillDefs[i].skillIndex = i;
            for (var i = 0; i < ContentManager.skillFamilies.Count; i++) ContentManager.skillFamilies[i].catalogIndex = i;
            loadFinished = true;
            onLoad?.Invoke();
        }

        static GameObject BodyPrefab(string name)
        {
            var body = new GameObject(name);
            body.transform.SetParent(Holder, false);
            body.AddComponent<NetworkIdentity>();
            var stats = body.AddComponent<CharacterBody>();
            stats.baseNameToken = name.ToUpperInvariant() + "_NAME";
            stats.baseMaxHealth = 110; stats.levelMaxHealth = 33; stats.baseRegen = 2.5f; stats.levelRegen = .5f; stats.baseDamage = 12; stats.levelDamage = 2.4f;
            body.AddComponent<TeamComponent>();
            body.AddComponent<HealthComponent>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<CharacterDirection>();
            foreach (var (machine, state) in new[] { ("Body", typeof(GenericCharacterMain)), ("Weapon", typeof(Idle)) })
            {
                var esm = body.AddComponent<EntityStateMachine>();
                esm.customName = machine;
                esm.initialStateType = esm.mainStateType = new SerializableEntityStateType(state);
            }
            var skills = body.AddComponent<SkillLocator>();
            var slots = new[] { "Primary", "Secondary", "Utility", "Special" }.Select(slot =>
            {
                var def = ScriptableObject.CreateInstance<SkillDef>();
                def.name = def.skillName = name + slot;
                def.activationState = new SerializableEntityStateType(typeof(Idle));
                def.activationStateMachineName = "Weapon";
                var family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = name + slot + "Family";
                family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.name, false) } };
                ContentManager.skillDefs.Add(def); ContentManager.skillFamilies.Add(family);
                var generic = body.AddComponent<GenericSkill>();
                generic.skillName = slot;
                generic._skillFamily = family;
                return generic;
            }).ToArray();
            (skills.primary, skills.secondary, skills.utility, skills.special) = (slots[0], slots[1], slots[2], slots[3]);
            skills.allSkills = slots;
            var model = new GameObject("mdl" + name);
            model.transform.SetParent(body.transform, false);
            model.AddComponent<CharacterModel>();
            var group = model.AddComponent<HurtBoxGroup>();
            var hurt = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            hurt.transform.SetParent(model.transform, false);
            hurt.transform.localPosition = Vector3.up;
            hurt.AddComponent<SphereCollider>().isTrigger = true;
            var box = hurt.AddComponent<HurtBox>();
            box.healthComponent = body.GetComponent<HealthComponent>(); box.hurtBoxGroup = group;
            group.hurtBoxes = new[] { box }; group.mainHurtBox = box;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            return body;
        }

        static Transform holder;
        /// <summary>Where prefabs live: an inactive holder kept across runs.</summary>
        public static Transform Holder => holder ? holder : holder = AssetBundle.Hidden("Prefabs", true);
    }

    public static class Language
    {
        static readonly Dictionary<string, Dictionary<string, string>> strings = new();
        public static void Add(string language, string token, string text) =>
            (strings.TryGetValue(language, out var table) ? table : strings[language] = new())[token] = text;
        /// <summary>The language's text, else the default text, else the token itself.</summary>
        public static string GetString(string token, string language) =>
            strings.TryGetValue(language, out var table) && table.TryGetValue(token, out var text) ? text
            : strings.TryGetValue("default", out table) && table.TryGetValue(token, out text) ? text : token;
    }

    public class Loadout
    {
        /// <summary>
        /// Variants are keyed by slot alone and there is a single skinIndex, so every body reads
        /// the same choices; the game's Loadout keeps skill variants and skin per body index.
        /// </summary>
        readonly Dictionary<int, uint> variants = new();
        public uint skinIndex;
        public uint GetSkillVariant(int slot) => variants.TryGetValue(slot, out var v) ? v : 0;
        public void SetSkillVariant(int slot, uint variant) => variants[slot] = variant;
    }

    public class LocalUser
    {
        public NetworkPeer peer;
        public NetworkUser currentNetworkUser;
        public CharacterBody cachedBody => currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> users = new();
        /// <summary>The local users of the side this process plays now.</summary>
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users.Where(u => u.peer == NetworkPeer.Current).ToList();
    }

    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instances = new();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;
        public NetworkConnection connectionToClient;
        public CharacterMaster master;
        public LocalUser localUser;
        public Loadout loadout = new();
        public SurvivorDef survivor;
        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        internal static NetworkUser Create(NetworkPeer peer)
        {
            var go = new GameObject("NetworkUser");
            Object.DontDestroyOnLoad(go);
            var user = go.AddComponent<NetworkUser>();
            user.connectionToClient = peer.connection;
            user.localUser = new LocalUser { peer = peer, currentNetworkUser = user };
            LocalUserManager.users.Add(user.localUser);
            return user;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public Loadout loadout = new();
        public TeamIndex teamIndex = TeamIndex.Player;
        CharacterBody body;
        public CharacterBody GetBody() => body;

        /// <summary>Spawns the body from its prefab, gives it its loadout's skills and skin, and full health.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation, NetworkPeer owner = null)
        {
            var go = Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            NetworkServer.Spawn(go, owner);
            for (var i = 0; i < body.skillLocator.skillSlotCount; i++)
            {
                var slot = body.skillLocator.GetSkill(i);
                var variant = loadout.GetSkillVariant(i);
                if (slot.skillFamily && variant < slot.skillFamily.variants.Length) slot.SetBaseSkill(slot.skillFamily.variants[variant].skillDef);
            }
            body.skinIndex = loadout.skinIndex;
            var skins = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            if (skins) skins.ApplySkin((int)loadout.skinIndex);
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;
        public CharacterBody targetBody;
        public Camera sceneCam;
        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
        /// <summary>Behind the body, looking along its aim.</summary>
        void LateUpdate()
        {
            if (!targetBody || !sceneCam) return;
            var aim = targetBody.inputBank.aimDirection;
            sceneCam.transform.position = targetBody.inputBank.aimOrigin - aim * 5f;
            sceneCam.transform.rotation = Quaternion.LookRotation(aim);
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public bool isGameOverServer;

        /// <summary>Clears the scene and spawns each player's body at the origin, the remote player's beside it.</summary>
        public static Run Begin()
        {
            Engine.Reset();
            DamageNumberManager.Shown.Clear();
            if (!NetworkServer.active) NetworkManagerSystem.StartHost();
            instance = new GameObject("Run").AddComponent<Run>();
            foreach (var user in NetworkUser.readOnlyInstancesList.ToList()) instance.SpawnPlayer(user);
            return instance;
        }

        internal CharacterBody SpawnPlayer(NetworkUser user)
        {
            var survivor = user.survivor ?? ContentManager.survivorDefs.LastOrDefault();
            var owner = user.localUser.peer;
            user.master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            user.master.bodyPrefab = survivor.bodyPrefab;
            user.master.loadout = user.loadout;
            var body = user.master.SpawnBody(owner == NetworkPeer.Host ? Vector3.zero : new Vector3(2, 0, 0), Quaternion.identity, owner);
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.targetBody = body;
            rig.sceneCam = new GameObject("SceneCamera").AddComponent<Camera>();
            rig.sceneCam.transform.SetParent(rig.transform, false);
            HUD.Create(body.gameObject);
            return body;
        }

        public CharacterBody SpawnMonster(Vector3 position, float health, bool elite = false, bool boss = false)
        {
            var go = Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Lemurian/LemurianBody.prefab").WaitForCompletion(), position, Quaternion.identity);
            var body = go.GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = TeamIndex.Monster;
            body.baseMaxHealth = health; body.levelMaxHealth = body.baseRegen = body.levelRegen = 0f;
            body.isElite = elite; body.isBoss = boss;
            NetworkServer.Spawn(go);
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }

        public GameObject AddWall(Vector3 center, Vector3 size)
        {
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Wall"; wall.layer = LayerIndex.world.intVal;
            wall.transform.position = center; wall.transform.localScale = size;
            return wall;
        }
    }

    public static class SurvivorMannequinSlotController
    {
        static GameObject shown;
        /// <summary>Character select: the survivor's display prefab, in the loadout's skin.</summary>
        public static GameObject Show(SurvivorDef survivor, Loadout loadout)
        {
            if (shown) Object.DestroyImmediate(shown);
            shown = Object.Instantiate(survivor.displayPrefab);
            shown.GetComponent<ModelSkinController>()?.ApplySkin((int)loadout.skinIndex);
            return shown;
        }
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static event Action onStartServerGlobal, onStopClientGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;

        static NetworkClient Connect(NetworkPeer peer)
        {
            peer.connection = new NetworkConnection { peer = peer };
            peer.client = new NetworkClient { connection = peer.connection };
            NetworkServer.connections.Add(peer.connection);
            return peer.client;
        }

        /// <summary>A server with a local client, and the host's player.</summary>
        public static void StartHost()
        {
            var go = new GameObject("NetworkManager");
            Object.DontDestroyOnLoad(go);
            singleton = go.AddComponent<NetworkManagerSystem>();
            NetworkServer.Listen();
            onStartServerGlobal?.Invoke();
            singleton.client = Connect(NetworkPeer.Host);
            onStartClientGlobal?.Invoke(singleton.client);
            NetworkUser.Create(NetworkPeer.Host);
        }

        /// <summary>A remote client joins, played by this process; in a run its player spawns at once.</summary>
        public static NetworkUser Join()
        {
            NetworkPeer.Remote = new NetworkPeer();
            var client = Connect(NetworkPeer.Remote);
            NetworkPeer.As(NetworkPeer.Remote, () => onStartClientGlobal?.Invoke(client));
            var user = NetworkUser.Create(NetworkPeer.Remote);
            if (Run.instance) Run.instance.SpawnPlayer(user);
            return user;
        }

        /// <summary>A remote client leaves: its client stops and its player goes.</summary>
        public static void StopClient(NetworkPeer peer)
        {
            NetworkServer.connections.Remove(peer.connection);
            NetworkPeer.As(peer, () => onStopClientGlobal?.Invoke());
            foreach (var user in NetworkUser.readOnlyInstancesList.Where(u => u.localUser.peer == peer).ToList())
            {
                LocalUserManager.users.Remove(user.localUser);
                if (user.master) Object.DestroyImmediate(user.master.GetBody().gameObject);
                Object.DestroyImmediate(user.gameObject);
            }
            if (NetworkPeer.Remote == peer) NetworkPeer.Remote = null;
        }
    }
}
