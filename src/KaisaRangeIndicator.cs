/*
 * Draws the local player's combat markers: a four-stroke cross on the current primary target, a
 * ring with five petals above a marked enemy, and a motion trail while moving fast. Each component
 * builds its objects lazily or in Awake and re-poses them every LateUpdate; the cross and the
 * petal mark face the camera that CombatRing.CameraFor finds for the viewing body. CombatRing
 * supplies one shared material and a line factory, and each component destroys the objects it
 * created.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace KaisaRoR2{
 public class KaisaTargetVisual:MonoBehaviour{
  /// <summary>
  /// hitTarget and hitUntil hold the flash that Hit starts; for 0.16 s the cross turns white and
  /// shrinks to 92% while it is on that target.
  /// </summary>
  KaisaController owner; LineRenderer[] corners; GameObject root; float hitUntil; HealthComponent hitTarget;
  void Awake(){owner=GetComponent<KaisaController>();}
  public void Hit(HealthComponent target){hitTarget=target;hitUntil=Time.time+.16f;}
  void LateUpdate(){
   // Requiring hasAuthority means only the controlling client ever draws the cross.
   if(!owner||!owner.Body||!owner.Body.hasAuthority||!owner.Body.healthComponent.alive||!Run.instance){Hide();return;}
   HurtBox target=owner.PrimaryTarget();Camera cam=CombatRing.CameraFor(owner.Body);
   if(!target||!cam||owner.AimingR){Hide();return;}
   // Built once on first use; root has no parent, so it is placed in world space and must be
   // destroyed explicitly in OnDestroy.
   if(!root){root=new GameObject("KaisaAutoAttackTarget");corners=new LineRenderer[4];for(int i=0;i<4;i++)corners[i]=CombatRing.Line(root.transform,"TargetCross",2,.055f);} root.SetActive(true);
   Vector3 pos=target.healthComponent.body?target.healthComponent.body.corePosition:target.transform.position;
   // The cross is pulled toward the camera by body radius plus 0.5, capped at 80% of the camera
   // distance; e.g. distance 10 and radius 1 give an offset of min(8, 1.5) = 1.5.
   root.transform.position=pos+(cam.transform.position-pos).normalized*Mathf.Min(Vector3.Distance(cam.transform.position,pos)*.8f,(target.healthComponent.body?target.healthComponent.body.radius:1)+.5f);
   root.transform.rotation=cam.transform.rotation;
   // Size grows 0.012 per metre so the on-screen size stays roughly steady, clamped to 0.25..4; at
   // 50 m it is 0.6.
   float size=Mathf.Clamp(Vector3.Distance(cam.transform.position,pos)*.012f,.25f,4);
   bool hit=hitTarget==target.healthComponent&&Time.time<hitUntil;Color c=hit?Color.white:new Color(.85f,.25f,1);
   size*=hit?.92f:1;
   for(int i=0;i<4;i++){
    // Strokes at 45, 135, 225 and 315 degrees, each running from a quarter of size to full size,
    // form an X with an open centre.
    float a=(45+i*90)*Mathf.Deg2Rad;Vector3 dir=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0);
    corners[i].SetPosition(0,dir*size*.25f);
    corners[i].SetPosition(1,dir*size);corners[i].startWidth=corners[i].endWidth=size*.13f;corners[i].startColor=corners[i].endColor=c;
   }
  }
  void Hide(){if(root)root.SetActive(false);}
  void OnDestroy(){if(root)Destroy(root);}
 }
 public static class CombatRing{
  static Material material;
  /// <summary>
  /// Cached copy of the bundle asset, rebuilt if destroyed; KaisaPlugin.Bundle must be loaded
  /// before first access.
  /// </summary>
  public static Material Material{get{if(!material){material=new Material(KaisaPlugin.Bundle.LoadAsset<Material>("CombatFX"));material.color=Color.white;}return material;}}
  /// <summary>
  /// Returns the scene camera of the first rig following this body, or null, which makes callers
  /// hide their visuals.
  /// </summary>
  public static Camera CameraFor(CharacterBody body){foreach(CameraRigController rig in CameraRigController.readOnlyInstancesList)if(rig&&rig.targetBody==body&&rig.sceneCam)return rig.sceneCam;return null;}
  /// <summary>
  /// Points are in local space, so the line follows its parent's position, rotation and scale.
  /// </summary>
  public static LineRenderer Line(Transform parent,string name,int points,float width){GameObject child=new GameObject(name);child.transform.SetParent(parent,false);LineRenderer line=child.AddComponent<LineRenderer>();line.sharedMaterial=Material;line.useWorldSpace=false;line.positionCount=points;line.startWidth=line.endWidth=width;line.numCapVertices=3;line.numCornerVertices=2;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;return line;}
  /// <summary>
  /// Spreads the points evenly over sweep degrees in the XY plane and needs at least two points;
  /// with 65 points and a 360 sweep the last point lands on the first, closing the circle.
  /// </summary>
  public static void Arc(LineRenderer line,float start,float sweep,float radius){for(int i=0;i<line.positionCount;i++){float angle=(start+sweep*i/(line.positionCount-1))*Mathf.Deg2Rad;line.SetPosition(i,new Vector3(Mathf.Cos(angle)*radius,Mathf.Sin(angle)*radius,0));}}
 }
 public class PlasmaRingVisual:MonoBehaviour{
  HealthComponent health;GameObject root;LineRenderer circle;LineRenderer[] outlines;Renderer[] fills;readonly MaterialPropertyBlock block=new MaterialPropertyBlock();
  static Mesh petal;static Vector3[] contour;
  CharacterBody observer;int count;float expires,changedAt,burstUntil;
  /// <summary>
  /// Only authority bodies may drive the mark. The raw stacks value is compared before clamping to
  /// 0..4, and a change starts the 0.15 s pulse; a fifth petal lights only during a burst.
  /// </summary>
  public void Set(CharacterBody owner,int stacks,float until){if(!owner||!owner.hasAuthority)return;observer=owner;if(stacks!=count)changedAt=Time.time;count=Mathf.Clamp(stacks,0,4);expires=until;}
  /// <summary>
  /// Starts a 0.32 s window in which all five petals light while the mark grows and fades out.
  /// </summary>
  public void Burst(CharacterBody owner){if(!owner||!owner.hasAuthority)return;observer=owner;burstUntil=Time.time+.32f;}
  void Awake(){health=GetComponent<HealthComponent>();}
  static Vector3 Bezier(Vector3 a,Vector3 b,Vector3 c,Vector3 d,float t){float m=1-t;return m*m*m*a+3*m*m*t*b+3*m*t*t*c+t*t*t*d;}
  void CreateVisuals(){
   if(root)return;
   if(!petal){
    // The contour has 33 points: two mirrored 16-segment cubic curves, tip to stem and back,
    // sharing index 16. A fan from the centre vertex over them gives 32 triangles, 96 indices. The
    // mesh is static and shared by all instances.
    contour=new Vector3[33];
    Vector3 tip=new Vector3(0,.27f,0),stem=new Vector3(0,.85f,0);
    for(int i=0;i<=16;i++)contour[i]=Bezier(tip,new Vector3(-.34f,.22f,0),new Vector3(-.12f,.66f,0),stem,i/16f);
    for(int i=1;i<=16;i++)contour[16+i]=Bezier(stem,new Vector3(.12f,.66f,0),new Vector3(.34f,.22f,0),tip,i/16f);
    Vector3[] vertices=new Vector3[34];vertices[0]=new Vector3(0,.48f,0);System.Array.Copy(contour,0,vertices,1,33);
    int[] triangles=new int[96];
    for(int i=0;i<32;i++){triangles[i*3]=0;triangles[i*3+1]=i+1;triangles[i*3+2]=i+2;}
    petal=new Mesh();petal.name="KaisaPlasmaPetal";petal.vertices=vertices;petal.triangles=triangles;
    petal.colors=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(Color.white,vertices.Length));petal.RecalculateBounds();
   }
   root=new GameObject("KaisaFivePetalMark");
   circle=CombatRing.Line(root.transform,"PlasmaCircle",65,.026f);CombatRing.Arc(circle,0,360,1);
   outlines=new LineRenderer[5];fills=new Renderer[5];
   for(int i=0;i<5;i++){
    // Each petal is turned a further 72 degrees clockwise, so five cover the full circle with the
    // first pointing up.
    GameObject child=new GameObject("Petal"+(i+1));child.transform.SetParent(root.transform,false);child.transform.localRotation=Quaternion.Euler(0,0,-72*i);
    MeshFilter filter=child.AddComponent<MeshFilter>();filter.sharedMesh=petal;MeshRenderer renderer=child.AddComponent<MeshRenderer>();
    renderer.sharedMaterial=CombatRing.Material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;fills[i]=renderer;
    outlines[i]=CombatRing.Line(child.transform,"PetalOutline",contour.Length,.026f);outlines[i].SetPositions(contour);
   }
  }
  void Paint(int stacks,float fade,float pulse,bool bursting){
   root.transform.localScale=Vector3.one*pulse;circle.startColor=circle.endColor=new Color(.62f,.14f,.91f,.8f*fade);
   // Lit petals get a bright fill and dark outline; unlit ones get a dim translucent fill and a
   // light outline. During a burst every fill blends 45% toward pale.
   for(int i=0;i<5;i++){bool on=bursting||i<stacks;Color fill=on?new Color(.74f,.2f,1,fade):new Color(.08f,.015f,.15f,.45f*fade);if(bursting)fill=Color.Lerp(fill,new Color(.94f,.62f,1,fade),.45f);KaisaFxGeometry.Tint(fills[i],block,fill);outlines[i].startColor=outlines[i].endColor=on?new Color(.3f,.025f,.5f,fade):new Color(.55f,.15f,.8f,.7f*fade);}
  }
  void LateUpdate(){
   Camera cam=observer?CombatRing.CameraFor(observer):null;bool bursting=Time.time<burstUntil;
   bool visible=health&&health.body&&cam&&((health.alive&&count>0&&Time.time<expires)||bursting);
   if(visible){Vector3 to=health.body.corePosition-cam.transform.position;float distance=to.magnitude;
    // Shown only if the body is in front of the camera and no world geometry blocks the ray short
    // of the body's radius, or the hit collider belongs to this same HealthComponent.
    visible=Vector3.Dot(cam.transform.forward,to)>0&&(!Physics.Raycast(cam.transform.position,to.normalized,out RaycastHit obstruction,Mathf.Max(0,distance-health.body.radius-.05f),LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||obstruction.collider.GetComponentInParent<HealthComponent>()==health);}
   if(!visible){if(root)root.SetActive(false);return;}
   CreateVisuals();root.SetActive(true);
   float dynamicScale=Mathf.Clamp(Vector3.Distance(cam.transform.position,health.body.corePosition)*.013f,.38f,1.2f);
   // Starts at core height plus max(0.6, radius), is raised to the hurtbox collider's top, and
   // then sits dynamicScale + 0.22 above that.
   float feetY=health.body.corePosition.y+Mathf.Max(.6f,health.body.radius);
   Collider bodyCollider=health.body.mainHurtBox?health.body.mainHurtBox.GetComponent<Collider>():null;
   if(bodyCollider)feetY=Mathf.Max(feetY,bodyCollider.bounds.max.y);
   root.transform.position=new Vector3(health.body.corePosition.x,feetY+dynamicScale+.22f,health.body.corePosition.z);
   root.transform.rotation=cam.transform.rotation;
   // With 0.16 s of burst left, burstT is 0.5, pulse is 1.11 and fade is 0.5. Outside a burst, a
   // stack change gives a 1.1 pulse easing to 1 over 0.15 s, and the final second before expiry
   // fades out.
   float burstT=bursting?1-(burstUntil-Time.time)/.32f:0,pulse=bursting?1+burstT*.22f:1+.1f*Mathf.Clamp01(1-(Time.time-changedAt)/.15f);
   Paint(count,bursting?1-burstT:Mathf.Clamp01(expires-Time.time),dynamicScale*pulse,bursting);
  }
  void OnDestroy(){if(root)Destroy(root);}
 }
 /// <summary>
 /// A lazily created single white pixel, recreated if destroyed.
 /// </summary>
 public static class HudPixel{static Texture2D texture;public static Texture2D Texture{get{if(!texture){texture=new Texture2D(1,1,TextureFormat.RGBA32,false);texture.SetPixel(0,0,Color.white);texture.Apply();texture.wrapMode=TextureWrapMode.Clamp;}return texture;}}}
 public class KaisaAfterimages:MonoBehaviour{
  KaisaController owner;TrailRenderer trail;
  void Awake(){
   owner=GetComponent<KaisaController>();
   GameObject child=new GameObject("KaisaEMotionTrail");child.transform.SetParent(transform,false);child.transform.localPosition=Vector3.up*.9f;
   trail=child.AddComponent<TrailRenderer>();trail.time=.38f;trail.minVertexDistance=.04f;trail.widthMultiplier=.18f;trail.numCornerVertices=4;trail.numCapVertices=4;
   // The trail gets its own material copy, so setting its colour leaves the shared material
   // untouched; OnDestroy frees it.
   trail.material=new Material(CombatRing.Material);trail.material.color=new Color(.66f,.22f,1,.75f);
   Gradient gradient=new Gradient();gradient.SetKeys(new GradientColorKey[]{new GradientColorKey(new Color(.82f,.48f,1),0),new GradientColorKey(new Color(.42f,.08f,.9f),1)},new GradientAlphaKey[]{new GradientAlphaKey(.8f,0),new GradientAlphaKey(0,1)});trail.colorGradient=gradient;trail.enabled=false;
  }
  void LateUpdate(){
   if(!owner||!owner.Body||!owner.Body.healthComponent||!owner.Body.healthComponent.alive)return;
   // The trail shows during the Speed buff or while RFlying; after death the early return leaves
   // it in its last state.
   bool moving=owner.Body.HasBuff(KaisaPlugin.Speed)||owner.RFlying;
   if(trail)trail.enabled=moving;
  }
  void OnDestroy(){if(trail){if(trail.material)Destroy(trail.material);Destroy(trail.gameObject);}}
 }
}
