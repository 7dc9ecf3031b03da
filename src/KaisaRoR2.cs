/*
 * Times which of eight voice lines to play and draws a weaving plasma shot with a lingering trail.
 * KaisaVoiceSchedule is a seeded timer that returns a voice index from 1 to 8 once the character
 * has moved quietly long enough, and Block pushes the next slot later. PlasmaShotVisual moves its
 * object along a wavy path from From to To, and destroys the object when progress reaches the end.
 * Unless a skin projectile is attached, it gives its tip a PlasmaTrail and draws two line
 * segments. PlasmaTrail follows its target each late update; once the target is gone, it stops
 * emitting and destroys itself after the trail has faded.
 */
using RoR2;
using UnityEngine;

namespace KaisaRoR2 {
    public sealed class KaisaVoiceSchedule
    {
        private readonly System.Random random;
        private readonly int[] bag = { 1, 2, 3, 4, 5, 6, 7, 8 };
        /// <summary>
        /// Starts at the bag length, so the first line that is due shuffles the bag before drawing
        /// from it.
        /// </summary>
        private int cursor = 8;
        /// <summary>
        /// Holds the index returned last, or 0 before any. A reshuffle uses it so a new bag does
        /// not open with that index.
        /// </summary>
        private int last;
        private float nextAt;
        private float movingFor;

        public KaisaVoiceSchedule(int seed, float now)
        {
            random = new System.Random(seed);
            // No line can come in the first four seconds.
            nextAt = now + 4f;
        }

        public void Block(float now, float seconds)
        {
            // Max keeps a deadline that is already later. Clearing movingFor means a fresh 1.25
            // seconds of movement is needed after a block.
            nextAt = System.Math.Max(nextAt, now + seconds);
            movingFor = 0f;
        }

        /// <summary>
        /// Returns 0 when nothing should play. movingFor builds up only over consecutive calls
        /// where moving and quiet are both true, and any other call resets it.
        /// </summary>
        public int TryMovement(float now, float delta, bool moving, bool quiet, float min, float max)
        {
            if (!moving || !quiet)
            {
                movingFor = 0f;
                return 0;
            }
            movingFor += System.Math.Max(0f, delta);
            if (now < nextAt || movingFor < 1.25f) return 0;
            // Bounds that are not finite fall back to 20 and 35. Then min gets a floor of 10 and
            // max is raised to at least min. For example, min 5 and max 8 become 10 and 10, so the
            // next line comes exactly 10 seconds later.
            if (float.IsNaN(min) || float.IsInfinity(min)) min = 20f;
            if (float.IsNaN(max) || float.IsInfinity(max)) max = 35f;
            min = System.Math.Max(10f, min);
            max = System.Math.Max(min, max);
            nextAt = now + min + (float)random.NextDouble() * (max - min);
            if (cursor == bag.Length)
            {
                // Fisher–Yates shuffle. Each index appears once per bag, so with the swap below no
                // index can play twice in a row.
                for (var i = bag.Length - 1; i > 0; i--)
                {
                    var swap = random.Next(i + 1);
                    var value = bag[i];
                    bag[i] = bag[swap];
                    bag[swap] = value;
                }
                if (bag[0] == last)
                {
                    var first = bag[0];
                    bag[0] = bag[1];
                    bag[1] = first;
                }
                cursor = 0;
            }
            return last = bag[cursor++];
        }
    }

    public class PlasmaShotVisual : MonoBehaviour
    {
        public Vector3 From;
        public Vector3 To;
        public CharacterBody Owner;
        private float age;
        private float duration;
        private LineRenderer glow;
        private LineRenderer core;
        private Transform tip;
        private int mirror;
        private static int sequence;

        /// <summary>
        /// Adds a sideways sine of one and a half cycles to the straight lerp, scaled by sin(πt) so
        /// the offset is zero at both ends, plus a small upward bow. The amplitude is 7.5% of the
        /// distance, capped at 2.4; a distance of 20 gives 1.5. The sign of mirror picks the side.
        /// </summary>
        public static Vector3 PathPoint(Vector3 from, Vector3 to, float t, int mirror)
        {
            t = Mathf.Clamp01(t);
            var direction = to - from;
            var distance = direction.magnitude;
            if (distance < 0.001f) return from;
            var forward = direction / distance;
            var left = Vector3.Cross(forward, Vector3.up).normalized;
            // A nearly vertical direction makes the cross product with up collapse, so a fixed
            // axis is used instead.
            if (left.sqrMagnitude < 0.1f) left = Vector3.right;
            var up = Vector3.Cross(left, forward).normalized;
            var arc = Mathf.Sin(Mathf.PI * t);
            var amplitude = Mathf.Min(distance * 0.075f, 2.4f);
            return Vector3.Lerp(from, to, t)
                + left * (Mathf.Sin(t * Mathf.PI * 3f) * arc * amplitude * mirror)
                + up * (arc * 0.12f * amplitude);
        }

