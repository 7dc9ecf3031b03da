/*
 * Two custom message types carry traffic between server and clients. A client asks the server to
 * evolve its body with EvolutionRequest, and the server checks that the sender owns that body
 * before calling TryEvolve. In the other direction, the server broadcasts KaisaVisualMessage for
 * visual events, which pure clients decode and apply by kind. KaisaProjectileSync sits on server
 * projectiles and streams a Spawn, Move updates every 0.05 s sent unreliably, and a single
 * Despawn. Install hooks handler registration to server and client start and also registers at
 * once for instances already running.
 */
using System.Linq;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace KaisaRoR2
{
    /// <summary>Reliable gameplay requests plus visual broadcasts.</summary>
    public static class KaisaNetwork
    {
        /// <summary>
        /// Sender and handler must agree on these message type ids.
        /// </summary>
        const short VisualMessage = 27420;
        const short EvolutionRequest = 27421;
        /// <summary>
        /// Prevents the start and stop events from being subscribed more than once.
        /// </summary>
        static bool installed;
        public static void Install()
        {
            if (installed) return; installed = true;
            // Register handlers whenever the game starts a server or client.
            NetworkManagerSystem.onStartServerGlobal += RegisterServer;
            NetworkManagerSystem.onStartClientGlobal += RegisterClient;
            // Drops client-side projectile replicas when the client shuts down.
            NetworkManagerSystem.onStopClientGlobal += KaisaRemoteProjectile.Clear;
            if (NetworkServer.active) RegisterServer();
            // A client may already be running when this is installed.
            if (NetworkManager.singleton && NetworkManager.singleton.client != null) RegisterClient(NetworkManager.singleton.client);
        }
        static void RegisterServer()
        {
            NetworkServer.RegisterHandler(EvolutionRequest, ReceiveEvolution);
        }
        static void RegisterClient(NetworkClient client) { client.RegisterHandler(VisualMessage, ReceiveVisual); }
        public static NetworkInstanceId Id(GameObject go)
        {
            var networked = go ? go.GetComponent<NetworkIdentity>() : null;
            // Returns Invalid for a null object or one with no NetworkIdentity.
            return networked ? networked.netId : NetworkInstanceId.Invalid;
        }
        public static GameObject Find(NetworkInstanceId id)
        {
            // A host resolves ids through the server's object table; pure clients use ClientScene.
            return NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        }

        public static void RequestEvolution(KaisaController controller)
        {
            // Only the side with authority over the body may ask; a host evolves directly, and a
            // client without a ready connection sends nothing.
            if (!controller || !controller.Body || !controller.Body.hasAuthority) return;
            if (NetworkServer.active) controller.TryEvolve();
            else
            {
                var connection = ClientScene.readyConnection;
                if (connection != null) connection.Send(EvolutionRequest,
                    new KaisaEvolutionRequest { body = Id(controller.gameObject) });
            }
        }

        public static bool OwnsBody(NetworkConnection connection, CharacterBody body)
        {
            // True only when some NetworkUser on that connection currently controls the body, so
            // one client cannot evolve another player's character.
            return connection != null && body && NetworkUser.readOnlyInstancesList.Any(u =>
                u && u.connectionToClient == connection && u.GetCurrentBody() == body);
        }
        static void ReceiveEvolution(NetworkMessage message)
        {
            if (!NetworkServer.active) return;
            // Server authority: independently evaluate the request before
            // changing the body stat or asking clients for the visual.
            var body = message.ReadMessage<KaisaEvolutionRequest>().body;
            var source = Find(body); var controller = source ? source.GetComponent<KaisaController>() : null;
            if (controller && OwnsBody(message.conn, controller.Body)) controller.TryEvolve();
        }
        static void ReceiveVisual(NetworkMessage message)
        {
            // A host already ran the effect locally before broadcasting, so it skips the copy it
            // receives.
            if (NetworkServer.active) return;
            message.ReadMessage<KaisaVisualMessage>().Apply();
        }
        public static void Send(KaisaVisualMessage message, bool unreliable = false)
        {
            if (!NetworkServer.active) return;
            // Projectile snapshots are time-sensitive; a lost reliable retransmit
            // would otherwise stall that channel until its client sends an ACK.
            if (unreliable) NetworkServer.SendByChannelToAll(VisualMessage, message, 1);
            else NetworkServer.SendToAll(VisualMessage, message);
        }
        public static void Impact(Vector3 position, float radius, bool plasma, CharacterBody owner = null)
        {
            // Detail 1 marks a plasma impact and 2 any other hit; Apply picks sound and effect
            // from this byte.
            Send(new KaisaVisualMessage{kind=KaisaVisualMessage.Impact,body=owner?Id(owner.gameObject):NetworkInstanceId.Invalid,position=position,value=radius,detail=(byte)(plasma?1:2)});
        }
        public static void Plasma(CharacterBody owner, HealthComponent target, int count, bool burst)
        {
            Send(new KaisaVisualMessage{kind=KaisaVisualMessage.Plasma,body=Id(owner.gameObject),target=Id(target.gameObject),number=(uint)count,value=6f,detail=(byte)(burst?1:0)});
        }
    }

    /// <summary>
    /// Carries only the body's network id; the server resolves the controller itself.
    /// </summary>
    public class KaisaEvolutionRequest : MessageBase
    {
        public NetworkInstanceId body;
        public override void Serialize(NetworkWriter writer) { writer.Write(body); }
        public override void Deserialize(NetworkReader reader) { body = reader.ReadNetworkId(); }
    }

    public class KaisaVisualMessage : MessageBase
    {
        public const byte Spawn = 1, Move = 2, Despawn = 3, Impact = 4, Plasma = 5,
            Evolution = 6, EvolutionState = 7, Refund = 8, Detonation = 9, Absorption = 10;
        public byte kind, detail; public NetworkInstanceId body, target;
        public uint number; public Vector3 position, direction; public float value;
        /// <summary>
        /// Every field is written whatever the kind, and Deserialize must read them back in this
        /// exact order and type.
        /// </summary>
        public override void Serialize(NetworkWriter w)
        {
            w.Write(kind); w.Write(detail); w.Write(body); w.Write(target); w.Write(number); w.Write(position); w.Write(direction); w.Write(value);
        }
        public override void Deserialize(NetworkReader r)
        {
            kind = r.ReadByte(); detail = r.ReadByte(); body = r.ReadNetworkId(); target = r.ReadNetworkId(); number = r.ReadUInt32();
            position = r.ReadVector3(); direction = r.ReadVector3(); value = r.ReadSingle();
        }
        public void Apply()
        {
            // Detonation, impact and projectile kinds are handled before the owner check, so they
            // still play when the owner cannot be found; the remaining kinds need an owner body on
            // this client and are otherwise dropped.
            if (kind == Detonation)
            {
                var ownerObject = KaisaNetwork.Find(body);
                KaisaDetonation.Spawn(position, value, ownerObject ? ownerObject.GetComponent<CharacterBody>() : null);
                return;
            }
            if (kind==Spawn||kind==Move||kind==Despawn) { KaisaRemoteProjectile.Receive(this); return; }
            // Plasma impacts get a split effect and plasma sound; other hits get a burst, plus a
            // hit sound when detail is 2 and the owner passes KaisaBulletAudio.IsBullet.
            if (kind==Impact)
            {
                if (detail==1) { PlasmaSplitVisual.Impact(position,value);
                    // A temporary object serves as the audio origin and is destroyed two seconds
                    // later.
                    var origin=new GameObject("KaisaRemoteImpactAudio"); origin.transform.position=position;
                    var audioOwnerObject=KaisaNetwork.Find(body); var audioOwner=audioOwnerObject?audioOwnerObject.GetComponent<CharacterBody>():null;
                    KaisaAudio.Plasma(position,origin,audioOwner); Object.Destroy(origin,2f);
                }
                else { Vfx.Burst(position,value); if (detail==2) { var ownerObject=KaisaNetwork.Find(body); var owner=ownerObject?ownerObject.GetComponent<CharacterBody>():null; if (KaisaBulletAudio.IsBullet(owner)) { var origin=new GameObject("KaisaRemoteQHitAudio"); origin.transform.position=position; KaisaAudio.QHit(position,origin,owner); Object.Destroy(origin,2f); } } }
                return;
            }
            var ownerObj = KaisaNetwork.Find(body); var ownerBody = ownerObj ? ownerObj.GetComponent<CharacterBody>() : null; if (!ownerBody) return;
            if (kind==Absorption) { KaisaAbsorption.Spawn(position,ownerBody); return; }
            if (kind == Plasma)
            {
                // Keep the local stack and burst state in lockstep with the server.
                var targetObj = KaisaNetwork.Find(target); var hurtable = targetObj ? targetObj.GetComponent<HealthComponent>() : null;
                if (!hurtable) return;
                // The tracker is added on first use, so a target can receive remote stacks without
                // any earlier local hit.
                var tracker = hurtable.GetComponent<PlasmaTracker>(); if (!tracker) tracker = hurtable.gameObject.AddComponent<PlasmaTracker>();
                tracker.ApplyRemote(ownerBody, (int)number, value, detail!=0); return;
            }
            var controller = ownerBody.GetComponent<KaisaController>(); if (!controller) return;
            // EvolutionState sets the displayed progress and an end time from local time plus a
            // non-negative duration; Refund only acts on the owning client, adding secondary stock
            // for detail 1 and utility stock for detail 2.
            if (kind == Evolution) controller.PlayEvolution();
            else if (kind == EvolutionState) { controller.RemoteEvolutionProgress = (int)number; controller.EvolvingUntil = Time.time + Mathf.Max(0f,value); }
            else if (kind == Refund && ownerBody.hasAuthority) { if (detail==1) ownerBody.skillLocator.secondary.AddOneStock(); else if (detail==2) ownerBody.skillLocator.utility.AddOneStock(); }
        }
    }

    /// <summary>Replicates a server-owned Kai'Sa projectile to clients.</summary>
    public class KaisaProjectileSync : MonoBehaviour
    {
        /// <summary>
        /// Shared counter across all projectiles; the first id is 1, and each id links one
        /// projectile's Spawn, Move and Despawn messages.
        /// </summary>
        static uint nextId;
        /// <summary>
        /// kind travels in the message's detail byte and names the projectile type for the client.
        /// </summary>
        uint id; byte kind; bool ended; float nextSend;
        NetworkInstanceId owner;
        public static void Attach(GameObject go, byte kind, CharacterBody body = null)
        {
            if (!NetworkServer.active) return;
            var sync = go.AddComponent<KaisaProjectileSync>();
            sync.kind = kind; sync.id = ++nextId; sync.owner = body ? KaisaNetwork.Id(body.gameObject) : NetworkInstanceId.Invalid;
            // Spawn is sent at once, and the first Move follows 0.05 s later.
            sync.Send(KaisaVisualMessage.Spawn); sync.nextSend = Time.time + 0.05f;
        }
        void Send(byte operation)
        {
            // Only Move goes out unreliably; Spawn and Despawn stay reliable so a replica is
            // neither missed nor left behind.
            KaisaNetwork.Send(new KaisaVisualMessage{kind=operation,detail=kind,body=owner,number=id,position=transform.position,direction=transform.forward},operation==KaisaVisualMessage.Move);
        }
        void LateUpdate()
        {
            // Runs after this frame's movement, sending position and facing at most every 0.05 s.
            if (!ended && Time.time >= nextSend)
            {
                nextSend = Time.time + 0.05f;
                Send(KaisaVisualMessage.Move);
            }
        }
        /// <summary>
        /// The ended flag ensures a single Despawn, whether Stop is called explicitly or from
        /// OnDestroy.
        /// </summary>
        public void Stop() { if (ended) return; ended = true; Send(KaisaVisualMessage.Despawn); }
        void OnDestroy() { if (NetworkServer.active) Stop(); }
    }
}
