/*
 * Tests placing, refusing, undoing, taking down and reloading ziplines, driven through simulated
 * keys, walking, facing and waiting in a Scene. On open ground, two clicks string a 40 m line on
 * poles of 6.5 m and 4.5 m and use up the kit. A wall across the cable makes both poles taller,
 * and a wall too tall to clear gives a refusal. The second end is refused when it is too close,
 * too far, crowded by a post or not on flat ground. Right click, stowing the kit or holding right
 * click at a pole undo the work, but the hold does nothing while a weapon is equipped. A saved
 * line comes back after reloading with the same heights.
 */
using System.Linq;
using MelonLoader;
using UnityEngine;
using Xunit;
using ZiplineHost;

namespace Zipline.Tests
{
    public class PlaceTests : Scene
    {
        [Fact]
        public void TwoClicksStringALineAndUseTheKit()
        {
            PlaceLine();
            var poles = Game.Poles;
            Assert.Equal(2, poles.Count);
            // The third argument to Assert.Equal is the number of decimal places compared, here
            // and in the two height checks below.
            Assert.Equal(40f, Vector3.Distance(poles[0].position, poles[1].position), 2);
            Assert.Equal(6.5f, Game.PoleHeight(poles[0]), 2);
            Assert.Equal(4.5f, Game.PoleHeight(poles[1]), 2);
            Assert.Equal(0, Game.Kits);
            Assert.Contains(MelonLogger.Lines, l => l.EndsWith("Zipline strung: 40 m, poles 6.5 m and 4.5 m."));
        }

        [Fact]
        public void PolesRiseUntilTheCableClearsAndARefusalWhenItCannot()
        {
            Wall(new Vector3(0f, 0f, 24f), new Vector3(4f, 5f, 0.5f));
            PlaceLine();
            var poles = Game.Poles;
            Assert.True(Game.PoleHeight(poles[0]) > 6.5f);
            // Raised poles keep the same 2 m drop as the 6.5 m and 4.5 m pair strung on open
            // ground.
            Assert.Equal(Game.PoleHeight(poles[0]) - 2f, Game.PoleHeight(poles[1]), 2);

            // This wall is 40 high where the first was 5. The refused line adds no poles, so the
            // count stays at the first line's two.
            Wall(new Vector3(20f, 0f, 24f), new Vector3(4f, 40f, 0.5f));
            PlaceLine(20f);
            Assert.StartsWith("Something's in the way of the cable", Hint);
            Assert.Equal(2, Game.Poles.Count);
        }

        [Fact]
        public void TheSecondEndIsRefusedTooCloseTooFarSteepOrBlocked()
        {
            Game.BuyAndEquipKit();
            Game.Frame();
            Game.Tap(KeyCode.Mouse0);
            Game.Wait(0.5f);
            Game.Tap(KeyCode.Mouse0);
            // Two clicks from the same spot, half a second apart, put the second end where the
            // first pole stands, which is refused as too close.
            Assert.StartsWith("Too close to the first pole", Hint);

            Game.WalkTo(new Vector3(0f, 0f, 310f));
            Game.Tap(KeyCode.Mouse0);
            Assert.StartsWith("Too far from the first pole (310 m", Hint);

            Game.WalkTo(new Vector3(0f, 0f, 40f));
            Game.Face(new Vector3(0f, 0f, 100f));
            // A 0.2 by 0.2 post a little ahead of the player gives the "No room" refusal. It is
            // destroyed afterwards so that it plays no part in the last case.
            var post = Wall(new Vector3(0.35f, 0f, 44.4f), new Vector3(0.2f, 2f, 0.2f));
            Game.Tap(KeyCode.Mouse0);
            Assert.StartsWith("No room for a pole here", Hint);
            Object.Destroy(post);

            Wall(new Vector3(0f, 0f, 42.5f), new Vector3(2f, 3f, 0.2f));
            Game.Tap(KeyCode.Mouse0);
            Assert.StartsWith("Aim at flat ground for the other end", Hint);
            // No poles and one kit still held at the end show that none of the four refusals
            // strung a line or used up the kit.
            Assert.Empty(Game.Poles);
            Assert.Equal(1, Game.Kits);
        }

        [Fact]
        public void RightClickStartsOverAndPuttingTheKitAwayTakesTheFirstPoleBack()
        {
            Game.BuyAndEquipKit();
            Game.Frame();
            Game.Tap(KeyCode.Mouse0);
            Game.Frame();
            Assert.EndsWith("[Right Click] Start over", Hint);
            // Mouse1 is the right button. After one frame the hint is back to the first-pole
            // prompt, so the pending first pole was dropped.
            Game.Tap(KeyCode.Mouse1);
            Game.Frame();
            Assert.Equal("[Click] Place the first pole", Hint);

            Game.Tap(KeyCode.Mouse0);
            // Equip(-1) puts the kit away while a first pole is placed. The log line and the
            // absence of any zl_StartPole object show that the pole was removed.
            Game.Inventory.Equip(-1);
            Game.Frame();
            Assert.Contains(MelonLogger.Lines, l => l.Contains("the kit was put away, so the first pole was taken back"));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "zl_StartPole");
        }

        [Fact]
        public void HoldingRightAtAPoleTakesTheLineDownAndGivesTheKitBack()
        {
            PlaceLine();
            LookAtFirstPole();
            Assert.EndsWith("[Hold Right Click] Take the zipline down", Hint);
            // A 0.4 s hold is too short to take the line down. The release and the frame after it
            // make the 0.65 s hold below start fresh instead of adding to this one.
            Game.Hold(KeyCode.Mouse1, 0.4f);
            Assert.Equal(2, Game.Poles.Count);
            Input.Release(KeyCode.Mouse1);
            Game.Frame();
            Game.Hold(KeyCode.Mouse1, 0.65f);
            Assert.Empty(Game.Poles);
            Assert.Equal(1, Game.Kits);
        }

        [Fact]
        public void NothingIsTakenDownWithAWeaponInHand()
        {
            PlaceLine();
            LookAtFirstPole();
            // With a melee weapon component set as the equipped item, even a 1 s hold leaves both
            // poles, although the previous test took a line down with 0.65 s.
            Game.Inventory.Equippable = Game.Player.AddComponent<Il2CppScheduleOne.Equipping.Equippable_MeleeWeapon>();
            Game.Hold(KeyCode.Mouse1, 1f);
            Assert.Equal(2, Game.Poles.Count);
        }

        [Fact]
        public void ASavedLineIsStrungAgainWithItsHeightsAfterLoading()
        {
            Wall(new Vector3(0f, 0f, 24f), new Vector3(4f, 5f, 0.5f));
            PlaceLine();
            // Heights are taken before Save and Exit and compared exactly after Enter, with no
            // decimal tolerance. The empty pole list after Exit shows that the poles found later
            // come from the save.
            float[] heights = Game.Poles.Select(Game.PoleHeight).ToArray();
            Il2CppScheduleOne.Persistence.SaveManager.Instance.Save();
            Game.Exit();
            Assert.Empty(Game.Poles);
            Game.Enter(SaveFolder);
            Assert.Equal(heights, Game.Poles.Select(Game.PoleHeight).ToArray());
            Assert.Contains(MelonLogger.Lines, l => l.EndsWith("1 zipline(s) strung."));
        }
    }
}
