/*
 * Exercises Kai'Sa networking with a host and one joined client in the shared World. One test
 * sends every visual message kind and checks its effect right after sending. Another drives a
 * remote client's primary skill and checks the damage numbers it produces. The last checks that an
 * evolution request naming another player's body is refused, while the client's own key press
 * evolves only its body. Join and Send keep the setup and message building short, and each test
 * begins by restarting the run through World.
 */
using System;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace KaisaRoR2.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// World.Start also stops any previous remote peer, so each call yields a fresh host body
        /// plus a newly joined client, with one frame stepped before both are returned.
        /// </summary>
        static (CharacterBody host, CharacterBody client) Join()
        {
            var host = World.Start();
            var client = NetworkManagerSystem.Join().GetCurrentBody();
            World.Wait(World.Frame);
            return (host, client);
        }

        /// <summary>
        /// Only kind is set here; the callback fills just the fields that kind uses, and every
        /// other field keeps its default before KaisaNetwork.Send is called.
        /// </summary>
        static void Send(byte kind, Action<KaisaVisualMessage> fill)
        {
            var message = new KaisaVisualMessage { kind = kind };
            fill(message);
            KaisaNetwork.Send(message);
        }

        [Fact]
        public void EachVisualMessageKindReachesTheClientAndApplies()
        {
            var (host, client) = Join();
            var monster = World.Monster(0, 0, 10, 500);
            var hostId = KaisaNetwork.Id(host.gameObject); var clientId = KaisaNetwork.Id(client.gameObject);
            // Number 900 serves as the shared id that the later Move and Despawn messages use to
            // address this same projectile; the count is checked with no wait after sending.
            Send(KaisaVisualMessage.Spawn, m => { m.number = 900; m.position = Vector3.up; m.body = hostId; });
            Assert.Equal(1, KaisaRemoteProjectile.Count);
            Send(KaisaVisualMessage.Move, m => { m.number = 900; m.position = new Vector3(0, 1, 5); });
            // Half a second is 30 stepped frames, enough for the remote projectile to reach z 5 to
            // one decimal place.
            World.Wait(.5f);
            Assert.Equal(5f, World.Find("KaisaRemoteProjectile").transform.position.z, 1);
            Send(KaisaVisualMessage.Despawn, m => m.number = 900);
            // Unlike spawning, despawning is only checked after a frame has been stepped.
            World.Wait(World.Frame);
            Assert.Equal(0, KaisaRemoteProjectile.Count);
            Send(KaisaVisualMessage.Impact, m => { m.position = Vector3.one; m.value = 5; m.detail = 1; m.body = hostId; });
            Assert.NotNull(World.Find("KaisaPlasmaExpansion"));
            // The plasma message names the host as source and the monster as target, and the
            // tracker count must equal the message's number, 3.
            Send(KaisaVisualMessage.Plasma, m => { m.body = hostId; m.target = KaisaNetwork.Id(monster.gameObject); m.number = 3; m.value = 6; });
            Assert.Equal(3, PlasmaTracker.Count(monster.healthComponent, host));
            Send(KaisaVisualMessage.Evolution, m => m.body = hostId);
            World.Wait(World.Frame);
            Assert.Equal("Evolve", host.modelLocator.modelTransform.GetComponentInChildren<Animation>().sampledClip);
            // Evolution state addressed to the client body must surface its number, 40, as
            // RemoteEvolutionProgress.
            Send(KaisaVisualMessage.EvolutionState, m => { m.body = clientId; m.number = 40; m.value = 5; });
            Assert.Equal(40, client.GetComponent<KaisaController>().RemoteEvolutionProgress);
            // Stock is zeroed first so that a refund with detail 1 shows up as exactly one charge.
            client.skillLocator.secondary.stock = 0;
            Send(KaisaVisualMessage.Refund, m => { m.body = clientId; m.detail = 1; });
            Assert.Equal(1, client.skillLocator.secondary.stock);
            Send(KaisaVisualMessage.Detonation, m => { m.body = hostId; m.position = Vector3.one; m.value = 1; });
            Assert.NotNull(World.Find("KaisaFifthMarkSound"));
            Send(KaisaVisualMessage.Absorption, m => { m.body = clientId; m.position = Vector3.one; });
            Assert.NotNull(World.Find("KaisaHungerAbsorption"));
        }

        [Fact]
        public void ClientSkillStatesReachTheServerWhichDealsTheDamage()
        {
            var (_, client) = Join();
            var monster = World.Monster(2, 0, 20, 500);
            // Five primary presses are each made as the remote peer, 0.7 s apart. The test expects
            // six damage numbers, the first being 13.2 to three places, and no Plasma stacks left
            // on the monster.
            for (var i = 0; i < 5; i++) NetworkPeer.As(NetworkPeer.Remote, () => { World.Press(client, 0); World.Wait(.7f); });
            var damage = World.Damage(monster);
            Assert.Equal(6, damage.Count);
            Assert.Equal(13.2f, damage[0], 3);
            Assert.Equal(0, monster.GetBuffCount(KaisaPlugin.Plasma));
        }

        [Fact]
        public void EvolutionRequestEvolvesOnlyTheSendersOwnBody()
        {
            var (host, client) = Join();
            // Both masters are given 100 progress, so either body could evolve, and only the
            // ownership check can explain a refusal.
            foreach (var body in new[] { host, client }) body.master.gameObject.AddComponent<EvolutionStorage>().AddProgress(100);
            // The remote peer sends raw message id 27421 naming the host's body, which it does not
            // own.
            NetworkPeer.As(NetworkPeer.Remote, () => ClientScene.readyConnection.Send(27421, new KaisaEvolutionRequest { body = KaisaNetwork.Id(host.gameObject) }));
            Assert.False(host.HasBuff(KaisaPlugin.Evolved));
            Assert.False(KaisaNetwork.OwnsBody(NetworkPeer.Remote.connection, host));
            // B is the Evolve key written into the test config by World; pressed as the remote
            // peer, it must evolve the client body and leave the host untouched.
            NetworkPeer.As(NetworkPeer.Remote, () => Input.Press(KeyCode.B));
            World.Wait(World.Frame);
            Assert.True(client.HasBuff(KaisaPlugin.Evolved));
            Assert.False(host.HasBuff(KaisaPlugin.Evolved));
        }
    }
}
