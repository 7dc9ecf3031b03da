/*
 * Drives the character model's legacy Animation by hand: the component is disabled, and LateUpdate
 * samples one chosen clip each frame at a computed time. Update picks a looping locomotion clip
 * from buffs, movement and R state. It hands that clip to LateUpdate only after any timed action,
 * started through Action by Attack, Play, BeginR or EndR, has run past fullUntil. LateUpdate can
 * splice the run clip's lower body under an upper-body action, crossfades from a snapshot of the
 * last pose after each BeginBlend, pins arm joint offsets and rate-limits arm rotation. Start
 * skips the Spawn clip when neither Bind nor the parent lookup has found a CharacterBody.
 */
using System;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace KaisaRoR2
{
    public class KaisaAnimation : MonoBehaviour
    {
        private Animation anim; private CharacterBody body;
        /// <summary>
        /// fullUntil is the Time.time until which the current timed action blocks locomotion in
        /// Update and most new attacks in Attack; fullClip names that action, and loggedAttacks
        /// caps the attack log at three lines.
        /// </summary>
        private float fullUntil; private string locomotion; private string fullClip; private int loggedAttacks;
        /// <summary>
        /// The clip LateUpdate samples every frame: a one-shot is stretched over sampleDuration
        /// from sampleStarted, while a looping clip takes its time from locomotionTime instead.
        /// </summary>
        private string sampledClip; private float sampleStarted; private float sampleDuration; private bool sampleLoop;
        /// <summary>
        /// Seconds into the locomotion clip, advanced in Update at the gait rate even while an
        /// action plays, so the run overlay and the return to locomotion stay in step.
        /// </summary>
        private float locomotionTime;
        /// <summary>
        /// The pose arrays are parallel to poseBones by index: previous* hold the snapshot a
        /// crossfade starts from, and gait* hold the run clip's lower-body pose for the overlay.
        /// </summary>
        private Transform[] poseBones; private Vector3[] previousPositions;
        private Vector3[] previousScales; private Quaternion[] previousRotations;
        private Vector3[] gaitPositions; private Vector3[] gaitScales; private Quaternion[] gaitRotations;
        /// <summary>
        /// Only built when a Mini_Root bone exists: elbows and hands, with their Awake-time local
        /// positions and scales, which are restored after every sample so clips only rotate them.
        /// </summary>
        private Transform[] armSegments; private Vector3[] armPositions; private Vector3[] armScales;
        /// <summary>
        /// armRotations holds the arm rotations shown last frame, the start point for rate
        /// limiting, and are only used once armRotationReady is set.
        /// </summary>
        private Quaternion[] armRotations; private bool armRotationReady; private bool[] lowerBody;
        private bool upperAction; private bool gaitOverlay;
        private float blendDuration = 0.12f; private bool blendPending; private float blendAge;
        private int attackIndex; private bool wasSpeed; private bool wasAlive = true;
        /// <summary>
        /// While set, Attack is ignored, Update holds the Spell4 ready loop, and the speed-buff
        /// exit transition is skipped.
        /// </summary>
        public bool RPreparing;

        // Owners may be assigned moments before body instantiation; retain it for Start.
        public void Bind(CharacterBody owner) { if (owner) body = owner; }

        private void Awake()
        {
            anim = GetComponentInChildren<Animation>(); body = GetComponentInParent<CharacterBody>();
            if (!anim) return;
            // With the component disabled, Unity does not play clips itself, so only the Sample
            // calls in LateUpdate pose the model; AlwaysAnimate keeps sampling working off screen.
            anim.enabled = false;
            anim.cullingType = AnimationCullingType.AlwaysAnimate;
            poseBones = anim.GetComponentsInChildren<Transform>(true);
            previousPositions = new Vector3[poseBones.Length]; previousScales = new Vector3[poseBones.Length];
            previousRotations = new Quaternion[poseBones.Length];
            gaitPositions = new Vector3[poseBones.Length]; gaitScales = new Vector3[poseBones.Length];
            gaitRotations = new Quaternion[poseBones.Length];
            // lowerBody flags are computed once here, so later renaming or reparenting of bones
            // does not change which bones the run overlay replaces.
            lowerBody = poseBones.Select(IsLowerBody).ToArray();
            if (poseBones.Any(b => b.name == "Mini_Root"))
            {
                armSegments = poseBones.Where(b => b.name == "L_Elbow" || b.name == "R_Elbow"
                    || b.name == "L_Hand" || b.name == "R_Hand").ToArray();
                armPositions = armSegments.Select(b => b.localPosition).ToArray();
                armScales = armSegments.Select(b => b.localScale).ToArray();
                armRotations = new Quaternion[armSegments.Length];
            }
        }

        /// <summary>
        /// Makes the first LateUpdate after enabling snap the arms to the sampled pose instead of
        /// rotating from a stale stored rotation.
        /// </summary>
        private void OnEnable() { armRotationReady = false; }

        private void Start()
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
            if (!anim || !body) return;
            KaisaPlugin.Instance.Log($"KAISA_ANIMATION_CHECK clips={anim.GetClipCount()} mode=FullBodyLateSample");
            Play("Spawn", 0.75f);
        }

        /// <summary>
        /// Returns the first name that has a clip on the Animation, or null if none do, so callers
        /// list the preferred clip first and fallbacks after.
        /// </summary>
        private string Available(params string[] names)
        {
            return names.FirstOrDefault(n => anim && anim[n] != null);
        }

        private void Action(string name, float duration, bool upper, string follow = null)
        {
            // A missing clip leaves the current animation untouched.
            if (!anim || string.IsNullOrEmpty(name) || anim[name] == null) return;
            duration = Mathf.Max(0.04f, duration);
            // The crossfade lasts at most 0.12 s and at most 35% of the action, e.g. a 0.2 s
            // action blends for 0.07 s; BeginBlend raises anything under 0.02 s.
            BeginBlend(Mathf.Min(0.12f, duration * 0.35f));
            sampledClip = name; sampleStarted = Time.time; sampleDuration = duration;
            sampleLoop = false; upperAction = upper;
            fullUntil = Time.time + duration; fullClip = name;
        }

        /// <summary>
        /// A bone counts as lower body if it is named Root, Hip or Pelvis, or if it or any ancestor
        /// below the Animation's transform is Pelvis, L_Hip or R_Hip.
        /// </summary>
        private bool IsLowerBody(Transform bone)
        {
            if (bone.name == "Root" || bone.name == "Hip" || bone.name == "Pelvis") return true;
            for (Transform p = bone; p && p != anim.transform; p = p.parent)
                if (p.name == "Pelvis" || p.name == "L_Hip" || p.name == "R_Hip") return true;
            return false;
        }

        private void BeginBlend(float duration)
        {
            // Only flags the blend; the snapshot is taken at the start of the next LateUpdate,
            // before sampling, so it holds the pose that was last shown.
            blendPending = true;
            blendDuration = Mathf.Max(0.02f, duration);
        }

        private void LateUpdate()
        {
            if (!body || !anim || string.IsNullOrEmpty(sampledClip) || anim[sampledClip] == null) return;
            // The run's lower body is overlaid when a one-shot upper-body action plays while
            // locomotion is a run clip and the motor's squared speed is over 1.
            bool attackGait = !sampleLoop && upperAction && locomotion != null
                && locomotion.Contains("Run") && body.characterMotor && body.characterMotor.velocity.sqrMagnitude > 1f;
            // Switching the overlay on or off blends over 0.12 s to hide the jump in leg pose,
            // unless a blend is already pending.
            if (attackGait != gaitOverlay && !sampleLoop && !blendPending) BeginBlend(0.12f);
            gaitOverlay = attackGait;
            if (blendPending)
            {
                for (int i = 0; i < poseBones.Length; i++)
                {
                    previousPositions[i] = poseBones[i].localPosition;
                    previousRotations[i] = poseBones[i].localRotation; previousScales[i] = poseBones[i].localScale;
                }
                blendAge = 0f; blendPending = false;
            }

            // Disabling and zeroing every state before each Sample makes the one state enabled
            // afterwards the only clip that shapes the pose.
            foreach (AnimationState state in anim) { state.enabled = false; state.weight = 0f; }
            if (attackGait)
            {
                // The run is sampled first and its lower-body transforms saved, because the second
                // Sample overwrites them; they are written back after the action is sampled.
                AnimationState run = anim[locomotion];
                run.enabled = true; run.weight = 1f; run.layer = 0;
                run.wrapMode = WrapMode.Loop; run.time = locomotionTime;
                anim.Sample();
                for (int i = 0; i < poseBones.Length; i++)
                    if (lowerBody[i])
                    {
                        gaitPositions[i] = poseBones[i].localPosition;
                        gaitRotations[i] = poseBones[i].localRotation; gaitScales[i] = poseBones[i].localScale;
                    }
                run.enabled = false; run.weight = 0f;
            }
            AnimationState current = anim[sampledClip];
            current.enabled = true; current.weight = 1f; current.layer = 0;
            current.wrapMode = sampleLoop ? WrapMode.Loop : WrapMode.Clamp;
            float elapsed = Mathf.Max(0f, Time.time - sampleStarted);
            // A one-shot is stretched to fit sampleDuration: with a 1.0 s clip, a 0.5 s duration
            // and 0.25 s elapsed, time is 0.5 s; past the end it holds the last frame.
            current.time = sampleLoop ? locomotionTime : Mathf.Clamp01(elapsed / sampleDuration) * current.length;
            anim.Sample();
            // Clips may rotate the arm joints, but those joints' local positions and scales are
            // forced back to the Awake values.
            if (armSegments != null)
                for (int i = 0; i < armSegments.Length; i++) { armSegments[i].localPosition = armPositions[i]; armSegments[i].localScale = armScales[i]; }
            if (attackGait)
                for (int i = 0; i < poseBones.Length; i++)
                    if (lowerBody[i])
                    {
                        poseBones[i].localPosition = gaitPositions[i];
                        poseBones[i].localRotation = gaitRotations[i]; poseBones[i].localScale = gaitScales[i];
                    }
            if (blendAge < blendDuration)
            {
                // blendAge grows before alpha is taken, so even the first frame moves off the
                // snapshot; SmoothStep eases both ends, and halfway through alpha is 0.5.
                blendAge += Time.deltaTime;
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blendAge / blendDuration));
                for (int i = 0; i < poseBones.Length; i++)
                {
                    Transform bone = poseBones[i];
                    bone.localPosition = Vector3.Lerp(previousPositions[i], bone.localPosition, alpha);
                    bone.localRotation = Quaternion.Slerp(previousRotations[i], bone.localRotation, alpha);
                    bone.localScale = Vector3.Lerp(previousScales[i], bone.localScale, alpha);
                }
            }
            if (armSegments != null)
            {
                // Arm joints turn at most 1440 degrees per second times attack speed floored at
                // 0.1, e.g. 24 degrees per frame at attack speed 1 and 60 fps; running after the
                // blend, this limits the final pose.
                float maxDegrees = 1440f * Mathf.Max(0.1f, body.attackSpeed) * Time.deltaTime;
                for (int i = 0; i < armSegments.Length; i++)
                {
                    Quaternion target = armSegments[i].localRotation;
                    if (armRotationReady) target = Quaternion.RotateTowards(armRotations[i], target, maxDegrees);
                    armSegments[i].localRotation = target; armRotations[i] = target;
                }
                armRotationReady = true;
            }
        }

        public void Attack(Vector3 direction, bool finisher)
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
            if (!body || RPreparing) return;
            // Attacks are dropped while a timed non-attack clip runs, unless it is one of these
            // three speed-buff exit transitions; attack and finisher clips can be cut short by the
            // next attack.
            bool recovering = fullClip == "Kaisa_Run_To_E.anm" || fullClip == "E_Run_to_Run01" || fullClip == "Kaisa_Idle_E_to_Idle01.anm";
            if (Time.time < fullUntil && fullClip != null && !recovering && !fullClip.StartsWith("Attack") && !fullClip.Contains("Finisher")) return;
            // Haste or Evolved selects the E set, which cycles through four clips, while the other
            // sets cycle through three; attackIndex rises even when no clip is found.
            bool supercharged = body.HasBuff(KaisaPlugin.Haste) || body.HasBuff(KaisaPlugin.Evolved);
            attackIndex++;
            string clip;
            if (finisher)
                clip = Available(supercharged ? "Kaisa_E_PassiveFinisher01.anm" : "Kaisa_PassiveFinisher01.anm", "Attack3_0");
            else if (supercharged)
                clip = Available("Attack_E" + (1 + (attackIndex - 1) % 4), "Attack" + (1 + (attackIndex - 1) % 3) + "_0");
            else
            {
                Vector3 forward = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
                // The flattened aim direction is measured against facing and snapped to 90
                // degrees, e.g. 100 degrees on the second swing asks for Attack2_90, falling back
                // to Attack2_0 if that clip is missing.
                float angle = Vector3.SignedAngle(forward, Vector3.ProjectOnPlane(direction, Vector3.up), Vector3.up);
                int snappedAngle = Mathf.RoundToInt(angle / 90f) * 90;
                clip = Available("Attack" + (1 + (attackIndex - 1) % 3) + "_" + snappedAngle,
                    "Attack" + (1 + (attackIndex - 1) % 3) + "_0");
            }
            // The action lasts 0.6 s divided by attack speed floored at 0.1, so attack speed 2
            // gives 0.3 s.
            Action(clip, 0.6f / Mathf.Max(0.1f, body.attackSpeed), true);
            // fullBody shows whether Action accepted the clip, since sampledClip only changes when
            // it does.
            if (loggedAttacks++ < 3)
                KaisaPlugin.Instance.Log($"KAISA_ATTACK clip={clip} fullBody={sampledClip == clip}");
        }

        public void Play(string name, float duration)
        {
            if (!anim) return;
            // Spell1 plays full body, while Spell2 is an upper-body action so the run overlay can
            // keep the legs moving.
            if (name == "Kaisa_Spell1.anm")
                Action(Available(name, "Spell1_Upper"), duration, false);
            else if (name == "Kaisa_Spell2.anm")
            {
                Vector3 forward = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
                float angle = Vector3.SignedAngle(forward, Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up), Vector3.up);
                // The aim side picks Spell2_-90, _0 or _90, clamping wider angles: 180 degrees
                // rounds to 2 steps and clamps to 90.
                Action(Available("Spell2_" + (Mathf.Clamp(Mathf.RoundToInt(angle / 90f), -1, 1) * 90), name),
                    duration, true);
            }
            else Action(Available(name), duration, false);
        }

        public void BeginR()
        {
            // With RPreparing set, the ready loop replaces locomotion once Spell4_Ready_In
            // finishes.
            RPreparing = true;
            Play("Spell4_Ready_In", 0.25f);
        }

        public void EndR(bool success)
        {
            RPreparing = false;
            // A successful R plays Spell4_Out for 0.45 s, a cancelled one returns through a 0.15 s
            // clip.
            Play(success ? "Spell4_Out" : "Spell1_To_Idle", success ? 0.45f : 0.15f);
        }

        private void Update()
        {
            if (!anim || !body || !body.healthComponent) return;
            if (!body.healthComponent.alive)
            {
                // Death plays once: wasAlive is cleared on the first dead frame, and every dead
                // frame returns before locomotion is touched.
                if (wasAlive) { RPreparing = false; Play("Death", 1.2f); wasAlive = false; }
                return;
            }
            bool moving = body.characterMotor && body.characterMotor.velocity.sqrMagnitude > 1f;
            bool speedBuff = body.HasBuff(KaisaPlugin.Speed);
            // Losing the speed buff plays a 0.2 s exit transition, unless R is preparing or
            // another timed clip is still running.
            if (wasSpeed && !speedBuff && !RPreparing && Time.time >= fullUntil)
                Play(moving ? "E_Run_to_Run01" : "Kaisa_Idle_E_to_Idle01.anm", 0.2f);
            wasSpeed = speedBuff;
            string wanted;
            // Priority runs from the R ready loop, to the speed-buff clips, to the Haste, sprint
            // and base runs, to idle, each with base-clip fallbacks.
            if (RPreparing) wanted = Available("Spell4_Ready_Loop", "Idle1_Base");
            else if (speedBuff)
                wanted = Available(moving ? "Kaisa_Run_E.anm" : "Kaisa_Idle_E.anm", moving ? "Run_Base" : "Idle1_Base");
            else if (moving)
            {
                if (body.HasBuff(KaisaPlugin.Haste)) wanted = Available("Run_Haste", "Run_Fast", "Run_Base");
                else if (body.isSprinting) wanted = Available("Run_Fast", "Run_Base");
                else wanted = Available("Run_Base");
            }
            else wanted = Available("Idle1_Base");
            // With no usable clip, locomotion and its timer stay as they were.
            if (wanted == null) return;
            if (wanted != locomotion)
            {
                // Switching between two run clips keeps the phase: a 0.8 s clip at 1.0 s is a
                // quarter through, so a 1.2 s clip starts at 0.3 s; any other switch restarts at
                // zero.
                float oldFraction = locomotion != null && anim[locomotion] != null && anim[locomotion].length > 0f
                    ? Mathf.Repeat(locomotionTime, anim[locomotion].length) / anim[locomotion].length : 0f;
                bool sameGait = locomotion != null && locomotion.Contains("Run") && wanted.Contains("Run");
                locomotionTime = sameGait ? oldFraction * anim[wanted].length : 0f;
                locomotion = wanted;
                anim[wanted].wrapMode = WrapMode.Loop;
            }
            // Runs play faster with move speed, at moveSpeed / 7 clamped to 0.5–2.5, e.g. 10.5
            // gives 1.5; idle and the R ready loop play at 1.
            float gaitRate = wanted.Contains("Run") && moving && !RPreparing
                ? Mathf.Clamp(body.moveSpeed / 7f, 0.5f, 2.5f) : 1f;
            locomotionTime += Time.deltaTime * gaitRate;
            // Locomotion takes over only after the timed action ends, crossfading over 0.12 s when
            // a one-shot was playing or the clip changes.
            if (Time.time < fullUntil) return;
            if (!sampleLoop || sampledClip != wanted)
            {
                BeginBlend(0.12f); sampledClip = wanted; sampleStarted = Time.time; sampleLoop = true;
            }
        }
    }
}
