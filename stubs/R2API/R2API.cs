// A plain stand-in for R2API's modules, written so the mod runs here; not the real thing. Each module is a BepInEx
// plug-in of its own, so the chainloader finds its GUID, and does its job against the RoR2 stand-in.
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.0")] public class ContentManagementPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.0")] public class PrefabPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats", "1.0.0")] public class RecalculateStatsPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.skins", "R2API.Skins", "1.0.0")] public class SkinsPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")] public class LanguagePlugin : BaseUnityPlugin { }

    public static class ContentAddition
    {
        public static bool AddBody(GameObject body) { ContentManager.bodyPrefabs.Add(body); return true; }
        public static bool AddSurvivorDef(SurvivorDef survivor) { ContentManager.survivorDefs.Add(survivor); return true; }
        public static bool AddBuffDef(BuffDef buff) { ContentManager.buffDefs.Add(buff); return true; }
        public static bool AddSkillDef(SkillDef skill) { ContentManager.skillDefs.Add(skill); return true; }
        public static bool AddSkillFamily(SkillFamily family) { ContentManager.skillFamilies.Add(family); return true; }
        public static bool AddEntityState(Type state, out bool wasAdded)
        {
            wasAdded = !ContentManager.entityStateTypes.Contains(state);
            if (wasAdded) ContentManager.entityStateTypes.Add(state);
            return wasAdded;
        }
    }

    public static class PrefabAPI
    {
        static Transform holder;
        /// <summary>A copy kept as a prefab: under an inactive holder, so nothing of it wakes until the game instantiates it.</summary>
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork = true)
        {
            // registerNetwork is ignored here. R2API's PrefabAPI registers the clone as a network
            // prefab when it is true.
            var clone = UnityEngine.Object.Instantiate(original, holder ? holder : holder = AssetBundle.Hidden("PrefabAPI"));
            clone.name = name;
            return clone;
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs { public float moveSpeedMultAdd, attackSpeedMultAdd, baseRegenAdd, levelRegenAdd; }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(Dictionary<string, string> tokens) => Add(tokens, "default");
        public static void Add(Dictionary<string, string> tokens, string language) { foreach (var (token, text) in tokens) Language.Add(language, token, text); }
    }

    public struct SkinDefInfo
    {
        public string Name, NameToken;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public Sprite Icon;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDef.MeshReplacement[] MeshReplacements;
        public SkinDef.GameObjectActivation[] GameObjectActivations;
        public SkinDef.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDef.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefInfo info)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name; skin.nameToken = info.NameToken; skin.rootObject = info.RootObject; skin.icon = info.Icon;
            skin.baseSkins = info.BaseSkins; skin.rendererInfos = info.RendererInfos; skin.meshReplacements = info.MeshReplacements;
            skin.gameObjectActivations = info.GameObjectActivations; skin.projectileGhostReplacements = info.ProjectileGhostReplacements;
            skin.minionSkinReplacements = info.MinionSkinReplacements;
            return skin;
        }
    }
}
