/*
 * Implements a Risk of Rain 2 character's talent mechanics and their visuals. Enemies collect
 * per-attacker plasma stacks that detonate at five for bonus damage. A manually stepped homing
 * bolt can pierce targets and share stacks with other bolts. An evolution meter fills to 100, and
 * short-lived spheres, lines and shots serve as effects. Optional per-skin projectile prefabs load
 * from a side asset bundle and keep detached trails that fade out, while full-model skins are
 * installed so each SkinDef shows one model and KaisaActiveModel points the CharacterModel's main
 * renderer at whichever model is active. Stack changes and bolt movement run only on the server,
 * and clients mirror stacks through ApplyRemote.
 */
using EntityStates;
using EntityStates.Merc;
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace KaisaRoR2
{
    /// <summary>
    /// Tracks plasma stacks on one victim, with a separate stack for each attacking body so that
    /// different attackers never share a count.
    /// </summary>
    public class PlasmaTracker : MonoBehaviour
    {
        PlasmaRingVisual visual;
        HealthComponent health;
        /// <summary>
        /// Keys are the owner body's GetInstanceID.
        /// </summary>
        readonly Dictionary<int, Stack> counts = new Dictionary<int, Stack>();
        /// <summary>
        /// Until is an expiry time in Time.time seconds, so a stack past it counts as gone even
        /// before Update prunes it.
        /// </summary>
        class Stack { public CharacterBody Owner; public int Count; public float Until; }
        /// <summary>
        /// Add and Refresh read the cached health, so the tracker belongs on an object that carries
        /// a HealthComponent.
        /// </summary>
        void Awake(){health=GetComponent<HealthComponent>(); visual=gameObject.AddComponent<PlasmaRingVisual>();}
        /// <summary>
        /// Returns 0 for a null victim or owner, a victim without a tracker, or an expired stack.
        /// </summary>
        public static int Count(HealthComponent h,CharacterBody owner){if(!h||!owner)return 0;var t=h.GetComponent<PlasmaTracker>();Stack s;return t&&t.counts.TryGetValue(owner.GetInstanceID(),out s)&&s.Until>Time.time?s.Count:0;}
        /// <summary>
        /// Uses the same expiry test as Count, so an entry Update has not yet pruned still reads as
        /// absent.
        /// </summary>
        public static bool Has(HealthComponent h,CharacterBody owner){var t=h.GetComponent<PlasmaTracker>();return t&&t.counts.ContainsKey(owner.GetInstanceID())&&t.counts[owner.GetInstanceID()].Until>Time.time;}
        public void Add(CharacterBody owner,int amount,Vector3 point)
        {
            // Stacks change only on the server, and clients receive the result through
            // KaisaNetwork.Plasma and ApplyRemote.
            if(!NetworkServer.active)return;
            int id=owner.GetInstanceID();
            Stack s;
            // A missing or expired entry is replaced by a fresh zero stack, so stale counts never
            // carry over. Every hit then pushes expiry to six seconds out.
            if(!counts.TryGetValue(id,out s)||s.Until<Time.time)counts[id]=s=new Stack{Owner=owner};
            s.Until=Time.time+6f;
            s.Count+=amount;
            // Only one burst happens per call. For example, 4 stacks plus 2 gives 6, which bursts
            // and leaves 1.
            bool burst=s.Count>=5;
            if(burst)
            {
                s.Count-=5;
                // Bonus from missing health is capped at ten times the owner's damage. For
                // example, with full 1000, current 400 and MissingHealth 0.1 the bonus is 60, and
                // an owner damage of 12 caps it at 120, so 60 stands.
                float missing=Mathf.Min(Mathf.Max(0,health.fullHealth-health.health)*KaisaPlugin.MissingHealth.Value,owner.damage*10);
                // The constant factors multiply to about 1.0154. For example, damage 12 with
                // PlasmaDamage 2 gives (24+60)×1.0154 ≈ 85.3. A proc coefficient of 0 keeps the
                // burst from triggering item effects.
                DamageInfo d=new DamageInfo{attacker=owner.gameObject,damage=(owner.damage*KaisaPlugin.PlasmaDamage.Value+missing)*1.1f/1.3f*1.2f,position=point,procCoefficient=0f,damageColorIndex=KaisaDamageColors.Index};
                // Effect size follows the victim's radius clamped to 0.8–3.5, or 1 when there is
                // no body.
                float size=health.body?Mathf.Clamp(health.body.radius,.8f,3.5f):1f;
                if(visual)visual.Burst(owner);
                KaisaDetonation.Spawn(point,size,owner);
                KaisaNetwork.Send(new KaisaVisualMessage{kind=KaisaVisualMessage.Detonation,body=KaisaNetwork.Id(owner.gameObject),position=point,value=size},false);
                health.TakeDamage(d);
            }
            // Visuals and the network update go out before a zero-count entry is removed, so
            // clients still see the stack cleared.
            if(visual)visual.Set(owner,s.Count,s.Until);
            KaisaNetwork.Plasma(owner,health,s.Count,burst);
            if(s.Count==0)counts.Remove(id);
            // Keeps the buff display in step after every change.
            Refresh();
        }
        /// <summary>
        /// Mirrors the server's state rather than adding to it. A positive count replaces the entry
        /// wholesale, and zero or less removes it.
        /// </summary>
        public void ApplyRemote(CharacterBody owner,int count,float duration,bool burst)
        {
            int id=owner.GetInstanceID();
            if(count>0)counts[id]=new Stack{Owner=owner,Count=count,Until=Time.time+duration};else counts.Remove(id);
            if(visual){visual.Set(owner,count,Time.time+duration);if(burst)visual.Burst(owner);}
        }
        void Update()
        {
            // Keys are copied with ToArray before removal, because removing entries while
            // enumerating the dictionary would throw. Entries are pruned when their owner is
            // destroyed or their time has expired.
            foreach(int id in counts.Where(p=>!p.Value.Owner||p.Value.Until<Time.time).Select(p=>p.Key).ToArray())counts.Remove(id);
            Refresh();
        }
        /// <summary>
        /// The buff count shows the highest stack among all attackers, or 0 when none remain.
        /// </summary>
        void Refresh(){if(NetworkServer.active&&health&&health.body)health.body.SetBuffCount(KaisaPlugin.Plasma.buffIndex,counts.Count>0?counts.Values.Max(s=>s.Count):0);}
    }
    /// <summary>
    /// Server-side projectile moved by hand each physics step with sphere casts, not by the
    /// projectile system.
    /// </summary>
    public class VoidBolt : MonoBehaviour
    {
        /// <summary>
        /// Shared is handed to several bolts, so only the first one to reach a target applies
        /// Stacks and the rest deal damage with zero stacks. A Speed above 50 selects the fast
        /// mode, which has a 0.4 radius, slower turning, proc 1 and a hit sound.
        /// </summary>
        public KaisaController Owner; public HurtBox Target; public Vector3 Direction; public float Speed,Range,Coefficient,Delay; public int Stacks; public bool Pierce; public HashSet<HealthComponent> Shared;
        /// <summary>
        /// Tracks targets this bolt has already damaged, so a piercing bolt hits each one once.
        /// Distance is the total travelled, checked against Range.
        /// </summary>
        readonly HashSet<HealthComponent> hit=new HashSet<HealthComponent>(); float distance;
        void FixedUpdate()
        {
            if(!NetworkServer.active||!Owner||!Owner.Body||!Owner.Body.healthComponent.alive){Destroy(gameObject);return;}
            // While Delay counts down, the bolt sits at the owner's aim origin and does not move
            // or hit.
            if(Delay>0f){Delay-=Time.fixedDeltaTime;transform.position=Owner.Body.inputBank.aimOrigin;return;}
            // Turning is capped per step at 1.5 rad/s in fast mode and 9 rad/s otherwise, which is
            // 0.03 or 0.18 rad at a 0.02 s step. With no live target the bolt flies straight.
            if(Target&&Target.healthComponent&&Target.healthComponent.alive)Direction=Vector3.RotateTowards(Direction,(Target.transform.position-transform.position).normalized,(Speed>50f?1.5f:9f)*Time.fixedDeltaTime,0f);
            transform.rotation=Quaternion.LookRotation(Direction);
            float step=Speed*Time.fixedDeltaTime;
            // The cast covers exactly this step's travel. Sorting by distance handles the nearest
            // contact first, so a wall in front stops the bolt before anything behind it.
            foreach(var hit in UnityEngine.Physics.SphereCastAll(transform.position,Speed>50f?.4f:.2f,Direction,step,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance))
            {
                // A zero distance means the collider overlapped at the cast start, where Unity
                // reports no useful point, so the bolt's position is used.
                HurtBox box=hit.collider.GetComponent<HurtBox>();Vector3 point=hit.distance>0f?hit.point:transform.position;
                // Allies and targets already hit are skipped. A non-piercing bolt is destroyed on
                // its first enemy.
                if(box){if(!Owner.IsEnemy(box)||this.hit.Contains(box.healthComponent))continue;this.hit.Add(box.healthComponent);int stacks=Stacks;if(Shared!=null&&!Shared.Add(box.healthComponent))stacks=0;Owner.Damage(box.healthComponent,Coefficient,stacks,point,Speed>50f?1f:.2f);Vfx.Burst(point,.4f);KaisaNetwork.Impact(point,.4f,false,Owner.Body);if(Speed>50f)KaisaAudio.QHit(point,gameObject,Owner.Body);if(!Pierce){Destroy(gameObject);return;}}
                else if(hit.collider.gameObject.layer==LayerIndex.world.intVal){Destroy(gameObject);return;}
            }
            // The bolt moves after the cast, and once the accumulated distance reaches Range it is
            // destroyed.
            transform.position+=Direction*step;distance+=step;if(distance>=Range)Destroy(gameObject);
        }
    }
    /// <summary>
    /// Progress is clamped to 0–100, and negative amounts add nothing. Consume resets progress only
    /// when it is full.
    /// </summary>
    public class EvolutionStorage : MonoBehaviour { public int Progress; public bool Charged =>Progress>=100; public void AddProgress(int amount){Progress=Mathf.Min(100,Progress+Mathf.Max(0,amount));} public void Consume(){if(Charged)Progress=0;} }
    public class DisplayAnimation : MonoBehaviour
    {
        void OnEnable()
        {
            var a=GetComponentInChildren<Animation>();
            // The clip plays only when the model's Animation actually contains it.
            if(a && a["Idle1_Base"]!=null)a.Play("Idle1_Base");
        }
    }
    public static class Vfx
    {
        static Material material;
        /// <summary>
        /// Makes one violet copy of the effect material on first use and makes it again if it has
        /// been destroyed, and every effect shares it.
        /// </summary>
        public static Material Material { get {
                if(!material){
                    material=new Material(KaisaPlugin.EffectMaterial); material.color=KaisaPlugin.Violet; }
                return material;} }
        public static void Shot(Vector3 a,Vector3 b,CharacterBody owner=null){GameObject o=new GameObject("KaisaPlasmaShot");var v=o.AddComponent<PlasmaShotVisual>();v.From=a;v.To=b;v.Owner=owner;}
        public static void Line(Vector3 a,Vector3 b,float width,float life)
        {
            GameObject o=new GameObject("VoidTrail");LineRenderer l=o.AddComponent<LineRenderer>();
            // The line tapers to a quarter of its start width and is destroyed after life seconds.
            l.material=Material;l.positionCount=2;l.SetPosition(0,a);l.SetPosition(1,b);l.startWidth=width;l.endWidth=width*.25f;UnityEngine.Object.Destroy(o,life);
        }
        public static void Burst(Vector3 p,float size)
        {
            GameObject o=GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the flash never blocks bolts or bodies. The sphere lasts
            // 0.12 s.
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());o.transform.position=p;
            o.transform.localScale=Vector3.one*size;
            o.GetComponent<Renderer>().material=Material;
            UnityEngine.Object.Destroy(o,.12f);
        }
    }
    public static class KaisaSkinProjectiles
    {
        /// <summary>
        /// Maps a body's skin index to the number used in bundle asset names. Indices past the
        /// table fall back to 0.
        /// </summary>
        static readonly int[] skinIds={0,1,29,14,15,16,17,26,27,39,40,48,59,69,70,71};
        static AssetBundle bundle;
        static bool attempted;
        static readonly Dictionary<string,GameObject> prefabs=new Dictionary<string,GameObject>();

        public static int SkinId(CharacterBody body)
        {
            // A null body counts as skin index 0.
            uint index=body?body.skinIndex:0;
            return index<skinIds.Length?skinIds[index]:0;
        }

        public static GameObject Prefab(int skinId,string role)
        {
            // The bundle is tried once. If the file is absent, bundle stays null and every later
            // lookup returns null.
            if(!attempted)
            {
                attempted=true;
                string path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(KaisaPlugin.Instance.Info.Location),"kaisaskinfx");
                if(System.IO.File.Exists(path))bundle=AssetBundle.LoadFromFile(path);
                if(bundle)KaisaPlugin.Instance.Log("KAISA_NATIVE_SKIN_FX_READY assets="+bundle.GetAllAssetNames().Length);
            }
            string asset="LeagueSkin"+skinId+role;
            GameObject loaded;
            // Null results are cached too, so a missing asset is never searched for again.
            if(prefabs.TryGetValue(asset,out loaded))return loaded;
            loaded=bundle?bundle.LoadAsset<GameObject>(asset):null;
            prefabs[asset]=loaded;
            return loaded;
        }

        public static bool Attach(Transform root,CharacterBody body,string role,float size)
        {
            return Attach(root,SkinId(body),role,size);
        }

        /// <summary>
        /// Returns false when no prefab exists, which lets callers fall back to their own visuals.
        /// </summary>
        public static bool Attach(Transform root,int skinId,string role,float size)
        {
            GameObject prefab=Prefab(skinId,role);
            if(!prefab)return false;
            GameObject instance=UnityEngine.Object.Instantiate(prefab,root,false);
            instance.name=prefab.name;
            instance.transform.localScale=Vector3.one*size;
            instance.AddComponent<KaisaSkinProjectileMotion>();
            // The lingering trail child is moved to world space so it can outlive the projectile.
            // KaisaNativeTrail follows the root, and the handle on the root lets StopTrails find
            // it.
            var source=instance.transform.Find("LingeringNativeTrails");
            if(source)
            {
                source.SetParent(null,true);
                KaisaNativeTrail trail=source.gameObject.AddComponent<KaisaNativeTrail>();
                trail.Target=root;
                KaisaNativeTrailHandle handle=root.gameObject.AddComponent<KaisaNativeTrailHandle>();
                handle.Trail=trail;
                foreach(ParticleSystem particles in source.GetComponentsInChildren<ParticleSystem>())particles.Play();
                // Trails are cleared before emitting so they do not streak from the prefab's
                // origin to the spawn point.
                foreach(TrailRenderer trailRenderer in source.GetComponentsInChildren<TrailRenderer>()){trailRenderer.Clear();trailRenderer.emitting=true;}
            }
            return true;
        }

        public static void StopTrails(Transform root)
        {
            // Call this before destroying the root so detached trails fade instead of stopping
            // abruptly.
            foreach(KaisaNativeTrailHandle handle in root.GetComponents<KaisaNativeTrailHandle>()){if(handle.Trail)handle.Trail.StopEmitting();}
        }
    }
    public class KaisaNativeTrailHandle:MonoBehaviour
    {
        public KaisaNativeTrail Trail;
    }

    public class KaisaNativeTrail:MonoBehaviour
    {
        public Transform Target;
        bool fading;

        public void StopEmitting()
        {
            // Repeated calls do nothing once fading has begun.
            if(fading)return;
            fading=true;
            Target=null;
            // StopEmitting leaves live particles to finish, and the object is destroyed 0.4 s
            // later.
            foreach(ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())particles.Stop(false,ParticleSystemStopBehavior.StopEmitting);
            foreach(TrailRenderer trail in GetComponentsInChildren<TrailRenderer>())trail.emitting=false;
            Destroy(gameObject,0.4f);
        }

        void LateUpdate()
        {
            // When the followed root is destroyed, the trail starts fading by itself.
            if(Target)
            {
                transform.position=Target.position;
                transform.rotation=Target.rotation;
            }
            else if(!fading)
                StopEmitting();
        }
    }

    /// <summary>
    /// Animates sprite-sheet materials and spins ring meshes on an attached skin projectile.
    /// </summary>
    public class KaisaSkinProjectileMotion : MonoBehaviour
    {
        float age;
        readonly List<Material> sheets=new List<Material>();
        readonly List<Transform> rings=new List<Transform>();

        void Start()
        {
            foreach(MeshRenderer mesh in GetComponentsInChildren<MeshRenderer>())
            {
                Vector2 scale=mesh.sharedMaterial.mainTextureScale;
                // A texture scale below 0.99 on either axis marks a sprite sheet. mesh.material
                // makes a per-renderer copy, which OnDestroy destroys.
                if(scale.x<0.99f||scale.y<0.99f)sheets.Add(mesh.material);
                if(mesh.name.IndexOf("Ring",StringComparison.OrdinalIgnoreCase)>=0)rings.Add(mesh.transform);
            }
        }

        void Update()
        {
            age+=Time.deltaTime;
            foreach(Material material in sheets)
            {
                Vector2 scale=material.mainTextureScale;
                // For example, a scale of (0.25, 0.5) gives 4 columns and 2 rows, so 8 frames at
                // 18 fps. Frame 5 is column 1, row 1, with offset (0.25, 0), because rows are
                // counted down from the top of the texture.
                int columns=Mathf.RoundToInt(1f/scale.x),rows=Mathf.RoundToInt(1f/scale.y);
                int frame=Mathf.FloorToInt(age*18f)%(columns*rows);
                material.mainTextureOffset=new Vector2((frame%columns)*scale.x,1f-scale.y-(frame/columns)*scale.y);
            }
            // Rings spin at 150 degrees per second about their local z axis.
            foreach(Transform ring in rings)ring.Rotate(Vector3.forward,150f*Time.deltaTime,Space.Self);
        }

        void OnDestroy()
        {
            foreach(Material sheet in sheets)Destroy(sheet);
        }
    }
    public static class KaisaSkins
    {
        /// <summary>
        /// The four arrays are read in parallel by index and must match assets.Length.
        /// </summary>
        static readonly string[] assets={"KaisaModel","KaisaBulletAngelModel","KaisaLagoonDragonModel","KaisaKDAModel","KaisaKDAAllOutPrestigeModel","KaisaIGModel","KaisaArcadeModel","KaisaKDAAllOutModel","KaisaKDAAllOutPrestige2022Model","KaisaKDAPrestige2022Model","KaisaStarGuardianModel","KaisaInkshadowModel","KaisaHeavenscaleModel","KaisaDarkStarModel","KaisaRisenLegendModel","KaisaImmortalizedLegendModel"};
        static readonly string[] names={"KaisaDefault","KaisaBulletAngel","KaisaLagoonDragon","KaisaKDA","KaisaKDAAllOutPrestige","KaisaIG","KaisaArcade","KaisaKDAAllOut","KaisaKDAAllOutPrestige2022","KaisaKDAPrestige2022","KaisaStarGuardian","KaisaInkshadow","KaisaHeavenscale","KaisaDarkStar","KaisaRisenLegend","KaisaImmortalizedLegend"};
        static readonly string[] tokens={"KAISA_NAME","KAISA_SKIN_BULLET","KAISA_SKIN_LAGOON","KAISA_SKIN_KDA","KAISA_SKIN_KDA_ALL_OUT_PRESTIGE","KAISA_SKIN_IG","KAISA_SKIN_ARCADE","KAISA_SKIN_KDA_ALL_OUT","KAISA_SKIN_PRESTIGE_KDA_ALL_OUT","KAISA_SKIN_KDA_PRESTIGE_2022","KAISA_SKIN_STAR_GUARDIAN","KAISA_SKIN_INKSHADOW","KAISA_SKIN_HEAVENSCALE","KAISA_SKIN_DARK_STAR","KAISA_SKIN_RISEN_LEGEND","KAISA_SKIN_IMMORTALIZED_LEGEND"};
        static readonly string[] icons={"Passive","Passive","Passive","SkinKDA","SkinKDAAllOutPrestige","SkinIG","SkinArcade","SkinKDAAllOut","SkinKDAAllOutPrestige2022","SkinKDAPrestige2022","SkinStarGuardian","SkinInkshadow","SkinHeavenscale","SkinDarkStar","SkinRisenLegend","SkinImmortalizedLegend"};
        /// <summary>
        /// Instantiates every full model under parent at once and gathers all their renderers as
        /// shared base renderer infos. It then creates one SkinDef per model that activates only
        /// that model. The display flag chooses the animation component and prefixes skin names
        /// with "Display".
        /// </summary>
        public static void Install(GameObject root,CharacterModel model,Transform parent,bool display)
        {
            var visuals=new GameObject[assets.Length];
            for(int i=0;i<assets.Length;i++)
            {
                GameObject asset=KaisaPlugin.Bundle.LoadAsset<GameObject>(assets[i]);
                // A missing model throws instead of being skipped, which keeps every index lined
                // up with the other arrays.
                if(!asset)throw new Exception("Missing full skin model: "+assets[i]);
                var visual=UnityEngine.Object.Instantiate(asset,parent);
                visual.name=names[i];
                visual.transform.localPosition=Vector3.zero;
                visual.transform.localRotation=Quaternion.identity;
                visual.transform.localScale=Vector3.one;
                if(display)visual.AddComponent<DisplayAnimation>();
                else visual.AddComponent<KaisaAnimation>();
                visuals[i]=visual;
            }

            var renderers=visuals.SelectMany(v=>v.GetComponentsInChildren<Renderer>(true)).ToArray();
            foreach(var renderer in renderers)
            {
                // Each renderer must have exactly one textured material.
                if(renderer.sharedMaterials.Length!=1||!renderer.sharedMaterial||!renderer.sharedMaterial.mainTexture)
                    throw new Exception("Skin renderer must have one matching textured material: "+renderer.name);
            }
            var infos=renderers.Select(r=>new CharacterModel.RendererInfo
            {
                renderer=r,
                defaultMaterial=r.sharedMaterial,
                defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On
            }).ToArray();
            model.baseRendererInfos=infos;
            KaisaActiveModel.SetMainRenderer(model,visuals[0]);

            var controller=root.GetComponent<ModelSkinController>();
            if(!controller)controller=root.AddComponent<ModelSkinController>();
            var skins=new SkinDef[visuals.Length];
            for(int i=0;i<visuals.Length;i++)
            {
                // The lambda captures this copy, not the shared loop variable, so each skin
                // activates its own model.
                int selected=i;
                string skinName=(display?"Display":"")+names[i];
                var skin=R2API.Skins.CreateNewSkinDef(new R2API.SkinDefInfo
                {
                    Name=skinName,
                    NameToken=tokens[i],
                    RootObject=root,
                    BaseSkins=new SkinDef[0],
                    Icon=KaisaPlugin.Icon(icons[i]),
                    RendererInfos=infos,
                    MeshReplacements=new SkinDef.MeshReplacement[0],
                    GameObjectActivations=visuals.Select((v,index)=>new SkinDef.GameObjectActivation{gameObject=v,shouldActivate=index==selected}).ToArray(),
                    ProjectileGhostReplacements=new SkinDef.ProjectileGhostReplacement[0],
                    MinionSkinReplacements=new SkinDef.MinionSkinReplacement[0]
                });
                skin.name=skinName;
                skins[i]=skin;
            }
            controller.skins=skins;
            // Only the default model starts active, which matches skin 0.
            for(int i=0;i<visuals.Length;i++)visuals[i].SetActive(i==0);
            var visibility=root.AddComponent<KaisaActiveModel>();
            visibility.Model=model;
            visibility.Visuals=visuals;
            KaisaPlugin.Instance.Log("KAISA_SKINS_CHECK "+(display?"display":"body")+" fullModels="+visuals.Length+" renderers="+renderers.Length);
        }
    }
    /// <summary>
    /// Whenever a different model becomes active, this points CharacterModel's main skinned mesh
    /// renderer at it.
    /// </summary>
    public class KaisaActiveModel:MonoBehaviour
    {
        public CharacterModel Model;
        public GameObject[] Visuals;
        GameObject current;
        /// <summary>
        /// If the field is not found, SetMainRenderer does nothing.
        /// </summary>
        static readonly System.Reflection.FieldInfo mainRenderer=typeof(CharacterModel).GetField("mainSkinnedMeshRenderer",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
        public static void SetMainRenderer(CharacterModel model,GameObject visual)
        {
            if(mainRenderer!=null)mainRenderer.SetValue(model,visual.GetComponentInChildren<SkinnedMeshRenderer>());
        }
        void LateUpdate()
        {
            if(!Model||Visuals==null)return;
            foreach(GameObject visual in Visuals)
            {
                // Switches to the first active model that differs from the current one, at most
                // once per frame.
                if(visual&&visual.activeInHierarchy&&visual!=current)
                {
                    current=visual;
                    SetMainRenderer(Model,visual);
                    KaisaPlugin.Instance.Log("KAISA_ACTIVE_MODEL "+visual.name);
                    return;
                }
            }
        }
    }
}
