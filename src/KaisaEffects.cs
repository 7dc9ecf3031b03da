/*
 * Adds the audio and visual effects for a character: a sound bank loaded from a file beside the
 * plugin, a violet damage-number colour added by hooking the game's colour lookup, a
 * dash-direction helper, and a shared crystal mesh used by small effect objects. Detonation sound
 * objects and hunger motes are capped by static counters that each object decrements in OnDestroy.
 * A glow component builds tinted copies of the model's skinned meshes, scaled by hunger buff
 * stacks. A screen vignette fades in while the body is evolved, and a skill definition is never
 * ready and never executes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace KaisaRoR2
{
    /// <summary>
    /// The sound bank is loaded lazily by the first Prepare or Post call; all state is static and
    /// only Shutdown clears it.
    /// </summary>
    public static class KaisaBulletAudio
    {
        /// <summary>
        /// requested blocks any retry after an attempt, even a failed one, until Shutdown; ready is
        /// true only after a successful or already-present load.
        /// </summary>
        static bool requested, ready;
        static uint bankId;
        /// <summary>
        /// The attack sequence is shared by Attack and Hit, so the hit variant is derived from the
        /// last attack.
        /// </summary>
        static int attack;
        /// <summary>
        /// Each event name is logged once, on its first post.
        /// </summary>
        static readonly HashSet<string> logged = [];

        public static void Prepare()
        {
            // Returns without setting requested while the engine is not initialized, so a later
            // call can still load the bank.
            if (requested || !AkSoundEngine.IsInitialized()) return;
            requested = true;
            var native = IntPtr.Zero;
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(KaisaPlugin.Instance.Info.Location)!, "KaisaBulletAngel.bnk");
                var data = File.ReadAllBytes(path);
                // The file bytes are copied into unmanaged memory for the pointer-based load, and
                // the finally block frees that buffer whether or not loading succeeded.
                native = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, native, data.Length);
                var result = AkSoundEngine.LoadBankMemoryCopy(native, (uint)data.Length, out bankId);
                // A bank that is already loaded also counts as ready.
                ready = result is AKRESULT.AK_Success or AKRESULT.AK_BankAlreadyLoaded;
                KaisaPlugin.Instance.Log($"KAISA_BULLET_BANK result={result} ready={ready} bytes={data.Length}");
            }
            catch (Exception x) { KaisaPlugin.Instance.Log("KAISA_BULLET_BANK_FAILED " + x.Message); }
            finally { if (native != IntPtr.Zero) Marshal.FreeHGlobal(native); }
        }

        /// <summary>
        /// Only skin index 1 uses these bullet sounds.
        /// </summary>
        public static bool IsBullet(CharacterBody body) => body && body.skinIndex == 1;

        static uint Post(string eventName, GameObject emitter)
        {
            // Calling Prepare here lets the first posted event trigger the bank load; 0 is
            // returned when not ready or when there is no emitter.
            Prepare();
            if (!ready || !emitter) return 0;
            var akObject = emitter.GetComponent<AkGameObj>();
            // Wwise needs an enabled AkGameObj on the emitter, so one is added or re-enabled as
            // needed.
            if (!akObject) akObject = emitter.AddComponent<AkGameObj>();
            if (!akObject.enabled) akObject.enabled = true;
            var id = AkSoundEngine.PostEvent(eventName, emitter);
            if (logged.Add(eventName)) KaisaPlugin.Instance.Log($"KAISA_BULLET_AUDIO event={eventName} playingId={id}");
            // A playing id of 0 means the post failed.
            if (id == 0) KaisaPlugin.Instance.Log("KAISA_BULLET_AUDIO_FAILED event=" + eventName);
            return id;
        }

        /// <summary>
        /// Picks sequence modulo count and then advances the sequence; with sequence 5 and count 4
        /// this gives index 1, suffix "_02", and sequence 6. A count of 1 gives no suffix but still
        /// advances the sequence.
        /// </summary>
        static string Variant(string stem, int count, ref int sequence)
        {
            var index = sequence++ % count;
            return "Play_KaisaBullet_" + stem + (count <= 1 ? "" : "_" + (index + 1).ToString("00"));
        }

        public static uint Attack(CharacterBody owner, GameObject emitter)
        {
            // The Haste buff selects the boosted stem, and both stems advance the same counter.
            return Post(Variant(owner && owner.HasBuff(KaisaPlugin.Haste) ? "AttackBoost" : "Attack", 4, ref attack), emitter);
        }
        /// <summary>
        /// Reads the counter after Attack has advanced it: from 0, Attack plays "_01" and sets the
        /// counter to 1, so Hit plays "_02".
        /// </summary>
        public static uint Hit(CharacterBody owner, GameObject emitter) =>
            Post("Play_KaisaBullet_Hit_" + (attack % 4 + 1).ToString("00"), emitter);

        public static uint Q(GameObject emitter) => Post("Play_KaisaBullet_Q", emitter);
        public static uint QHit(GameObject emitter) => Post("Play_KaisaBullet_QHit", emitter);
        public static uint W(GameObject emitter) => Post("Play_KaisaBullet_W", emitter);
        public static uint WHit(GameObject emitter) => Post("Play_KaisaBullet_WHit", emitter);
        public static uint E(GameObject emitter) => Post("Play_KaisaBullet_E", emitter);
        public static uint R(GameObject emitter) => Post("Play_KaisaBullet_R", emitter);
        public static uint RShield(GameObject emitter) => Post("Play_KaisaBullet_RShield", emitter);
        public static uint Detonate(GameObject emitter) => Post("Play_KaisaBullet_Detonate", emitter);
        public static uint Evolve(GameObject emitter) => Post("Play_KaisaBullet_Evolve", emitter);
        /// <summary>
        /// Returns false whenever Post returned 0, including when the bank is not ready.
        /// </summary>
        public static bool PlayTestEvent(string eventName, GameObject emitter) => Post(eventName, emitter) != 0;

        /// <summary>
        /// Unloads only if a bank is loaded and the engine is still running, then resets every
        /// field so the next Prepare loads again.
        /// </summary>
        public static void Shutdown()
        {
            if (ready && AkSoundEngine.IsInitialized()) AkSoundEngine.UnloadBank(bankId, IntPtr.Zero);
            ready = requested = false;
            bankId = 0;
            attack = 0;
        }
    }

    public static class KaisaDamageColors
    {
        /// <summary>
        /// 250 is cast into the enum as an extra index, and the hook below answers it.
        /// </summary>
        public const DamageColorIndex Index = (DamageColorIndex)250;
        public static readonly Color Violet = new(0.62f, 0.14f, 0.94f);
        static Hook hook;

        public static void Install()
        {
            // Installing twice is a no-op, so only one detour exists at a time.
            if (hook != null) return;
            hook = new(
                typeof(DamageColor).GetMethod(nameof(DamageColor.FindColor), BindingFlags.Static | BindingFlags.Public)!,
                typeof(KaisaDamageColors).GetMethod(nameof(FindColor), BindingFlags.Static | BindingFlags.NonPublic)!);
        }

        /// <summary>
        /// The detour receives the original method as a delegate; every index except Index is
        /// passed through to it unchanged.
        /// </summary>
        static Color FindColor(Func<DamageColorIndex, Color> original, DamageColorIndex index) =>
            index == Index ? Violet : original(index);

        public static void Shutdown()
        {
            // Disposing the hook removes the detour, and clearing the field lets Install run
            // again.
            if (hook != null) { hook.Dispose(); hook = null; }
        }
    }

    public static class KaisaDashGeometry
    {
        /// <summary>
        /// Rejects NaN or infinite vectors and any vector shorter than 0.1, because its squared
        /// length must exceed 0.01.
        /// </summary>
        static bool Valid(Vector3 value)
        {
            var sqr = value.sqrMagnitude;
            return !float.IsNaN(sqr) && !float.IsInfinity(sqr) && sqr > .01f;
        }

        /// <summary>
        /// Chooses move input first, then aim, then fallback, then world forward. Airborne dashes
        /// use that choice as it is. On the ground it is flattened onto the ground plane when it
        /// came from move input, or when it points into the ground.
        /// </summary>
        public static Vector3 Direction(Vector3 move, Vector3 aim, Vector3 fallback,
            bool grounded, Vector3 groundNormal)
        {
            var moveValid = Valid(move);
            var horizontal = moveValid ? move.normalized : Valid(aim) ? aim.normalized : Vector3.zero;
            if (!Valid(horizontal)) horizontal = Valid(fallback) ? fallback.normalized : Vector3.forward;
            if (!grounded) return horizontal;

            // A bad normal is treated as flat ground.
            if (!Valid(groundNormal)) groundNormal = Vector3.up;
            groundNormal.Normalize();
            // A grounded aim that points away from the ground is kept unprojected; on flat ground,
            // an aim tilted 45° downward has a negative dot product and is flattened to
            // horizontal.
            if (moveValid || Vector3.Dot(horizontal, groundNormal) < 0f)
            {
                horizontal = Vector3.ProjectOnPlane(horizontal, groundNormal).normalized;
                // Projecting a vector that is parallel to the normal gives zero, so each fallback
                // is tried in turn until one survives.
                if (!Valid(horizontal)) horizontal = Vector3.ProjectOnPlane(fallback, groundNormal).normalized;
                if (!Valid(horizontal)) horizontal = Vector3.ProjectOnPlane(Vector3.forward, groundNormal).normalized;
                if (!Valid(horizontal)) horizontal = Vector3.ProjectOnPlane(Vector3.right, groundNormal).normalized;
            }
            return horizontal;
        }
    }

    public static class KaisaFxGeometry
    {
        /// <summary>
        /// One octahedron mesh is built on first use and shared by every core object.
        /// </summary>
        static Mesh crystal;

        public static GameObject Core(Transform parent, string name)
        {
            if (!crystal)
            {
                crystal = new Mesh { name = "KaisaPlasmaCrystal" };
                // Six unit axis points joined by eight triangles form a double pyramid, with white
                // vertex colours so that tinting decides the visible colour.
                crystal.vertices = new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
                crystal.triangles = new[]
                {
                    0, 4, 3, 0, 3, 5, 0, 5, 2, 0, 2, 4,
                    1, 3, 4, 1, 5, 3, 1, 2, 5, 1, 4, 2
                };
                crystal.colors = new[]
                {
                    Color.white, Color.white, Color.white, Color.white, Color.white, Color.white
                };
                crystal.RecalculateBounds();
            }
            var value = new GameObject(name);
            value.transform.SetParent(parent, false);
            value.AddComponent<MeshFilter>().sharedMesh = crystal;
            var renderer = value.AddComponent<MeshRenderer>();
            // All cores share one material, so colour is changed through property blocks in Tint.
            renderer.sharedMaterial = CombatRing.Material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return value;
        }

        public static void Tint(Renderer renderer, MaterialPropertyBlock block, Color color)
        {
            // The caller's block is overwritten and reapplied on every call, so one block can be
            // reused per renderer.
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }
    }

    public class KaisaDetonation : MonoBehaviour
    {
        /// <summary>
        /// At most 24 detonation objects exist at once; any spawn beyond that is dropped silently.
        /// </summary>
        const int Limit = 24;
        static int active;
        bool counted;

        public static void Spawn(Vector3 position, float radius, CharacterBody owner = null)
        {
            if (active >= Limit) return;
            var gameObject = new GameObject("KaisaFifthMarkSound")
            {
                transform = { position = position }
            };
            var detonation = gameObject.AddComponent<KaisaDetonation>();
            active++;
            // counted makes OnDestroy decrement only objects that incremented the counter.
            detonation.counted = true;
            KaisaAudio.Detonate(position, gameObject, owner);
            // The object only carries the sound, so it is destroyed after two seconds.
            Destroy(gameObject, 2f);
        }

        void OnDestroy()
        {
            if (counted) active--;
        }
    }

    public class KaisaAbsorption : MonoBehaviour
    {
        static int active;
        CharacterBody target;
        Vector3 from, bend;
        float age, duration;
        bool counted;
        Renderer core;
        MaterialPropertyBlock block = new();

        public static void Spawn(Vector3 origin, CharacterBody body)
        {
            // Spawns are skipped without a body or while 40 motes are alive.
            if (!body || active >= 40) return;
            var gameObject = new GameObject("KaisaHungerAbsorption")
            {
                transform = { position = origin }
            };
            var absorption = gameObject.AddComponent<KaisaAbsorption>();
            absorption.target = body;
            absorption.from = origin;
            // Duration is distance divided by 45, clamped to 0.4–0.85 s: 9 units gives 0.2,
            // clamped up to 0.4, and 45 units gives 1, clamped down to 0.85. The arc height is a
            // tenth of the distance, clamped to 0.4–2.5, so 10 units gives 1.
            absorption.duration = Mathf.Clamp(Vector3.Distance(origin, body.corePosition) / 45f, .4f, .85f);
            absorption.bend = Vector3.up * Mathf.Clamp(Vector3.Distance(origin, body.corePosition) * .1f, .4f, 2.5f);
            absorption.core = KaisaFxGeometry.Core(gameObject.transform, "HungerMote").GetComponent<Renderer>();
            PlasmaTrail.Attach(gameObject.transform, .085f, .2f, false);
            active++;
            absorption.counted = true;
        }

        void Update()
        {
            // The mote disappears as soon as its target dies or is gone.
            if (!target || !target.healthComponent || !target.healthComponent.alive)
            { Destroy(gameObject); return; }
            age += Time.deltaTime;
            var amount = Mathf.Clamp01(age / duration);
            // Squaring the progress makes the mote speed up toward the target, and 4a(1−a) adds an
            // arc that is zero at both ends and reaches the full bend at a = 0.5. The target
            // position is read each frame, so the mote follows a moving body.
            transform.position = Vector3.Lerp(from, target.corePosition, amount * amount) +
                bend * (4f * amount * (1f - amount));
            // Alpha holds at 1 until progress reaches 0.8, then falls linearly; at 0.9 it is 0.5.
            var alpha = Mathf.Clamp01((1f - amount) * 5f);
            core.transform.localScale = new Vector3(.11f, .2f, .11f) * alpha;
            core.transform.Rotate(0f, 240f * Time.deltaTime, 90f * Time.deltaTime);
            KaisaFxGeometry.Tint(core, block, new Color(.8f, .26f, 1f, alpha));
            if (amount >= 1f) Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (counted) active--;
        }
    }

    /// <summary>
    /// Runs late in the frame, after components with lower execution order.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public class KaisaHungerGlow : MonoBehaviour
    {
        CharacterBody body;
        KaisaHunger hunger;
        CharacterModel model;
        float nextUpdate;
        readonly List<Layer> layers = [];
        readonly MaterialPropertyBlock block = new();
        /// <summary>
        /// Mask meshes are cached statically by mesh and texture instance ids, so bodies with the
        /// same mesh and texture share one mask.
        /// </summary>
        static readonly Dictionary<string, Mesh> masks = [];

        public float CurrentStrength { get; private set; }

        /// <summary>
        /// Gives 1.5·(1 − e^(−0.006·stacks)): 0 stacks give 0, 100 stacks give about 0.68, and the
        /// value approaches 1.5. Negative counts are treated as 0.
        /// </summary>
        public static float Strength(int stacks) =>
            1.5f * (1f - Mathf.Exp(-(Math.Max(0, stacks) / 100f) * .6f));

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            hunger = GetComponent<KaisaHunger>();
        }

        /// <summary>
        /// Blits the texture into a 128×128 render texture and reads it back into a CPU texture.
        /// Each vertex is then coloured by its UV sample, using the material's tiling and offset,
        /// on a cloned mesh.
        /// </summary>
        static Mesh Mask(SkinnedMeshRenderer source, Material material)
        {
            var texture = material.mainTexture;
            var key = source.sharedMesh.GetInstanceID() + ":" + texture.GetInstanceID();
            if (masks.TryGetValue(key, out var value)) return value;
            const int size = 128;
            var rendered = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            var readable = new Texture2D(size, size, TextureFormat.RGB24, false);
            try
            {
                Graphics.Blit(texture, rendered);
                RenderTexture.active = rendered;
                readable.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                readable.Apply();
                value = Instantiate(source.sharedMesh);
                value.name = source.sharedMesh.name + "_HungerLightMask";
                var uv = value.uv;
                var colours = new Color[value.vertexCount];
                var scale = material.mainTextureScale;
                var offset = material.mainTextureOffset;
                for (var i = 0; i < colours.Length; i++)
                {
                    // Vertices without a UV entry sample the texel at (0,0).
                    var sample = i < uv.Length ? Vector2.Scale(uv[i], scale) + offset : Vector2.zero;
                    var pixel = readable.GetPixelBilinear(sample.x, sample.y);
                    // Skin tone paints all channels nearly equally; the purple tattoos, scar, and shoes
                    // keep stronger blue and lower green. Keep only that saturated evidence area.
                    var alpha = Mathf.Clamp01((pixel.b - pixel.g * 1.08f) * 5f) * Mathf.Clamp01(pixel.b * 3f);
                    // For a pixel (0.5, 0.3, 0.6), 0.6 − 0.324 = 0.276, times 5 clamps to 1, and
                    // blue times 3 also clamps to 1, so the vertex alpha is 0.55. A skin pixel
                    // such as (0.8, 0.6, 0.55) goes negative and gives 0.
                    colours[i] = new Color(.66f, .08f, 1f, alpha * .55f);
                }
                value.colors = colours;
                masks.Add(key, value);
            }
            finally
            {
                // The previous active render texture is restored and the temporaries are released
                // even if reading or cloning throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rendered);
                Destroy(readable);
            }
            return value;
        }

        void LateUpdate()
        {
            // Work is throttled to once every 0.1 s of game time.
            if (!body || Time.time < nextUpdate) return;
            nextUpdate = Time.time + .1f;
            if (!hunger) hunger = GetComponent<KaisaHunger>();
            // Glow layers are built once, when the model is first found; until then the method
            // returns and tries again on the next tick.
            if (!model)
            {
                var locator = GetComponent<ModelLocator>();
                if (!locator || !locator.modelTransform) return;
                model = locator.modelTransform.GetComponent<CharacterModel>();
                if (!model) return;
                foreach (var item in model.baseRendererInfos)
                {
                    if (item.renderer is not SkinnedMeshRenderer source || !source.sharedMesh ||
                        !item.defaultMaterial || !item.defaultMaterial.mainTexture) continue;
                    var layer = new GameObject("KaisaHungerLight");
                    layer.transform.SetParent(source.transform, false);
                    var glow = layer.AddComponent<SkinnedMeshRenderer>();
                    glow.sharedMesh = Mask(source, item.defaultMaterial);
                    // Sharing the source's bones and bounds makes the glow deform and cull with
                    // the skin it covers.
                    glow.bones = source.bones;
                    glow.rootBone = source.rootBone;
                    glow.sharedMaterial = CombatRing.Material;
                    glow.localBounds = source.localBounds;
                    glow.quality = source.quality;
                    glow.updateWhenOffscreen = true;
                    glow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    glow.receiveShadows = false;
                    layers.Add(new() { Source = source, Glow = glow });
                }
            }
            // Strength stays 0 unless this passive is selected and the body is alive.
            CurrentStrength = hunger && hunger.Selected && body.healthComponent && body.healthComponent.alive
                ? Strength(body.GetBuffCount(KaisaHunger.KillStacks)) : 0f;
            foreach (var item in layers)
            {
                if (!item.Glow || !item.Source) continue;
                // A glow shows only while its source renderer is on and active and the model is
                // fully visible.
                item.Glow.enabled = CurrentStrength > 0f && item.Source.enabled &&
                    item.Source.gameObject.activeInHierarchy &&
                    model.visibility == VisibilityLevel.Visible;
                // Alpha is the strength scaled to 0–1; at 100 stacks it is about 0.45.
                KaisaFxGeometry.Tint(item.Glow, block, new(1f, 1f, 1f, CurrentStrength / 1.5f));
            }
        }

        /// <summary>
        /// The layers are parented under model transforms rather than this object, so they must be
        /// destroyed explicitly.
        /// </summary>
        void OnDestroy()
        {
            foreach (var item in layers)
                if (item.Glow) Destroy(item.Glow.gameObject);
        }

        class Layer
        {
            public SkinnedMeshRenderer Source, Glow;
        }
    }

    public class KaisaEvolutionScreen : MonoBehaviour
    {
        CharacterBody body;
        KaisaController controller;
        float intensity;
        static Texture2D texture;

        public float Intensity => intensity;

        /// <summary>
        /// edge is the larger of the distances from the centre on each axis, from 0 at the centre
        /// to 1 at a border. Alpha is 0 for edge up to 0.55 and smooth-steps to 0.42 at the border;
        /// x = 1 gives 0.42, and x = 0.75 with y = 0.5 gives edge 0.5 and so alpha 0.
        /// </summary>
        public static float EdgeAlpha(float x, float y)
        {
            var edge = Mathf.Max(Mathf.Abs(x * 2f - 1f), Mathf.Abs(y * 2f - 1f));
            return .42f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - .55f) / .45f));
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            controller = GetComponent<KaisaController>();
        }

        void Update()
        {
            var active = controller && controller.IsEvolved && body &&
                body.healthComponent && body.healthComponent.alive;
            // Intensity moves by 2.5 per unscaled second, so a full fade takes 0.4 s and still
            // runs when time scale is zero.
            intensity = Mathf.MoveTowards(intensity, active ? 1 : 0, Time.unscaledDeltaTime * 2.5f);
        }

        void OnGUI()
        {
            // Drawing happens only on repaint events, for the locally controlled body, during a
            // run.
            if (Event.current.type != EventType.Repaint || intensity <= 0f || !body ||
                !KaisaVoice.IsLocal(body) || !Run.instance) return;
            // Show only while this body has its main HUD on screen.
            var visible = false;
            foreach (var hud in HUD.readOnlyInstanceList)
            {
                if (hud && hud.targetBodyObject == gameObject && hud.mainUIPanel &&
                    hud.mainUIPanel.activeInHierarchy) { visible = true; break; }
            }
            if (!visible) return;
            if (!texture)
            {
                // The vignette texture is built once and shared by every instance.
                texture = new(128, 128, TextureFormat.RGBA32, false) { name = "KaisaEvolutionVignette", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var pixels = new Color[128 * 128];
                for (var y = 0; y < 128; y++)
                    for (var x = 0; x < 128; x++)
                        pixels[y * 128 + x] = new(.16f, .015f, .26f, EdgeAlpha(x / 127f, y / 127f));
                texture.SetPixels(pixels);
                // Apply with makeNoLongerReadable uploads the pixels and drops the CPU copy.
                texture.Apply(false, true);
            }
            var restore = GUI.color;
            var depth = GUI.depth;
            // GUI depth and colour are changed only for this draw and are restored afterwards; the
            // colour's alpha carries the fade.
            GUI.depth = 1000;
            GUI.color = new(1f, 1f, 1f, intensity);
            GUI.DrawTexture(new(0f, 0f, Screen.width, Screen.height), texture);
            GUI.color = restore;
            GUI.depth = depth;
        }
    }

    /// <summary>
    /// Both overrides return false, so this skill can never be activated or shown as ready.
    /// </summary>
    public class KaisaPassiveDef : SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot) => false;
        public override bool IsReady(GenericSkill skillSlot) => false;
    }
}
