/*
 * Boots the game in a static constructor with a temporary config, loaded plugins and a started
 * host, and provides the helpers tests drive it with. The helpers start runs, step time in whole
 * 60 Hz frames, press skill slots and spawn monsters. They also read back damage numbers, posted
 * sound events and active objects. Test parallelization is disabled for the assembly because every
 * test shares this static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KaisaRoR2.Tests
{
    /// <summary>The game as the example host starts it, once a process; Start resets the world for each test.</summary>
    public static class World
    {
        /// <summary>
        /// Wait rounds durations to whole frames of this length; for example, 0.7 s becomes 42
        /// steps.
        /// </summary>
        public const float Frame = 1f / 60f;
        /// <summary>
        /// Nothing here clears Log, so it accumulates console output across every test in the
        /// process.
        /// </summary>
        public static readonly StringWriter Log = new();

        static World()
        {
            // Output is redirected before booting so that boot and plugin log lines land in Log.
            Console.SetOut(Log);
            // A per-process temp directory holds the config, written before plugins load so the
            // plugin reads Evolve = B, the key NetworkTests presses.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "kaisa-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "lanlebex.kaisa.prototype.cfg"), "[Controls]\nEvolve = B\n");
            // Touching the type forces the plugin assembly to load before the chainloader runs.
            _ = typeof(KaisaPlugin).Assembly;
            AkSoundEngine.Init();
            RoR2Application.Boot();
            // Plugins are loaded from the test output directory between boot and the end of
            // loading, and the host starts only after both.
            Chainloader.LoadPlugins(AppContext.BaseDirectory);
            RoR2Application.FinishLoading();
            NetworkManagerSystem.StartHost();
        }

        public static NetworkUser User => LocalUserManager.readOnlyLocalUsersList[0].currentNetworkUser;

        /// <summary>
        /// The secondary and passive arguments go to loadout skill slots 1 and 4, and one frame is
        /// stepped before the user's body is read.
        /// </summary>
        public static CharacterBody Start(uint secondary = 0, uint passive = 0, uint skin = 0)
        {
            if (NetworkPeer.Remote != null) NetworkManagerSystem.StopClient(NetworkPeer.Remote);
            User.loadout = new Loadout { skinIndex = skin };
            User.loadout.SetSkillVariant(1, secondary);
            User.loadout.SetSkillVariant(4, passive);
            Run.Begin();
            Wait(Frame);
            return User.GetCurrentBody();
        }

        /// <summary>
        /// The step count is RoundToInt(seconds / Frame): 0.1 s gives 6 steps, Frame gives 1, and
        /// anything under half a frame steps nothing.
        /// </summary>
        public static void Wait(float seconds) { for (var i = 0; i < Mathf.RoundToInt(seconds / Frame); i++) Engine.Step(Frame); }

        public static void Press(CharacterBody body, int slot)
        {
            var bank = body.inputBank;
            // Slots 0 to 2 map to skill1 to skill3, and every other value, including a negative
            // one, maps to skill4.
            void Push(bool down) { if (slot == 0) bank.skill1.PushState(down); else if (slot == 1) bank.skill2.PushState(down); else if (slot == 2) bank.skill3.PushState(down); else bank.skill4.PushState(down); }
            // The button is held for exactly one stepped frame and then released.
            Push(true); Wait(Frame); Push(false);
        }

        public static CharacterBody Monster(float x, float y, float z, float health, bool elite = false, bool boss = false) =>
            Run.instance.SpawnMonster(new Vector3(x, y, z), health, elite, boss);

        public static List<float> Damage(CharacterBody victim) =>
            DamageNumberManager.Shown.Where(d => d.victim == victim.gameObject).Select(d => d.amount).ToList();

        /// <summary>
        /// Callers capture AkSoundEngine.Posted.Count first and pass it as the start index, so only
        /// the events posted afterwards are returned.
        /// </summary>
        public static List<string> Sounds(int from) => AkSoundEngine.Posted.Skip(from).Select(p => p.eventName).ToList();

        /// <summary>
        /// Only objects active in the hierarchy match; the result is null if none match, which
        /// tests check with Assert.NotNull.
        /// </summary>
        public static GameObject Find(string name) => GameObject.All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }
}