        private Vector3 Position(float t) => PathPoint(From, To, t, mirror);

        void Start()
        {
            // A static counter shared by every instance makes successive shots weave to alternate
            // sides.
            mirror = ++sequence % 2 == 0 ? 1 : -1;
            // Travels at 110 units per second within the clamp; 33 units takes 0.3 seconds.
            duration = Mathf.Clamp(Vector3.Distance(From, To) / 110f, 0.18f, 0.42f);
            transform.position = From;
            tip = new GameObject("PlasmaTrailTip").transform;
            tip.SetParent(transform, false);
            // When a skin projectile attaches, the trail and lines are skipped and glow stays
            // null, so Update only moves the object and turns the tip.
            if (KaisaSkinProjectiles.Attach(tip, Owner, "AA", 1f))
            {
                return;
            }
            PlasmaTrail.Attach(tip, 0.1f, 0.22f, true);
            glow = CombatRing.Line(transform, "PlasmaGlow", 2, 0.15f);
            core = CombatRing.Line(transform, "PlasmaCore", 2, 0.045f);
            glow.useWorldSpace = core.useWorldSpace = true;
            glow.startColor = glow.endColor = new Color(0.65f, 0.15f, 1f, 0.75f);
            core.startColor = core.endColor = new Color(0.95f, 0.8f, 1f, 1f);
        }

        void Update()
        {
            age += Time.deltaTime;
            var progress = Mathf.Clamp01(age / duration);
            var position = Position(progress);
            transform.position = position;
            // A point 0.075 of progress behind gives the tip its heading and the segment its
            // start.
            var before = Position(Mathf.Max(0f, progress - 0.075f));
            if ((position - before).sqrMagnitude > 0.0001f)
            {
                tip.rotation = Quaternion.LookRotation(position - before);
            }
            if (glow) { glow.SetPosition(0, before); glow.SetPosition(1, position); core.SetPosition(0, before); core.SetPosition(1, position); }
            if (progress >= 1f) Destroy(gameObject);
        }
    }

    public class PlasmaTrail : MonoBehaviour
    {
        private Transform target;
        private TrailRenderer trail;
        private float lifetime;
        private bool fading;
        public static void Attach(Transform target, float width, float duration, bool dark = false)
        {
            var trailer = new GameObject("KaisaLingeringTrail");
            // The trail object is not parented, so the trail outlives the shot it followed.
            trailer.transform.position = target.position;
            var follow = trailer.AddComponent<PlasmaTrail>();
            follow.target = target;
            follow.lifetime = duration;
            follow.trail = trailer.AddComponent<TrailRenderer>();
            var line = follow.trail;
            line.sharedMaterial = CombatRing.Material;
            line.time = duration;
            line.minVertexDistance = 0.035f;
            line.widthCurve = AnimationCurve.EaseInOut(0f, width, 1f, 0f);
            line.numCapVertices = 3;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(0.95f, 0.65f, 1f), 0f), new GradientColorKey(new Color(0.45f, 0.08f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) }
            );
            line.colorGradient = gradient;
            if (dark)
            {
                var darkGradient = new Gradient();
                darkGradient.SetKeys(
                    new[] { new GradientColorKey(new Color(0.65f, 0.15f, 1f), 0f), new GradientColorKey(new Color(0.17f, 0.015f, 0.3f), 1f) },
                    new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) }
                );
                line.colorGradient = darkGradient;
            }
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
        }

        void LateUpdate()
        {
            // The fading flag schedules the destroy only once. The extra 0.05 seconds beyond the
            // trail time lets the last vertices fade out.
            if (target) transform.position = target.position;
            else if (!fading) { fading = true; trail.emitting = false; Destroy(gameObject, lifetime + 0.05f); }
        }
    }
}
