/*
 * Tests the two passives. Kills fill EvolutionStorage on the master by 4, 8 or 20 up to 100, and
 * the B key or TryEvolve then evolves the survivor. The Void Hunger variant instead drains health
 * down to 1, heals and stacks attack speed on kills, and carries no storage. The KaisaHungerRules
 * test checks the drain formula with plain numbers.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace KaisaRoR2.Tests
{
    public class EvolutionTests
    {
        /// <summary>
        /// Spawns a 10-health monster 10 ahead that one primary tap kills, then waits a second for
        /// the kill to count.
        /// </summary>
        static void Kill(CharacterBody kaisa, bool elite = false, bool boss = false)
        {
            World.Monster(0, 0, 10, 10, elite, boss);
            World.Press(kaisa, 0); World.Wait(1);
        }

        [Fact]
        public void BossKillsChargeEvolutionAndTheKeyEvolves()
        {
            var kaisa = World.Start();
            // Five boss kills at 20 each reach the cap of 100 and give Charge.
            for (var i = 0; i < 5; i++) Kill(kaisa, boss: true);
            var storage = kaisa.master.GetComponent<EvolutionStorage>();
            Assert.Equal(100, storage.Progress);
            Assert.True(kaisa.HasBuff(KaisaPlugin.Charge));
            // Saves the sound count so that World.Sounds looks only at events posted after the key
            // press.
            var sounds = AkSoundEngine.Posted.Count;
            Input.Press(KeyCode.B); World.Wait(World.Frame);
            Assert.True(kaisa.HasBuff(KaisaPlugin.Evolved));
            Assert.Equal(0, storage.Progress);
            Assert.Contains("Play_KaisaPrototype_Evolve_02", World.Sounds(sounds));
            Assert.Contains(GUI.Drawn, d => d.texture == "KaisaEvolutionVignette");
            World.Wait(31);
            Assert.False(kaisa.HasBuff(KaisaPlugin.Evolved));
        }

        [Fact]
        public void KillsAddFourEightOrTwentyUpToAHundred()
        {
            var kaisa = World.Start();
            Kill(kaisa);
            var storage = kaisa.master.GetComponent<EvolutionStorage>();
            Assert.Equal(4, storage.Progress);
            // A normal kill adds 4, an elite 8 and a boss 20, giving 4, 12 and 32;
            // AddProgress(500) stops at 100.
            Kill(kaisa, elite: true);
            Assert.Equal(12, storage.Progress);
            Kill(kaisa, boss: true);
            Assert.Equal(32, storage.Progress);
            storage.AddProgress(500);
            Assert.Equal(100, storage.Progress);
        }

        [Fact]
        public void TryEvolveRefusesUnchargedSpeedDeadAndEvolved()
        {
            var kaisa = World.Start();
            var controller = kaisa.GetComponent<KaisaController>();
            var storage = kaisa.master.gameObject.AddComponent<EvolutionStorage>();
            // Refuses when uncharged, then while Speed lasts, then at 0 health. It succeeds at 50
            // health, then refuses again while evolved, even with full progress.
            Assert.False(controller.TryEvolve());
            storage.AddProgress(100);
            kaisa.AddTimedBuff(KaisaPlugin.Speed, 1);
            Assert.False(controller.TryEvolve());
            World.Wait(1.1f);
            kaisa.healthComponent.health = 0;
            Assert.False(controller.TryEvolve());
            kaisa.healthComponent.health = 50;
            Assert.True(controller.TryEvolve());
            storage.AddProgress(100);
            Assert.False(controller.TryEvolve());
        }

        [Fact]
        public void VoidHungerDrainsHealsOnKillsAndReplacesEvolution()
        {
            var kaisa = World.Start(passive: 1);
            World.Wait(10);
            // Ten seconds of drain take 110 to 104.5, which is 0.55 per second.
            Assert.Equal(104.5f, kaisa.healthComponent.health, 1);
            for (var i = 0; i < 3; i++) Kill(kaisa);
            Assert.Equal(3, kaisa.GetBuffCount(KaisaHunger.KillStacks));
            // Three kills give three KillStacks and attack speed 1.03, which is 1% each.
            Assert.Equal(1.03f, kaisa.attackSpeed, 3);
            Assert.Null(kaisa.master.GetComponent<EvolutionStorage>());
            World.Monster(0, 0, 10, 10);
            kaisa.healthComponent.health = 50;
            World.Press(kaisa, 0); World.Wait(.1f);
            // A kill at 50 health heals to between 55 and 55.5 and leaves a KaisaHungerAbsorption
            // object.
            Assert.InRange(kaisa.healthComponent.health, 55f, 55.5f);
            Assert.NotNull(World.Find("KaisaHungerAbsorption"));
            Assert.Equal(.036f, kaisa.GetComponent<KaisaHungerGlow>().CurrentStrength, 3);
            kaisa.healthComponent.health = 2;
            World.Wait(3);
            // Drain stops at exactly 1.
            Assert.Equal(1f, kaisa.healthComponent.health);
        }

        [Fact]
        public void DrainGrowsEachHundredKillsAndStopsAtOne()
        {
            // Drains 0.5% of 110, which is 0.55. The rate doubles at 100 kills, 99 kills still
            // drain the base rate, 1.2 is held at 1 and .5 stays unchanged.
            Assert.Equal(109.45f, KaisaHungerRules.AfterDrain(110, 110), 3);
            Assert.Equal(109.45f, KaisaHungerRules.AfterDrain(110, 110, 99), 3);
            Assert.Equal(108.9f, KaisaHungerRules.AfterDrain(110, 110, 100), 3);
            Assert.Equal(1f, KaisaHungerRules.AfterDrain(1.2f, 110));
            Assert.Equal(.5f, KaisaHungerRules.AfterDrain(.5f, 110));
        }
    }
}
