/*
 * Checks what a player sees and hears of Kai'Sa. The chosen skin must be the only active model in
 * game and on the survivor display. The skin row in the loadout panel must scroll a clicked button
 * into view. The sampled clip must follow spawn, attack and run, and movement and skills must post
 * the expected sound events. All but the last test start a run through World and step frames. The
 * last test drives KaisaVoiceSchedule directly with explicit times and no world.
 */
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace KaisaRoR2.Tests
{
    public class PresentationTests
    {
        /// <summary>
        /// The tests treat the children of the model's "KaisaVisual" node as the per-skin models
        /// and check which of them are active.
        /// </summary>
        static Transform Visuals(CharacterBody body) => body.modelLocator.modelTransform.Find("KaisaVisual");

        [Fact]
        public void ChosenSkinIsTheOnlyVisualOnSpawnAndOnDisplay()
        {
            var kaisa = World.Start(skin: 1);
            World.Wait(World.Frame);
            // activeSelf reads each child's own flag, so exactly one child, the skin 1 model, may
            // be switched on.
            Assert.Equal(new[] { "KaisaBulletAngel" }, Visuals(kaisa).Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name));
            Assert.Equal(1u, kaisa.skinIndex);
            // CharacterModel keeps its main renderer in a private field, read here by reflection.
            // Its parent must be the chosen skin model, so the game renders the selected mesh.
            var main = (SkinnedMeshRenderer)typeof(CharacterModel).GetField("mainSkinnedMeshRenderer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(kaisa.modelLocator.modelTransform.GetComponent<CharacterModel>());
            Assert.Equal("KaisaBulletAngel", main.transform.parent.name);
            // World redirects console output into Log, so the plugin's active-model line can be
            // searched for there.
            Assert.Contains("KAISA_ACTIVE_MODEL KaisaBulletAngel", World.Log.ToString());
            var display = SurvivorMannequinSlotController.Show(SurvivorCatalog.FindSurvivorDef("Kaisa"), World.User.loadout);
            // Single throws unless the mannequin holds exactly one Animation, and that one must be
            // the chosen skin sampling Idle1_Base.
            var shown = display.GetComponentsInChildren<Animation>().Single();
            Assert.Equal(("KaisaBulletAngel", "Idle1_Base"), (shown.name, shown.sampledClip));
        }

        [Fact]
        public void SkinRowScrollsAClickedButtonIntoView()
        {
            World.Start();
            var panel = LoadoutPanelController.Open(BodyCatalog.FindBodyIndex("KaisaBody"), World.User.loadout);
            // Three frames are stepped before reading the view so the panel can build its layout.
            World.Wait(3 * World.Frame);
            var view = panel.GetComponentInChildren<KaisaSkinScrollView>();
            Assert.Equal(16, view.Buttons.Length);
            // The viewport is narrower than sixteen 64-unit buttons, so the row cannot show every
            // button at once and scrolling is actually required.
            Assert.True(view.Scroll.viewport.rect.width < 16 * 64);
            // A button counts as inside only if its bounds, taken in viewport space, lie wholly
            // within the viewport's horizontal extent; a partly clipped button is outside.
            bool Inside(int i)
            {
                var b = RectTransformUtility.CalculateRelativeRectTransformBounds(view.Scroll.viewport, view.Buttons[i]);
                return b.min.x >= view.Scroll.viewport.rect.xMin && b.max.x <= view.Scroll.viewport.rect.xMax;
            }
            // Clicking the last button must select skin 15 and, after five frames, scroll to the
            // right end, with a normalized position between 0.95 and 1.
            view.Buttons[15].GetComponent<MPButton>().OnPointerClick(new PointerEventData());
            World.Wait(5 * World.Frame);
            Assert.Equal(15u, World.User.loadout.skinIndex);
            Assert.True(Inside(15) && !Inside(0));
            Assert.InRange(view.Scroll.horizontalNormalizedPosition, .95f, 1f);
            view.Buttons[0].GetComponent<MPButton>().OnPointerClick(new PointerEventData());
            World.Wait(5 * World.Frame);
            Assert.True(Inside(0) && !Inside(15));
            // From the left end, a vertical wheel delta must move the horizontal position above 0.
            view.Scroll.OnScroll(new PointerEventData { scrollDelta = new Vector2(0, 1) });
            Assert.True(view.Scroll.horizontalNormalizedPosition > 0f);
            // A Commando panel must get no skin scroll view, so the view appears only for Kai'Sa.
            var commando = LoadoutPanelController.Open(BodyCatalog.FindBodyIndex("CommandoBody"), new Loadout());
            Assert.Null(commando.GetComponentInChildren<KaisaSkinScrollView>());
        }

        [Fact]
        public void AnimationSamplesAnAttackThenTheRun()
        {
            var kaisa = World.Start();
            var animation = Visuals(kaisa).GetComponentInChildren<Animation>();
            Assert.Equal("Spawn", animation.sampledClip);
            World.Monster(0, 0, 20, 500);
            // The test waits one second after spawning the target, then expects an Attack clip 0.1
            // s after the press and Run_Base after a second of moving right.
            World.Wait(1);
            World.Press(kaisa, 0); World.Wait(.1f);
            Assert.StartsWith("Attack", animation.sampledClip);
            kaisa.inputBank.moveVector = Vector3.right;
            World.Wait(1);
            Assert.Equal("Run_Base", animation.sampledClip);
        }

        [Fact]
        public void SkillsAndMovementPostTheirSoundsAndVoiceLines()
        {
            var kaisa = World.Start();
            // The posted count is taken first so that Sounds(start) sees only the events that
            // follow.
            var start = AkSoundEngine.Posted.Count;
            kaisa.inputBank.moveVector = Vector3.right;
            World.Wait(10);
            // Ten seconds of movement must post exactly one move voice line, not one per step.
            Assert.Single(World.Sounds(start), s => s.StartsWith("Play_KaisaPrototype_Move_"));
            kaisa.inputBank.moveVector = Vector3.zero;
            World.Monster(kaisa.transform.position.x, 0, 20, 500);
            start = AkSoundEngine.Posted.Count;
            World.Press(kaisa, 0); World.Press(kaisa, 2);
            Assert.Contains("Play_voidman_m1_shoot", World.Sounds(start));
            Assert.Contains("Play_merc_shift_start", World.Sounds(start));
            Assert.Contains(World.Sounds(start), s => s.StartsWith("Play_KaisaPrototype_E_"));
            // Restarting with skin 1 resets the world, which is why a monster is spawned again.
            var bullet = World.Start(skin: 1);
            World.Monster(0, 0, 20, 500);
            World.Wait(1);
            start = AkSoundEngine.Posted.Count;
            for (var i = 0; i < 4; i++) { World.Press(bullet, 0); World.Wait(.7f); }
            // Four presses 0.7 s apart must post attack lines ending 01 to 04, each exactly once.
            // The suffixes are sorted, so the order they were posted in does not matter.
            Assert.Equal(new[] { "01", "02", "03", "04" }, World.Sounds(start).Where(s => s.StartsWith("Play_KaisaBullet_Attack_")).Select(s => s[^2..]).OrderBy(s => s));
        }

        [Fact]
        public void MovementLinesWaitFourSecondsKeepTenApartAndNeverRepeat()
        {
            // Return value 0 means no line was chosen: none at 3.9 s, a line numbered 1 to 8 at 4
            // s, none at 13.9 s, which is still inside the ten-second gap.
            var schedule = new KaisaVoiceSchedule(7, 0f);
            Assert.Equal(0, schedule.TryMovement(3.9f, 2f, true, true, 1f, 2f));
            var last = schedule.TryMovement(4f, .1f, true, true, 1f, 2f);
            Assert.InRange(last, 1, 8);
            Assert.Equal(0, schedule.TryMovement(13.9f, 2f, true, true, 1f, 2f));
            // The calls run at 14, 24 and so on up to 394 seconds, 39 calls in all, and each line
            // must differ from the one before it.
            for (var t = 14f; t < 400f; t += 10f)
            {
                var next = schedule.TryMovement(t, 2f, true, true, 1f, 2f);
                Assert.NotEqual(last, next);
                last = next;
            }
        }
    }
}
