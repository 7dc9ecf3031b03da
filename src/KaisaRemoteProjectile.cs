/*
 * Keeps a static registry of ghost objects keyed by the message number, and Receive routes every
 * visual message through it. A despawn destroys and forgets the entry, a spawn builds the visual
 * once per number, and any other kind only updates a ghost that already exists. Spawns and updates
 * both finish by storing a new destination, a timestamp and a facing, which Update then eases
 * toward every frame. OnDestroy removes an entry only while it still points at the dying instance,
 * so the despawn path, Clear and the timeout all leave the registry consistent.
 */
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KaisaRoR2
{
    // A lightweight ghost of a plasma projectile that exists only on the other players' screens: it
    // follows the points the owner sends, meets the others halfway, and vanishes on a message.
    // It carries no game logic, so destroying it cannot deal damage more than once.
    public class KaisaRemoteProjectile : MonoBehaviour
    {
        /// <summary>
        /// Shared by all ghosts on this client, with at most one live ghost per number.
        /// </summary>
        private static readonly Dictionary<uint, KaisaRemoteProjectile> live = new Dictionary<uint, KaisaRemoteProjectile>();

        public static int Count { get { return live.Count; } }

        public static void Receive(KaisaVisualMessage message)
        {
            if (message.kind == KaisaVisualMessage.Despawn)
            {
                KaisaRemoteProjectile gone;
                // The Unity truthiness check skips objects that are already destroyed, and the
                // entry is removed either way so a stale one never lingers.
                if (live.TryGetValue(message.number, out gone) && gone) Destroy(gone.gameObject);
                live.Remove(message.number);
                return;
            }

            KaisaRemoteProjectile pr;
            if (message.kind == KaisaVisualMessage.Spawn)
            {
                // A repeated spawn for a known number is ignored, so duplicates cannot build a
                // second ghost or overwrite the slot.
                if (live.ContainsKey(message.number)) return;

                GameObject link = KaisaNetwork.Find(message.body);
                CharacterBody owner = link ? link.GetComponent<CharacterBody>() : null;
                GameObject root;
                // Detail 0 uses the skin's Q visual, or falls back to a stretched sphere with a
                // trail, while any other detail uses the split visual, with 1 choosing the
                // main-charge look.
                if (message.detail == 0)
                {
                    root = new GameObject();
                    root.transform.position = message.position;
                    // Directions shorter than 0.1 units are skipped because LookRotation on a
                    // near-zero vector gives no usable facing.
                    if (message.direction.sqrMagnitude > 0.01f)
                        root.transform.rotation = Quaternion.LookRotation(message.direction);
                    if (!KaisaSkinProjectiles.Attach(root.transform, owner, "Q", 1f))
                    {
                        GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        // The collider is removed so the purely visual sphere cannot take part in
                        // physics.
                        Destroy(shard.GetComponent<Collider>());
                        shard.transform.SetParent(root.transform, false);
                        shard.transform.localScale = new Vector3(0.14f, 0.14f, 0.85f);
                        shard.GetComponent<Renderer>().sharedMaterial = Vfx.Material;
                        PlasmaTrail.Attach(root.transform, 0.18f, 0.3f, false);
                    }
                }
                else
                {
                    root = new GameObject();
                    root.transform.position = message.position;
                    if (message.direction.sqrMagnitude > 0.01f)
                        root.transform.rotation = Quaternion.LookRotation(message.direction);
                    PlasmaSplitVisual.Build(root.transform, message.detail == 1, owner);
                }
                root.name = "KaisaRemoteProjectile";
                root.transform.position = message.position;
                pr = root.AddComponent<KaisaRemoteProjectile>();
                pr.id = message.number;
                live[message.number] = pr;
            }
            else
            {
                // Updates for unknown or destroyed numbers, such as ones arriving after a despawn,
                // are dropped.
                if (!live.TryGetValue(message.number, out pr) || !pr) return;
            }

            pr.destination = message.position;
            pr.received = Time.time;
            if (message.direction.sqrMagnitude > 0.01f) pr.transform.rotation = Quaternion.LookRotation(message.direction);
        }

        public static void Clear()
        {
            // The registry is emptied right after, so the OnDestroy calls that follow find nothing
            // to remove.
            foreach (KaisaRemoteProjectile pr in live.Values.ToArray()) if (pr) Destroy(pr.gameObject);
            live.Clear();
        }

        private uint id;
        private Vector3 destination;
        private float received;

        // The motion is continuous between messages, so the ghost never stutters.
        private void Update()
        {
            // With a factor of deltaTime × 30, a 60 fps frame closes about half the remaining gap
            // (0.0167 × 30 ≈ 0.5), and any frame of 1/30 s or longer snaps straight to the
            // destination.
            transform.position = Vector3.Lerp(transform.position, destination, Mathf.Clamp01(Time.deltaTime * 30f));

            // Belt and braces: if the destruction message is ever late, the ghost still goes.
            if (Time.time - received > 5f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            KaisaRemoteProjectile stored;
            // The identity check stops a ghost destroyed late from removing a newer ghost
            // registered under the same number.
            if (live.TryGetValue(id, out stored) && stored == this) live.Remove(id);
        }
    }
}
