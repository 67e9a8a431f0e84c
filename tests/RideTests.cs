/*
 * Drives the zipline mod through the test host: each test places a line, stands at the first pole,
 * taps E and reads Game.Movement.CanMove to tell whether a ride is running.
 */
using UnityEngine;
using Xunit;
using ZiplineHost;

namespace Zipline.Tests
{
    public class RideTests : Scene
    {
        [Fact]
        public void ERidesToTheFarPoleUnderTheCableAndLandsInFrontOfIt()
        {
            PlaceLine();
            LookAtFirstPole();
            Game.Tap(KeyCode.E);
            Assert.False(Game.Movement.CanMove);
            float lowest = float.MaxValue;
            int frames = 0;
            // The 200-frame cap ends a ride that never lands, and the break before sampling keeps
            // the landing spot out of the lowest height.
            for (; !Game.Movement.CanMove && frames < 200; frames++)
            {
                Game.Frame();
                if (Game.Movement.CanMove) break;
                lowest = Mathf.Min(lowest, Game.Player.transform.position.y);
                Assert.Contains("Ziplining", Game.Labels);
            }
            // 39 m between the pole tops at 14 m/s: 2.8 s of 0.05 s frames
            Assert.InRange(frames, 54, 58);
            // tops at 6.5 and 4.5 m, sag 1 m, riding 1.8 m under
            Assert.InRange(lowest, 2.4f, 2.8f);
            var far = Game.Poles[1];
            Assert.Equal(far.position + far.forward * 1.6f + Vector3.up * 0.1f, Game.Player.transform.position);
        }

        [Fact]
        public void NoNewRideWithinHalfASecondOfLanding()
        {
            PlaceLine();
            LookAtFirstPole();
            Game.Tap(KeyCode.E);
            while (!Game.Movement.CanMove) Game.Frame();
            // landed facing the far pole, close enough to use it
            Game.Tap(KeyCode.E);
            // Movement still being free shows that the tap right after landing started no ride.
            Assert.True(Game.Movement.CanMove);
            Game.Wait(0.5f);
            Game.Tap(KeyCode.E);
            // After the 0.5 s wait the same tap starts a ride and locks movement again.
            Assert.False(Game.Movement.CanMove);
        }

        [Fact]
        public void TheRideKeyIsIgnoredWhileTheGameHasTheKeyboard()
        {
            PlaceLine();
            LookAtFirstPole();
            Il2CppScheduleOne.GameInput.IsTyping = true;
            // IsTyping is static, so finally clears it even if the tap throws, leaving later tests
            // unaffected.
            try { Game.Tap(KeyCode.E); }
            finally { Il2CppScheduleOne.GameInput.IsTyping = false; }
            Assert.True(Game.Movement.CanMove);
        }
    }
}
