/*
 * Tests the four combat skills by driving whole game scenes through World. World.Start gives a
 * survivor, Monster places a target with a given health, Press taps a skill slot, Wait steps game
 * time, Damage lists the numbers a body took and Find looks up a scene object. Most tests then
 * check damage, buff stacks, positions, barrier and renderer states. Two tests instead call the
 * geometry helpers directly with hand-picked vectors.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace KaisaRoR2.Tests
{
    public class CombatTests
    {
        [Fact]
        public void RunSpawnsKaisaFromHerPrefabWithHerComponentsAndStats()
        {
            var kaisa = World.Start();
            Assert.Equal("KaisaBody(Clone)", kaisa.name);
            Assert.NotNull(kaisa.GetComponent<KaisaController>());
            Assert.NotNull(kaisa.GetComponent<KaisaAfterimages>());
            Assert.NotNull(kaisa.GetComponent<KaisaHunger>());
            // Checks the base health of 110, damage of 12 and move speed of 7. After moving right
            // for one second at speed 7, the body should sit between 5 and 7.
            Assert.Equal((110f, 12f, 7f), (kaisa.healthComponent.health, kaisa.damage, kaisa.moveSpeed));
            kaisa.inputBank.moveVector = Vector3.right;
            World.Wait(1);
            Assert.InRange(kaisa.transform.position.x, 5f, 7f);
        }

        [Fact]
        public void FivePrimaryHitsMarkThenDetonateInViolet()
        {
            var kaisa = World.Start();
            var monster = World.Monster(0, 0, 20, 500);
            // Four taps 0.7 s apart give four Plasma stacks; in the petal check, a red channel
            // above .7 means lit, so four of five petals are lit.
            for (var i = 0; i < 4; i++) { World.Press(kaisa, 0); World.Wait(.7f); }
            Assert.Equal(4, monster.GetBuffCount(KaisaPlugin.Plasma));
            Assert.NotNull(World.Find("KaisaAutoAttackTarget"));
            Assert.NotNull(World.Find("KaisaFivePetalMark"));
            Assert.Equal(new[] { true, true, true, true, false }, Enumerable.Range(1, 5).Select(i => World.Find("Petal" + i).GetComponent<Renderer>().shownColor.r > .7f));
            World.Press(kaisa, 0); World.Wait(.7f);
            var damage = World.Damage(monster);
            Assert.Equal(6, damage.Count);
            // Each of the first five hits deals 13.2, which is 12 × 1.1. That leaves the monster
            // at 500 − 66 = 434, so the detonation adds 4% of 66 missing health: (24 + 2.64) × 1.1
            // / 1.3 × 1.2 ≈ 27.05.
            Assert.All(damage.Take(5), d => Assert.Equal(13.2f, d, 3));
            Assert.Equal((24f + 66f * .04f) * 1.1f / 1.3f * 1.2f, damage[5], 2);
            Assert.Equal(0, monster.GetBuffCount(KaisaPlugin.Plasma));
            Assert.All(DamageNumberManager.Shown, d => Assert.Equal(KaisaDamageColors.Violet, d.color));
        }

        [Fact]
        public void DetonationCapsMissingHealthAndMarksExpire()
        {
            var kaisa = World.Start();
            var monster = World.Monster(0, 0, 20, 10000);
            monster.healthComponent.health = 5000;
            var tracker = monster.gameObject.AddComponent<PlasmaTracker>();
            tracker.Add(kaisa, 5, monster.corePosition);
            // With 5000 of 10000 health missing, 4% would be 200, but the bonus is capped at 120,
            // so the result is (24 + 120) × 1.1 / 1.3 × 1.2 ≈ 146.2.
            Assert.Equal((24f + 120f) * 1.1f / 1.3f * 1.2f, World.Damage(monster).Single(), 2);
            tracker.Add(kaisa, 3, monster.corePosition);
            Assert.Equal(3, PlasmaTracker.Count(monster.healthComponent, kaisa));
            // Three fresh marks are gone within 6.1 s, both from PlasmaTracker and from the buff.
            World.Wait(6.1f);
            Assert.Equal(0, PlasmaTracker.Count(monster.healthComponent, kaisa));
            Assert.Equal(0, monster.GetBuffCount(KaisaPlugin.Plasma));
        }

        [Fact]
        public void WallBetweenBlocksThePrimaryTarget()
        {
            var kaisa = World.Start();
            var monster = World.Monster(0, 0, 20, 500);
            // The wall at z 10 stands between the survivor and the monster at z 20.
            Run.instance.AddWall(new Vector3(0, 0, 10), new Vector3(6, 6, 1));
            World.Press(kaisa, 0); World.Wait(.7f);
            Assert.Null(kaisa.GetComponent<KaisaController>().PrimaryTarget());
            Assert.Empty(World.Damage(monster));
        }

        [Fact]
        public void IcathianRainSpreadsSixMissilesAndNeedsATarget()
        {
            var kaisa = World.Start();
            // This monster has 10 health, so one primary tap kills it before the two live targets
            // appear.
            var corpse = World.Monster(0, 0, 10, 10);
            World.Press(kaisa, 0); World.Wait(1);
            Assert.False(corpse.healthComponent.alive);
            var a = World.Monster(0, 0, 10, 500); var b = World.Monster(3, 0, 10, 500);
            World.Press(kaisa, 1); World.Wait(2);
            foreach (var m in new[] { a, b })
            {
                // Rounds each hit to two decimals. Each target takes three hits of 7.8, which is
                // 12 × .65, and gets one stack.
                Assert.Equal(new[] { 7.8f, 7.8f, 7.8f }, World.Damage(m).Select(d => (float)System.Math.Round(d, 2)));
                Assert.Equal(1, m.GetBuffCount(KaisaPlugin.Plasma));
            }
            Assert.Equal(0, kaisa.skillLocator.secondary.stock);
            // A second World.Start with no monster spawned after it: pressing the secondary leaves
            // the stock at 1.
            var alone = World.Start();
            World.Press(alone, 1);
            Assert.Equal(1, alone.skillLocator.secondary.stock);
        }

        [Fact]
        public void PlasmaFissionExplodesThenShardsStrikeBehind()
        {
            var kaisa = World.Start(secondary: 1);
            var front = World.Monster(0, 0, 15, 500); var back = World.Monster(0, 0, 25, 500);
            World.Press(kaisa, 1); World.Wait(2);
            // Secondary variant 1: the front target at z 15 takes 33.6, which is 12 × 2.8, plus
            // two stacks. The one at z 25 takes 9.6, which is 12 × .8, plus one stack.
            Assert.Equal(33.6f, World.Damage(front).Single(), 3);
            Assert.Equal(2, front.GetBuffCount(KaisaPlugin.Plasma));
            Assert.Equal(9.6f, World.Damage(back).Single(), 3);
            Assert.Equal(1, back.GetBuffCount(KaisaPlugin.Plasma));
        }

        [Fact]
        public void ShardsStrikeOnlyTheRearZone()
        {
            // Probes IsBehind with a start at the origin and aim along +z: 10 ahead is inside,
            // while 0.5 ahead is too near, 27 ahead is too far and (10, 0, 3) is too far to the
            // side.
            Assert.True(PlasmaSplitGeometry.IsBehind(Vector3.zero, Vector3.forward, new Vector3(0, 0, 10)));
            Assert.False(PlasmaSplitGeometry.IsBehind(Vector3.zero, Vector3.forward, new Vector3(0, 0, .5f)));
            Assert.False(PlasmaSplitGeometry.IsBehind(Vector3.zero, Vector3.forward, new Vector3(0, 0, 27)));
            Assert.False(PlasmaSplitGeometry.IsBehind(Vector3.zero, Vector3.forward, new Vector3(10, 0, 3)));
        }

        [Fact]
        public void SuperchargeGivesSpeedThenHasteWithTheTrail()
        {
            var kaisa = World.Start();
            World.Press(kaisa, 2);
            var trail = kaisa.GetComponentInChildren<TrailRenderer>();
            Assert.True(kaisa.HasBuff(KaisaPlugin.Speed));
            // Speed doubles move speed from 7 to 14. The trail shows after one frame, and after
            // 1.5 s Haste replaces Speed with attack speed 1.25 and the trail turns off.
            Assert.Equal(14f, kaisa.moveSpeed);
            World.Wait(Frame);
            Assert.True(trail.enabled);
            World.Wait(1.5f);
            Assert.False(kaisa.HasBuff(KaisaPlugin.Speed));
            Assert.True(kaisa.HasBuff(KaisaPlugin.Haste));
            Assert.Equal(1.25f, kaisa.attackSpeed);
            Assert.False(trail.enabled);
        }

        const float Frame = World.Frame;

        [Fact]
        public void KillerInstinctDashesAlongTheMoveThenGrantsBarrier()
        {
            var kaisa = World.Start();
            kaisa.inputBank.moveVector = Vector3.right;
            World.Press(kaisa, 3); World.Wait(.5f);
            // A half-second dash to the right ends between x 28 and 31 and leaves a barrier
            // between 37 and 38.5.
            Assert.InRange(kaisa.transform.position.x, 28f, 31f);
            var barrier = kaisa.healthComponent.barrier;
            Assert.InRange(barrier, 37f, 38.5f);
            World.Wait(1);
            // Barrier falls by 110 / 30 ≈ 3.67 per second, so 15 more seconds empty it completely.
            Assert.Equal(barrier - 110f / 30f, kaisa.healthComponent.barrier, 2);
            World.Wait(15);
            Assert.Equal(0f, kaisa.healthComponent.barrier);
            // With no move vector and aim straight up, the dash goes up to a y between 27 and
            // 28.1.
            var up = World.Start();
            up.inputBank.aimDirection = Vector3.up;
            World.Press(up, 3); World.Wait(.5f);
            Assert.InRange(up.transform.position.y, 27f, 28.1f);
        }

        [Fact]
        public void DashDirectionPrefersMoveThenAimAlongTheGround()
        {
            // A nonzero move vector wins; with zero move the aim is used. With the fourth argument
            // true, a downward aim of (0, -1, 1) is flattened to +z; with it false, straight down
            // stays down.
            Assert.Equal(Vector3.right, KaisaDashGeometry.Direction(Vector3.right, Vector3.up, Vector3.forward, true, Vector3.up));
            Assert.Equal(Vector3.up, KaisaDashGeometry.Direction(Vector3.zero, Vector3.up, Vector3.forward, true, Vector3.up));
            Assert.Equal(Vector3.forward, KaisaDashGeometry.Direction(Vector3.zero, new Vector3(0, -1, 1), Vector3.right, true, Vector3.up));
            Assert.Equal(Vector3.down, KaisaDashGeometry.Direction(Vector3.zero, Vector3.down, Vector3.right, false, Vector3.up));
        }
    }
}
