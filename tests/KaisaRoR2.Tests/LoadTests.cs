/*
 * Checks that the plug-in loads through the chainloader and logs its ready and catalog lines. It
 * also checks that the body, survivor, buffs, skill families and violet damage colour are
 * registered, that a folder missing the asset bundle logs a failure while a survivor can still
 * start, and that language tokens fall back to English.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using Xunit;

namespace KaisaRoR2.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsThroughTheChainloaderAndFillsTheCatalogs()
        {
            World.Start();
            var log = World.Log.ToString();
            Assert.Contains("[Info   :   KaiSa] KAISA_READY 0.2.17", log);
            var index = BodyCatalog.FindBodyIndex("KaisaBody");
            // The logged body index must equal the index that BodyCatalog finds.
            Assert.Contains("KAISA_CATALOG_CHECK bodyIndex=" + (int)index + " assetBundle=True", log);
            Assert.True(index >= 0);
            Assert.Same(BodyCatalog.GetBodyPrefab(index), SurvivorCatalog.FindSurvivorDef("Kaisa").bodyPrefab);
            Assert.True(KaisaPlugin.Plasma.buffIndex >= 0 && KaisaHunger.KillStacks.buffIndex >= 0);
            var skills = BodyCatalog.GetBodyPrefab(index).GetComponent<SkillLocator>();
            var tokens = Enumerable.Range(0, skills.skillSlotCount).Select(i => string.Join("|", skills.GetSkill(i).skillFamily.variants.Select(v => v.skillDef.skillNameToken)));
            // Lists slots in order: primary, a secondary with two variants, utility, special, and
            // a passive with two variants.
            Assert.Equal(new[] { "KAISA_PRIMARY", "KAISA_Q|KAISA_PLASMA_Q", "KAISA_E", "KAISA_R", "KAISA_PASSIVE|KAISA_HUNGER" }, tokens);
            Assert.Equal(KaisaDamageColors.Violet, DamageColor.FindColor(KaisaDamageColors.Index));
            Assert.Equal(UnityEngine.Color.white, DamageColor.FindColor(DamageColorIndex.Default));
        }

        [Fact]
        public void MissingAssetBundleFailsTheInitAndTheGameGoesOn()
        {
            World.Start();
            // Copies only the dll into an empty temporary folder, so the bundle is missing on this
            // second load.
            var folder = Directory.CreateTempSubdirectory("kaisa-no-bundle").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "KaisaRoR2.dll"), Path.Combine(folder, "KaisaRoR2.dll"));
            Chainloader.LoadPlugins(folder);
            var log = World.Log.ToString();
            Assert.Contains("KAISA_INIT_FAILED System.IO.FileNotFoundException: Required KaiSa AssetBundle is missing", log);
            Assert.NotNull(World.Start().GetComponent<KaisaController>());
        }

        [Fact]
        public void TextInEnglishAndRussianWithTheEvolveKeyFromTheSettingsFile()
        {
            World.Start();
            Assert.Equal("Kai’Sa", Language.GetString("KAISA_NAME", "en"));
            Assert.Equal("Кай’Са", Language.GetString("KAISA_NAME", "ru"));
            // French has no entry for this token, so the English text is returned; an unknown
            // token comes back as itself.
            Assert.Equal("Void Hunger", Language.GetString("KAISA_HUNGER", "fr"));
            Assert.Equal("NO_SUCH_TOKEN", Language.GetString("NO_SUCH_TOKEN", "en"));
            Assert.EndsWith("press B to evolve.", Language.GetString("KAISA_PASSIVE_DESC", "en"));
            Assert.EndsWith("нажмите B для эволюции.", Language.GetString("KAISA_PASSIVE_DESC", "ru"));
        }
    }
}
