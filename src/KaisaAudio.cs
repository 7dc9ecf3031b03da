/*
 * Plays the character's sounds through the Wwise sound engine, borrowing events from two game
 * soundbanks loaded on demand. Load creates a persistent driver object whose Update keeps calling
 * PrepareBanks until the engine is initialized, and whose destruction runs Shutdown. Owner-aware
 * sound methods send bodies that KaisaBulletAudio.IsBullet accepts to that class, and otherwise
 * most play a built-in event through Play. Play swaps in a fallback event while the bank is not
 * ready or when the main event fails to start. Bank state and the log-suppression sets are static
 * and shared by all callers.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace KaisaRoR2 {
    public sealed class KaisaAudioDriver : MonoBehaviour {
        private void Update() { KaisaAudio.PrepareBanks(); }
        private void OnDestroy() { KaisaAudio.Shutdown(); }
    }

    public static class KaisaAudio {
        /// <summary>
        /// Requested is set once a load has been asked for; Ready is set only when the async load
        /// reports success or that the bank was already loaded.
        /// </summary>
        private sealed class Bank {
            public readonly string Name;
            public bool Requested, Ready;
            public Bank(string name) { Name = name; }
        }

        private static readonly Bank voidBank = new Bank("char_VoidSurvivor");
        private static readonly Bank mercBank = new Bank("char_Merc");
        private static readonly Bank[] banks = { voidBank, mercBank };
        private static KaisaAudioDriver driver;
        private static readonly HashSet<string> loggedEvents = new HashSet<string>();
        private static readonly HashSet<string> loggedFailures = new HashSet<string>();

        public static void Load(AssetBundle bundle) {
            // Only one driver is created, and DontDestroyOnLoad keeps it, and the bank polling it
            // does, alive across scene changes.
            if (!driver) {
                GameObject go = new GameObject("KaisaWwiseAudio");
                UnityEngine.Object.DontDestroyOnLoad(go);
                driver = go.AddComponent<KaisaAudioDriver>();
            }
            Log("KAISA_AUDIO_CHECK backend=Wwise banks=char_VoidSurvivor,char_Merc");
            PrepareBanks();
        }

        public static void Attack(Vector3 p, GameObject emitter) { Play("Play_voidman_m1_shoot", voidBank, "Play_huntress_m1_shoot", emitter); }
        /// <summary>
        /// Owner overloads route to KaisaBulletAudio when IsBullet accepts the owner; otherwise
        /// Hit, QHit and RShield stay silent, W reuses the Q sound and WHit reuses Plasma.
        /// </summary>
        public static void Attack(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.Attack(owner, emitter); else Attack(p, emitter);
        }
        public static void Hit(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.Hit(owner, emitter);
        }
        public static void Q(Vector3 p, GameObject emitter) { Play("Play_voidman_m2_shoot", voidBank, "Play_mage_m2_shoot", emitter); }
        public static void Q(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.Q(emitter); else Q(p, emitter);
        }
        public static void W(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.W(emitter); else Q(p, emitter);
        }
        public static void QHit(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.QHit(emitter);
        }
        public static void WHit(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.WHit(emitter); else Plasma(p, emitter);
        }
        public static void E(Vector3 p, GameObject emitter) {
            Play("Play_merc_shift_start", mercBank, "Play_merc_shift_slice", emitter);
        }
        public static void E(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.E(emitter); else E(p, emitter);
            // A voice controller on the owner is told about E whichever sound played.
            var voice = owner ? owner.GetComponent<KaisaVoiceController>() : null;
            if (voice) voice.Supercharge();
        }
        /// <summary>
        /// With no bank given, the main event is always tried, and with no fallback there is
        /// nothing to retry.
        /// </summary>
        public static void R(Vector3 p, GameObject emitter) { Play("Play_voidRaid_gauntlet_portPlayer", null, null, emitter); }
        public static void R(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.R(emitter); else R(p, emitter);
        }
        public static void RShield(GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.RShield(emitter);
        }
        public static void Plasma(Vector3 p, GameObject emitter) { Play("Play_voidman_m2_explode", voidBank, "Play_item_void_explodeOnDeath", emitter); }
        public static void Plasma(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.WHit(emitter); else Plasma(p, emitter);
        }
        public static void Detonate(Vector3 p, GameObject emitter) { Play("Play_voidman_R_pop", voidBank, "Play_item_void_explodeOnDeath", emitter); }
        public static void Detonate(Vector3 p, GameObject emitter, CharacterBody owner) {
            if (KaisaBulletAudio.IsBullet(owner)) KaisaBulletAudio.Detonate(emitter); else Detonate(p, emitter);
        }
        public static void Evolve(Vector3 p, GameObject emitter) {
            CharacterBody owner = emitter ? emitter.GetComponent<CharacterBody>() : null;
            if (KaisaBulletAudio.IsBullet(owner)) { KaisaBulletAudio.Evolve(emitter); return; }
            var voice = emitter ? emitter.GetComponent<KaisaVoiceController>() : null;
            // A voice controller whose Evolve returns true replaces the transform sound entirely.
            if (voice && voice.Evolve()) return;
            Play("Play_voidman_transform", voidBank, "Play_voidRaid_gauntlet_portPlayer", emitter);
        }

        internal static void PrepareBanks() {
            // Nothing happens until the sound engine is initialized, which is why the driver calls
            // this every frame; each bank is requested at most once until Shutdown clears its
            // flags.
            if (!AkSoundEngine.IsInitialized()) return;
            KaisaVoice.Prepare();
            KaisaBulletAudio.Prepare();
            foreach (Bank bank in banks) {
                if (bank.Requested) continue;
                bank.Requested = true;
                AkBankManager.LoadBankAsync(bank.Name, (id, memory, result, cookie) => {
                    // This callback runs when the load completes, so until then Play uses fallback
                    // events for this bank.
                    bank.Ready = result == AKRESULT.AK_Success || result == AKRESULT.AK_BankAlreadyLoaded;
                    Log($"KAISA_AUDIO_BANK name={bank.Name} result={result} ready={bank.Ready}");
                });
            }
        }

        private static void Play(string eventName, Bank bank, string fallback, GameObject emitter) {
            if (!emitter || !AkSoundEngine.IsInitialized()) return;
            PrepareBanks();
            var akObject = emitter.GetComponent<AkGameObj>();
            // The emitter is given an enabled AkGameObj before any event is posted on it.
            if (!akObject) akObject = emitter.AddComponent<AkGameObj>();
            if (!akObject.enabled) akObject.enabled = true;
            // Before the bank is ready the fallback goes first; a playing ID of 0 means the event
            // did not start, and the fallback is then tried once if it was not already used.
            string selected = bank != null && !bank.Ready ? fallback : eventName;
            uint id = string.IsNullOrEmpty(selected) ? 0 : Util.PlaySound(selected, emitter);
            if (id == 0 && !string.IsNullOrEmpty(fallback) && selected != fallback) {
                selected = fallback;
                id = Util.PlaySound(fallback, emitter);
            }
            // Both logs are keyed by the main event name, so each event logs at most one success
            // and one failure, even when the fallback is what played.
            if (id != 0) { if (loggedEvents.Add(eventName)) Log($"KAISA_AUDIO_PLAY event={selected} playingId={id} emitter={emitter.name}"); }
            else if (loggedFailures.Add(eventName)) Log($"KAISA_AUDIO_FAILED event={eventName} fallback={fallback} playingId=0");
        }
        internal static void Shutdown() {
            KaisaVoice.Shutdown();
            KaisaBulletAudio.Shutdown();
            foreach (Bank bank in banks) {
                // Only requested banks are unloaded, and only while the engine is up; both flags
                // are then cleared so a later PrepareBanks requests them again.
                if (bank.Requested && AkSoundEngine.IsInitialized()) AkBankManager.UnloadBank(bank.Name);
                bank.Ready = bank.Requested = false;
            }
            // Clearing driver lets the next Load create a new one.
            driver = null;
        }
        private static void Log(string message) { if (KaisaPlugin.Instance) KaisaPlugin.Instance.Log(message); }
    }
}
