/*
 * Loads a Wwise sound bank from the plugin's folder and posts named events for the local player's
 * character. KaisaVoice binds the config entries, loads the bank lazily on the first Play, and
 * unloads it on Shutdown. Configure must run before KaisaVoiceController reads those entries. The
 * controller uses KaisaVoiceSchedule to play movement lines while the character moves out of
 * combat, and plays one-shot evolution and supercharge sounds on request. It stops its sounds when
 * the body is not local, is dead, or there is no run.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace KaisaRoR2
{
    public static class KaisaVoice
    {
        /// <summary>
        /// These entries stay null until Configure binds them.
        /// </summary>
        public static ConfigEntry<bool> Enabled, EvolutionSound, SuperchargeSound;
        public static ConfigEntry<float> MinimumInterval, MaximumInterval;
        /// <summary>
        /// requested makes loading a one-time attempt, even when it fails. ready is true only once
        /// the bank is loaded.
        /// </summary>
        static bool requested, ready;
        static uint bankId;
        /// <summary>
        /// Counts Play calls, to limit how often successful plays are logged.
        /// </summary>
        static int logged;

        public static void Configure(ConfigFile config)
        {
            Enabled = config.Bind("Voice", "EnglishMovementLines", true, "Play occasional original English KaiSa movement lines for the local player.");
            EvolutionSound = config.Bind("Voice", "OriginalEvolutionSound", true, "Play the original League evolution activation sound.");
            SuperchargeSound = config.Bind("Voice", "OriginalSuperchargeVoice", true, "Play an original KaiSa exertion/breath on E activation for the local player.");
            MinimumInterval = config.Bind("Voice", "MinimumInterval", 20f, "Minimum seconds between movement lines (at least 10).");
            MaximumInterval = config.Bind("Voice", "MaximumInterval", 35f, "Maximum random interval between movement lines.");
        }

        public static void Prepare()
        {
            // Nothing is marked requested until the sound engine is initialized, so later calls
            // try again.
            if (requested || !AkSoundEngine.IsInitialized()) return;
            requested = true;
            IntPtr nativeBank = IntPtr.Zero;
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(KaisaPlugin.Instance.Info.Location), "KaisaPrototypeEnglish.bnk");
                byte[] data = File.ReadAllBytes(path);
                // The file bytes go into unmanaged memory for LoadBankMemoryCopy. The buffer is
                // freed in finally once that call returns.
                nativeBank = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
                System.Runtime.InteropServices.Marshal.Copy(data, 0, nativeBank, data.Length);
                AKRESULT result = AkSoundEngine.LoadBankMemoryCopy(nativeBank, (uint)data.Length, out bankId);
                // A bank that was already loaded also counts as ready.
                ready = result == AKRESULT.AK_Success || result == AKRESULT.AK_BankAlreadyLoaded;
                KaisaPlugin.Instance.Log("KAISA_VOICE_BANK result=" + result + " ready=" + ready + " events=14");
            }
            catch (Exception exception)
            {
                KaisaPlugin.Instance.Log("KAISA_VOICE_BANK_FAILED " + exception.Message);
            }
            finally
            {
                if (nativeBank != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeBank);
            }
        }

        public static uint Play(string eventName, GameObject emitter)
        {
            // The bank loads on first use.
            Prepare();
            if (!ready || !emitter) return 0;
            var wwiseObject = emitter.GetComponent<AkGameObj>();
            // The emitter gets an enabled AkGameObj so events can be posted on it.
            if (!wwiseObject) wwiseObject = emitter.AddComponent<AkGameObj>();
            if (!wwiseObject.enabled) wwiseObject.enabled = true;
            uint id = AkSoundEngine.PostEvent(eventName, emitter);
            // Logs the first 12 calls, and after that only posts that failed (id 0).
            if (logged++ < 12 || id == 0) KaisaPlugin.Instance.Log("KAISA_VOICE_PLAY event=" + eventName + " playingId=" + id);
            return id;
        }

        public static void Stop(uint id)
        {
            // Id 0 stands for no sound and is ignored. Otherwise the sound fades out over 100 ms.
            if (id != 0 && AkSoundEngine.IsInitialized()) AkSoundEngine.StopPlayingID(id, 100);
        }

        public static bool IsLocal(CharacterBody body)
        {
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == body) return true;
            return false;
        }

        internal static void Shutdown()
        {
            // Unloads the bank, then clears the state so a later Prepare can load it again.
            if (ready && AkSoundEngine.IsInitialized()) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero);
            ready = requested = false;
            bankId = 0u;
        }
    }

    public class KaisaVoiceController : MonoBehaviour
    {
        CharacterBody body;
        KaisaVoiceSchedule schedule;
        /// <summary>
        /// Playing ids for the movement line, evolution and supercharge sounds. 0 means none.
        /// </summary>
        uint voiceId, evolutionId, superchargeId;
        float voiceUntil, nextSuperchargeVoice;
        /// <summary>
        /// evolutionVariant switches between 0 and 1. superchargeVariant starts at -1, so the first
        /// pick is 0, 1 or 2.
        /// </summary>
        int evolutionVariant, superchargeVariant = -1;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        void Start()
        {
            // The seed mixes tick count and instance id, so each controller gets a different
            // random sequence.
            schedule = new KaisaVoiceSchedule(
                Environment.TickCount ^ GetInstanceID(),
                Time.time);
        }

        void Update()
        {
            // Every sound stops when the body is missing, not local or dead, or when there is no
            // run.
            if (!body || !KaisaVoice.IsLocal(body) || !Run.instance || !body.healthComponent || !body.healthComponent.alive)
            {
                StopAll();
                return;
            }
            if (Time.timeScale <= 0f) return;
            // Turning the option off stops only movement lines. Evolution and supercharge sounds
            // are not affected.
            if (!KaisaVoice.Enabled.Value) { StopVoice(); return; }
            if (schedule == null) return;
            var motor = body.characterMotor;
            // Counts as moving when horizontal speed is above 1 and movement input is above 0.1 in
            // magnitude.
            bool moving = motor && new Vector2(motor.velocity.x, motor.velocity.z).sqrMagnitude > 1f && body.inputBank && body.inputBank.moveVector.sqrMagnitude > .01f;
            bool free = body.outOfCombat && body.outOfDanger && Time.time >= voiceUntil;
            int moveIndex = schedule.TryMovement(
                Time.time,
                Time.deltaTime,
                moving,
                free,
                KaisaVoice.MinimumInterval.Value,
                KaisaVoice.MaximumInterval.Value);
            // Index 0 means no line now. Otherwise, for example, 3 becomes event
            // "Play_KaisaPrototype_Move_03".
            if (moveIndex == 0) return;
            voiceId = KaisaVoice.Play("Play_KaisaPrototype_Move_" + moveIndex.ToString("00"), gameObject);
            voiceUntil = Time.time + 3.4f;
        }

        public bool Evolve()
        {
            // Returns true only when an evolution sound was actually posted.
            if (!body || !KaisaVoice.IsLocal(body) || !KaisaVoice.EvolutionSound.Value) return false;
            StopVoice();
            KaisaVoice.Stop(superchargeId); superchargeId = 0;
            // Movement lines are held off for 12 seconds after an evolution.
            if (schedule != null) schedule.Block(Time.time, 12f);
            KaisaVoice.Stop(evolutionId);
            // Alternates between evolution events 01 and 02.
            evolutionVariant = 1 - evolutionVariant;
            evolutionId = KaisaVoice.Play("Play_KaisaPrototype_Evolve_" + (evolutionVariant + 1).ToString("00"), gameObject);
            return evolutionId != 0;
        }

        public bool Supercharge()
        {
            // Calls less than 0.25 seconds apart are ignored.
            if (!body || !KaisaVoice.IsLocal(body) || !KaisaVoice.SuperchargeSound.Value || Time.time < nextSuperchargeVoice) return false;
            nextSuperchargeVoice = Time.time + .25f;
            StopVoice();
            KaisaVoice.Stop(superchargeId);
            if (schedule != null) schedule.Block(Time.time, 10f);
            // Adds 1 to 3 modulo 4, so the variant never repeats. For example, from 3 plus 2 it
            // becomes 1, which posts event _E_02.
            superchargeVariant = (superchargeVariant + UnityEngine.Random.Range(1, 4)) % 4;
            superchargeId = KaisaVoice.Play("Play_KaisaPrototype_E_" + (superchargeVariant + 1).ToString("00"), gameObject);
            // While this sound plays, free stays false for 4.1 seconds, so no movement line
            // starts.
            voiceUntil = Time.time + 4.1f;
            return superchargeId != 0;
        }

        void StopVoice()
        {
            KaisaVoice.Stop(voiceId);
            voiceId = 0u;
        }

        void StopAll()
        {
            StopVoice();
            KaisaVoice.Stop(evolutionId);
            KaisaVoice.Stop(superchargeId);
            evolutionId = superchargeId = 0u;
        }

        /// <summary>
        /// Stops all sounds so none outlive the component.
        /// </summary>
        void OnDisable() { StopAll(); }
        void OnDestroy() { StopAll(); }
    }
}
