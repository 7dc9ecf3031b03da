/*
 * Implements a plasma skill in three layers. The entity state waits through a short windup, and
 * the server launches one main charge. PlasmaSplitProjectile moves that charge by sphere sweeps
 * and explodes it on the first enemy, wall or at its range limit. The explosion then spawns a fan
 * of shards that share its set of already damaged health components. The geometry helpers decide
 * what counts as behind the impact and how shards spread, while PlasmaSplitVisual,
 * LeagueWFlightVisual and PlasmaSplitBurst only draw.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace KaisaRoR2
{
    // Plasma charge: it travels until it meets an enemy or a wall, explodes there and sends
    // shards into the zone behind the impact.
    public class KaisaPlasmaQ : BaseSkillState
    {
        private KaisaController owner;
        private bool fired;
        private bool refunded;
        private Vector3 aimDirection;

        public override void OnEnter()
        {
            base.OnEnter();
            owner = GetComponent<KaisaController>();
            if (!owner || owner.RFlying)
            {
                // No projectile was ever created, so the stock this entity state paid for
                // is given back. The cooldown stays.
                if (isAuthority) skillLocator.secondary.AddOneStock();
                refunded = true;                             // single exit: the update pops us
                return;
            }

            // Only the authority reads the aim, which reaches other instances through OnSerialize.
            if (isAuthority) aimDirection = GetAimRay().direction;
            owner.Animate("Kaisa_Spell2.anm", 0.55f);
            characterBody.SetAimTimer(1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The launch happens once, 0.25 s into the state, and never after a refund.
            if (!fired && !refunded && fixedAge >= 0.25f && owner)
            {
                fired = true;
                Ray aim = GetAimRay();
                Vector3 direction = aimDirection;
                // A zero, NaN or infinite vector, as on an instance that never received the
                // serialized aim, cannot be normalized into a direction, so the current aim ray is
                // used instead.
                if (float.IsNaN(direction.sqrMagnitude) || float.IsInfinity(direction.sqrMagnitude) || direction.sqrMagnitude < 0.01f)
                    direction = aim.direction;
                direction.Normalize();
                // Only the server creates the real projectile, while every instance plays the
                // sound.
                if (NetworkServer.active) PlasmaSplitProjectile.Launch(owner, aim.origin, direction, null, true, null, Vector3.zero, direction);
                KaisaAudio.W(owner.Body.corePosition, gameObject, owner.Body);
            }
            // Only the authority ends the state, either at once after a refund or when the 0.55 s
            // window runs out.
            if (isAuthority && (refunded || fixedAge >= 0.55f))
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Must write exactly what OnDeserialize reads, after the base data and in the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(aimDirection);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            aimDirection = reader.ReadVector3();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    public static class PlasmaSplitGeometry
    {
        /// <summary>
        /// The explosion radius, the main charge's flight range, and the shard range, which is also
        /// the depth of the rear zone.
        /// </summary>
        public const float BlastRadius = 5f;
        public const float MainRange = 55f;
        public const float ShardRange = 26f;

        /// <summary>
        /// A target counts as behind when it is more than 1 and at most 26 units away and within
        /// about 70 degrees of forward (cosine 0.35). A target 10 units straight ahead gives a dot
        /// of 1 and passes, while one 10 units to the side gives 0 and fails.
        /// </summary>
        public static bool IsBehind(Vector3 impact, Vector3 forward, Vector3 target)
        {
            Vector3 to = target - impact;
            float dist = to.magnitude;
            return dist > 1f && dist <= ShardRange && Vector3.Dot(forward.normalized, to / dist) >= 0.35f;
        }

        public static Vector3 FanDirection(Vector3 forward, int index, int count)
        {
            // For a forward pointing straight up or down, the cross product vanishes and world
            // right is used instead.
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            Vector3 up = Vector3.Cross(forward, side).normalized;
            // Offsets spread evenly from -1 to 1, so 4 shards get -1, -1/3, 1/3 and 1, scaled by
            // 0.65 sideways, while even and odd indices alternate 0.12 up and down.
            float offset = count < 2 ? 0 : (2f * index / (count - 1) - 1f);
            return (forward + side * offset * 0.65f + up * (index % 2 == 0 ? 0.12f : -0.12f)).normalized;
        }
    }

    public class PlasmaSplitProjectile : MonoBehaviour
    {
        public KaisaController Owner;
        public HurtBox Target;
        public Vector3 Direction;
        public bool Main;
        /// <summary>
        /// Explode hands the same set to every shard, so one cast damages each health component at
        /// most once.
        /// </summary>
        private HashSet<HealthComponent> hit;
        /// <summary>
        /// These hold the impact point and charge direction that a shard uses for its rear-zone
        /// tests; the main charge never reads them.
        /// </summary>
        private Vector3 splitOrigin;
        private Vector3 splitForward;
        private float travelled;
        private bool finished;
        /// <summary>
        /// Static counters that limit the diagnostic log to three casts and three impacts.
        /// </summary>
        private static int loggedCasts, loggedHits;

        public static PlasmaSplitProjectile Launch(KaisaController owner, Vector3 origin, Vector3 direction, HurtBox target, bool main, HashSet<HealthComponent> shared, Vector3 impact, Vector3 forward)
        {
            GameObject go = new GameObject(main ? "KaisaPlasmaCharge" : "KaisaPlasmaShard");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(direction);
            PlasmaSplitProjectile p = go.AddComponent<PlasmaSplitProjectile>();
            p.Owner = owner;
            p.Target = target;
            p.Direction = direction;
            p.Main = main;
            p.hit = shared ?? new HashSet<HealthComponent>();
            p.splitOrigin = impact;
            p.splitForward = forward;
            PlasmaSplitVisual.Build(go.transform, main, owner.Body);
            KaisaProjectileSync.Attach(go, (byte)(main ? 1 : 2), owner.Body);
            if (main && loggedCasts++ < 3)
                KaisaPlugin.Instance.Log("KAISA_PLASMA_Q_CAST origin=" + origin + " direction=" + direction + " team=" + owner.Body.teamComponent.teamIndex);
            return p;
        }

        private bool Enemy(HurtBox box)
        {
            // Requires a living health component, an enemy according to the controller, and a team
            // that the owner's team may damage.
            return box && box.healthComponent && box.healthComponent.alive && Owner.IsEnemy(box) &&
                TeamMask.GetUnprotectedTeams(Owner.Body.teamComponent.teamIndex).HasTeam(box.healthComponent.body.teamComponent.teamIndex);
        }

        private void FixedUpdate()
        {
            if (finished) return;
            // The projectile never simulates on clients and disappears once its owner is dead.
            if (!NetworkServer.active || !Owner || !Owner.Body || !Owner.Body.healthComponent || !Owner.Body.healthComponent.alive)
            {
                Destroy(gameObject);
                return;
            }

            // Shards gently curve toward a target already behind the impact. This mutates only
            // server-owned projectile state.
            if (!Main && Target && Enemy(Target) && !hit.Contains(Target.healthComponent) && PlasmaSplitGeometry.IsBehind(splitOrigin, splitForward, Target.transform.position))
            {
                Vector3 desired = (Target.transform.position - transform.position).normalized;
                // The curve is skipped for targets at or behind the plane of the split.
                if (Vector3.Dot(desired, splitForward) > 0.05f)
                    Direction = Vector3.RotateTowards(Direction, desired, 7f * Time.fixedDeltaTime, 0).normalized;
            }
            float range = Main ? PlasmaSplitGeometry.MainRange : PlasmaSplitGeometry.ShardRange;
            // At a 0.02 s step the charge moves 1.092 units and reaches 55 in 51 steps, and a
            // shard moves 0.64 and reaches 26 in 41 steps, with the last step clipped to the
            // range.
            float distance = Mathf.Min((Main ? 54.6f : 32f) * Time.fixedDeltaTime, range - travelled);
            float radius = Main ? 0.48f : 0.2f;
            // Preflight remains a contiguous stationary segment, impassable world geometry stops it,
            // and every solid entity along the segment is considered rather than only the end point.
            Vector3 origin = transform.position;
            // The overlap catches enemies already inside the sphere, which SphereCastAll reports
            // with zero distance and no usable point.
            foreach (Collider cl in Physics.OverlapSphere(origin, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                if (HitEnemy(cl.GetComponent<HurtBox>(), origin)) return;

            IOrderedEnumerable<RaycastHit> swept = Physics.SphereCastAll(origin, radius, Direction, distance,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                .OrderBy(c => c.distance);
            foreach (RaycastHit c in swept)
            {
                HurtBox box = c.collider.GetComponent<HurtBox>();
                if (box)
                {
                    // A hurtbox that is not a new valid enemy, or is outside a shard's rear zone,
                    // does not stop the sweep.
                    if (HitEnemy(box, c.point)) return;
                }
                else if (c.collider.gameObject.layer == LayerIndex.world.intVal)
                {
                    // A zero distance means the sphere began inside the wall, where point is
                    // unusable, so the current position is used, pushed slightly along the normal.
                    if (Main) Explode((c.distance > 0f ? c.point : origin) + c.normal * 0.08f, null);
                    else Finish();
                    return;
                }
            }

            transform.position = origin + Direction * distance;
            transform.rotation = Quaternion.LookRotation(Direction);
            travelled += distance;
            // Reaching the range limit in open air still explodes the charge, while a shard simply
            // disappears.
            if (travelled >= range)
            {
                if (Main) Explode(transform.position, null);
                else Finish();
            }
        }

        private bool HitEnemy(HurtBox box, Vector3 point)
        {
            // Returning false lets the caller keep checking further hits.
            if (!Enemy(box) || hit.Contains(box.healthComponent)) return false;
            if (Main) Explode(point, box);
            else
            {
                // A shard only damages enemies inside the rear zone of the split.
                if (!PlasmaSplitGeometry.IsBehind(splitOrigin, splitForward, box.transform.position)) return false;
                hit.Add(box.healthComponent);
                Owner.Damage(box.healthComponent, 0.8f, 1, point, 0.4f);
                PlasmaSplitVisual.Impact(point, 0.65f);
                KaisaNetwork.Impact(point, 0.65f, true, Owner.Body);
                Finish();
            }
            return true;
        }

        private List<HurtBox> Search(Vector3 position, float radius)
        {
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = position,
                searchDirection = Direction,
                maxDistanceFilter = radius,
                maxAngleFilter = 180f,
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Distance,
                teamMaskFilter = TeamMask.GetUnprotectedTeams(Owner.Body.teamComponent.teamIndex)
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(Owner.gameObject);
            // BullseyeSearch can return several hurtboxes per body, and grouping keeps the first
            // one, which is the nearest because the results are sorted by distance.
            return search.GetResults().Where(Enemy).GroupBy(h => h.healthComponent).Select(g => g.First()).ToList();
        }

        private void Explode(Vector3 point, HurtBox direct)
        {
            if (finished) return;
            finished = true;
            List<HurtBox> victims = Search(point, PlasmaSplitGeometry.BlastRadius);
            // A directly struck enemy that the line-of-sight search missed is still damaged, and
            // it is placed first.
            if (direct && !victims.Any(h => h.healthComponent == direct.healthComponent)) victims.Insert(0, direct);
            foreach (HurtBox h in victims)
                if (h && hit.Add(h.healthComponent)) Owner.Damage(h.healthComponent, 2.8f, 2, point, 0.8f);
            PlasmaSplitVisual.Impact(point, PlasmaSplitGeometry.BlastRadius);
            KaisaNetwork.Impact(point, PlasmaSplitGeometry.BlastRadius, true, Owner.Body);
            KaisaAudio.Plasma(point, gameObject, Owner.Body);

            // Rear candidates are enemies within 26 units that have not been damaged yet and lie
            // behind the blast along the charge direction.
            List<HurtBox> rear = Search(point, PlasmaSplitGeometry.ShardRange)
                .Where(h => !hit.Contains(h.healthComponent) && PlasmaSplitGeometry.IsBehind(point, Direction, h.transform.position)).ToList();
            if (loggedHits++ < 3) KaisaPlugin.Instance.Log("KAISA_PLASMA_Q_IMPACT point=" + point + " victims=" + victims.Count + " rearTargets=" + rear.Count);
            int count = Owner.IsEvolved ? 6 : 4;
            for (int i = 0; i < count; i++)
            {
                // Shards take rear targets in distance order, and extra shards fly without a
                // target along their fan direction.
                HurtBox target = i < rear.Count ? rear[i] : null;
                Vector3 shardDir = PlasmaSplitGeometry.FanDirection(Direction, i, count);
                Launch(Owner, point + Direction * 0.55f, shardDir, target, false, hit, point, Direction);
            }
            // The object lingers for 2 s with renderers hidden and trails and sync stopped, while
            // finished keeps FixedUpdate from moving it or hitting again.
            transform.position = point;
            KaisaSkinProjectiles.StopTrails(transform);
            foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            KaisaProjectileSync sync = GetComponent<KaisaProjectileSync>();
            if (sync) sync.Stop();
            Destroy(gameObject, 2f);
        }

        private void Finish() { finished = true; Destroy(gameObject); }
    }

    public static class PlasmaSplitVisual
    {
        private static AssetBundle leagueBundle;
        private static GameObject leagueProjectile;

        public static void Build(Transform root, bool main, CharacterBody owner = null)
        {
            // A skin-supplied visual replaces the bundled art and the trail entirely, and shards
            // use a third of the main scale.
            if (KaisaSkinProjectiles.Attach(root, owner, "W", main ? 1f : 0.33f)) return;
            if (!leagueProjectile)
            {
                // The bundle and prefab are loaded on demand and cached in static fields, and
                // without them only the trail is drawn.
                if (!leagueBundle) leagueBundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(KaisaPlugin.Instance.Info.Location), "kaisaleaguefx"));
                if (leagueBundle) leagueProjectile = leagueBundle.LoadAsset<GameObject>("LeagueWProjectile");
            }
            if (leagueProjectile)
            {
                GameObject art = Object.Instantiate(leagueProjectile, root, false);
                art.transform.localScale = Vector3.one * (main ? 1f : 0.33f);
                art.AddComponent<LeagueWFlightVisual>();
            }
            PlasmaTrail.Attach(root, main ? 0.24f : 0.1f, main ? 0.28f : 0.2f, false);
        }

        public static void Impact(Vector3 position, float radius)
        {
            GameObject go = new GameObject("KaisaPlasmaExpansion");
            go.transform.position = position;
            PlasmaSplitBurst burst = go.AddComponent<PlasmaSplitBurst>();
            burst.Radius = radius;
        }
    }

    public class LeagueWFlightVisual : MonoBehaviour
    {
        private Transform swirl;
        private void Awake() { swirl = transform.Find("OriginalWSwirl"); }
        /// <summary>
        /// Spins the child named OriginalWSwirl, if it exists, half a turn per second around its
        /// local forward axis.
        /// </summary>
        private void Update() { if (swirl) swirl.Rotate(Vector3.forward, 180f * Time.deltaTime, Space.Self); }
    }

    public class PlasmaSplitBurst : MonoBehaviour
    {
        public float Radius;
        private LineRenderer[] rings;
        private float age;

        private void Start()
        {
            rings = new LineRenderer[3];
            for (int i = 0; i < rings.Length; i++)
            {
                rings[i] = CombatRing.Line(transform, "PlasmaShockwave", 49, 0.15f);
                rings[i].transform.localRotation = i == 0 ? Quaternion.Euler(90, 0, 0) : Quaternion.Euler(0, i == 1 ? 0 : 90, 0);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The burst lasts 0.32 s, and its radius grows with the square root of progress while
            // alpha and width fade linearly. At 0.08 s the fraction is 0.25 and the rings already
            // reach half the radius.
            float fraction = Mathf.Clamp01(age / 0.32f);
            foreach (LineRenderer ring in rings)
            {
                ring.startColor = ring.endColor = new Color(0.88f, 0.38f, 1f, 1f - fraction);
                ring.startWidth = ring.endWidth = Mathf.Lerp(0.18f, 0.02f, fraction);
                CombatRing.Arc(ring, 0, 360, Radius * Mathf.Sqrt(fraction));
            }
            if (fraction >= 1) Destroy(gameObject);
        }
    }
}
