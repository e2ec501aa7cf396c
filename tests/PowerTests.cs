using System.Linq;
using UnityEngine;
using Xunit;

namespace HeroWobbly.Tests
{
    /// <summary>
    /// Issue 8, jobs 8-22: each power driven through player 1's pad, then the cooldowns Activate picks.
    /// </summary>
    public class PowerTests
    {
        // Where the camera's centre ray meets the building's face when looking straight ahead. With the
        // camera pitched down by p, the ray is at height 2.2 - z * tan(p) when it reaches z.
        static readonly Vector3 Anchor = new Vector3(0f, 2.2f, 20f);

        static Rigidbody Hip { get { return Host.Hip(0); } }

        // Player 1 as the given hero, the camera turned, powers on.
        static void Power(int hero, float pitch = 0f, float yaw = 0f)
        {
            Host.Load("[HeroPlayer1]\nStartingHero = " + hero);
            Host.View(0).Pitch = pitch;
            Host.View(0).Yaw = yaw;
            Host.Tap(0, Controls.LB);
        }

        static LineRenderer Web()
        {
            return Object.FindObjectsOfType<LineRenderer>().Single(line => line.name == "SpiderWobbly Web");
        }

        // Puts player 1's hip at rest at the given place.
        static void Still(Vector3 position)
        {
            Host.Character(0).SetPlayerPositionAndRotation(position, Quaternion.identity, true);
            Host.Character(0).GetPlayerBody().SetRagdollVelocity(Vector3.zero);
        }

        // Spider-Man holds RT for 40 frames; returns how far the hip ends from the anchor.
        static float Swing(byte lt)
        {
            Power(0);
            Host.Hold(0, 0, 40, rt: 255, lt: lt);
            Assert.Contains("SWINGING", Host.Hud(0));
            return Vector3.Distance(Hip.position, Anchor);
        }

        [Fact]
        public void SwingPullsAlongTheRopeAndLeftTriggerReelsIn()
        {
            float reeled = Swing(255);
            float swung = Swing(0);
            Assert.Contains("ATTACHED! Left stick steers; LT reels in.", Host.Hud(0));
            // Without the rope's pull the hop off the ground would leave the hip 20 m away.
            Assert.True(swung < 19.5f && Web().enabled);
            Assert.True(reeled < swung - 3f);
            Host.Hold(0, 0);
            Assert.Contains("POWERS ON", Host.Hud(0));
            Assert.False(Web().enabled);
        }

        [Fact]
        public void ZipPullsToTheWallUntilCancelled()
        {
            Power(0);
            Host.Tap(0, Controls.Y);
            Assert.Contains("ZIP! Tap Y again to cancel.", Host.Hud(0));
            Host.Hold(0, 0, 20);
            Assert.True(Hip.position.z > 4f && Web().enabled);
            Host.Tap(0, Controls.Y);
            Assert.False(Web().enabled);
        }

        [Fact]
        public void PullDrawsACrateButRefusesScenery()
        {
            // Pitched 18 degrees, the crosshair is on the crate's face.
            Power(0, pitch: 18f);
            Rigidbody crate = Host.Crate(new Vector3(0f, 0.4f, 6f));
            Host.Hold(0, Controls.X, 20);
            Assert.True(crate.position.z < 5f);
            // Level again, the crosshair is on the building; the wait covers the 0.3 s cooldown.
            Host.Hold(0, 0);
            Host.View(0).Pitch = 0f;
            Host.Hold(0, 0, 20);
            // Let go, the web is gone, not left pointing at where the crate was first hit.
            Assert.False(Web().enabled);
            Host.Tap(0, Controls.X);
            Assert.Contains("Pull works on loose props, not scenery or other players.", Host.Hud(0));
        }

        [Fact]
        public void WallClimbRaisesTheHipAndJumpsOffStillGripping()
        {
            Power(0);
            // A tall wall 1.3 m ahead.
            Host.Block(new Vector3(0f, 10f, 1.5f), new Vector3(4f, 20f, 0.4f));
            Host.Hold(0, Controls.B, 25, ly: short.MaxValue);
            Assert.Contains("CLIMBING", Host.Hud(0));
            Assert.True(Hip.position.y > 2f);
            // With B still held, the grip must not brake the jump away.
            Host.Hold(0, Controls.B | Controls.A, 1);
            Host.Hold(0, Controls.B, 10);
            Assert.True(Hip.velocity.y > 12f);
        }

        [Fact]
        public void CapeGlideDrivesForwardAndFallsSlowly()
        {
            Power(1);
            Still(new Vector3(0f, 20f, -60f));
            Host.Hold(0, Controls.B, 30);
            // A free fall would be at -5.9 m/s by now.
            Assert.True(Hip.velocity.z > 12f && Hip.velocity.y > -3.5f);
        }

        // Fires with the given button (0: RT); the crate must be moving and an effect line drawn.
        static void Strike(int hero, ushort button, float pitch, Vector3 crateAt)
        {
            Power(hero, pitch);
            Rigidbody crate = Host.Crate(crateAt);
            Host.Hold(0, button, 1, rt: button == 0 ? (byte)255 : (byte)0);
            Assert.True(crate.velocity.magnitude > 5f && Host.Effects(0) > 0);
        }

        [Fact]
        public void BlastRicochetAndChainLightningPushProps()
        {
            // Superman's bolt straight at a crate.
            Strike(3, 0, 18f, new Vector3(0f, 0.4f, 6f));
            // Batman's throw passes over the crate, bounces low off the building and comes back into it.
            Strike(1, Controls.X, 3.43f, new Vector3(0f, 0.4f, 10f));
            // Thor's bolt hits the building; the lightning jumps to a crate 5 m from the impact.
            Strike(6, 0, 0f, new Vector3(4f, 0.4f, 17f));
        }

        [Fact]
        public void ShockwaveSparesACrateBehindCover()
        {
            Power(5);
            Rigidbody open = Host.Crate(new Vector3(3f, 0.4f, 0f));
            Rigidbody covered = Host.Crate(new Vector3(-3f, 0.4f, 0f));
            // The cover stands between the hip and the second crate.
            Host.Block(new Vector3(-1.5f, 1f, 0f), new Vector3(0.3f, 2f, 2f));
            Host.Hold(0, 0, 1, rt: 255);
            Assert.True(open.velocity.x > 5f);
            Assert.Equal(0f, covered.velocity.x);
        }

        [Fact]
        public void DashSpeedsForwardUnlessBlocked()
        {
            Power(2);
            GameObject wall = Host.Block(new Vector3(0f, 1f, 2f), new Vector3(4f, 2f, 0.2f));
            Host.Tap(0, Controls.Y);
            Assert.Contains("Dash path blocked.", Host.Hud(0));
            Assert.True(Hip.velocity.magnitude < 1f);
            // The refused dash still used the 0.85 s cooldown.
            Object.Destroy(wall);
            Host.Hold(0, 0, 45);
            Host.Hold(0, Controls.Y, 1);
            Assert.True(Hip.velocity.z > 30f);
        }

        [Fact]
        public void SuperSpeedOutrunsWalkingWithTheGameStickZeroed()
        {
            // Facing back onto open ground; the game's own stick asks to walk.
            Power(2, yaw: 180f);
            Host.Movement(0).Input = new PlayerInput { vertical = 1f };
            Host.Hold(0, 0, 30, rt: 255, ly: short.MaxValue);
            Assert.True(-Hip.velocity.z > 30f);
            Assert.Equal(0f, Host.Movement(0).LastInput.vertical);
        }

        [Fact]
        public void FlightTogglesAndWaterFlightIsRefusedOnLand()
        {
            Power(3);
            Host.Tap(0, Controls.Y);
            Host.Hold(0, 0, 60);
            Assert.Contains("FLYING", Host.Hud(0));
            // The lift-off kick is held, not lost to gravity: standing, the hip is at 1 m.
            Assert.True(Hip.position.y > 1.2f && Mathf.Abs(Hip.velocity.y) < 0.5f);
            Host.Tap(0, Controls.Y);
            Assert.Contains("Flight off.", Host.Hud(0));
            Assert.DoesNotContain("FLYING", Host.Hud(0));
            Power(9);
            Host.Tap(0, Controls.Y);
            Assert.Contains("Water flight works in water. Use A to leap on land.", Host.Hud(0));
        }

        [Fact]
        public void BlinkMovesToAimedGroundWithinRange()
        {
            // Looking back and just under level, the ground is met about 46 m away.
            Power(11, pitch: 3f, yaw: 180f);
            Host.Tap(0, Controls.X);
            Assert.Contains("Aim at nearby clear ground (within 35 m).", Host.Hud(0));
            Assert.True(Vector3.Distance(Hip.position, new Vector3(0f, 1f, 0f)) < 0.1f);
            // Ahead and down, the ground is 6 m away; the wait covers the 1.8 s cooldown.
            Host.View(0).Pitch = 20f;
            Host.View(0).Yaw = 0f;
            Host.Hold(0, 0, 95);
            Host.Tap(0, Controls.X);
            Assert.Contains("BLINK!", Host.Hud(0));
            Assert.InRange(Hip.position.z, 5f, 7f);
        }

        // Rising speed right after the jump's physics tick.
        static float Jump(int hero, ushort button)
        {
            Power(hero);
            Host.Hold(0, button, 1);
            return Hip.velocity.y;
        }

        [Fact]
        public void SuperJumpAndMegaLeap()
        {
            // Black Panther: Hulk's leap is cut to his Speed by the travel cap.
            float jump = Jump(10, Controls.A), leap = Jump(10, Controls.Y);
            Assert.Equal(Heroes.All[10].Jump, jump, 0.5f);
            Assert.Equal(1.3f * Heroes.All[10].Jump, leap, 0.5f);
        }

        [Fact]
        public void GuardSendsAnIncomingCrateBack()
        {
            Power(3);
            Rigidbody crate = Host.Crate(new Vector3(0f, 1.4f, 2.5f));
            // Thrown at the player's chest from 2.5 m ahead.
            crate.velocity = new Vector3(0f, 0f, -6f);
            Host.Hold(0, Controls.B, 1);
            Assert.True(crate.velocity.z > 4f);
        }

        [Fact]
        public void HeroSenseLabelsMovingObjectsThenRecharges()
        {
            Power(0);
            Rigidbody crate = Host.Crate(new Vector3(0f, 0.4f, 8f));
            // Faster than the 2 m/s that counts as moving; player 2 is 40 m away, out of range.
            crate.velocity = new Vector3(6f, 0f, 0f);
            Host.Tap(0, Controls.Up);
            Assert.Matches(@"\[\d+m\]", Host.Hud(0));
            Host.Tap(0, Controls.Up);
            Assert.Contains("Hero sense recharging...", Host.Hud(0));
        }

        [Fact]
        public void RescueNeedsSafeGroundThenReturnsToIt()
        {
            Host.Load();
            // Airborne from the start, so no rescue point exists yet.
            Still(new Vector3(0f, 30f, 0f));
            Host.Tap(0, Controls.LB);
            Host.Tap(0, Controls.Down);
            Assert.Contains("Stand on solid ground first to record a rescue point.", Host.Hud(0));
            // Landed and standing still records the point.
            Host.Hold(0, 0, 150);
            Vector3 landed = Hip.position;
            Still(new Vector3(5f, 10f, 5f));
            Host.Tap(0, Controls.Down);
            Assert.Contains("Back on safe ground.", Host.Hud(0));
            Assert.True(Vector3.Distance(Hip.position, landed) < 0.3f);
        }

        [Fact]
        public void CooldownsFollowTheAbility()
        {
            // The Flash: shockwave on X waits 2 s; a refused press does not restart the wait. Presses
            // come at 0, 1.84 and 2.18 s.
            Power(2);
            Rigidbody crate = Host.Crate(new Vector3(3f, 0.4f, 0f));
            int[] waits = { 0, 90, 15 };
            bool[] fires = { true, false, true };
            for (int i = 0; i < 3; i++)
            {
                Host.Hold(0, 0, waits[i]);
                crate.position = new Vector3(3f, 0.4f, 0f);
                crate.velocity = Vector3.zero;
                Host.Hold(0, Controls.X, 1);
                Assert.Equal(fires[i], crate.velocity.x > 1f);
                Host.Hold(0, 0);
            }
            // Dash on Y waits 0.85 s: presses at 0, 0.64 and 0.98 s, the hip set still before each.
            waits = new[] { 0, 30, 15 };
            for (int i = 0; i < 3; i++)
            {
                Host.Hold(0, 0, waits[i]);
                Still(new Vector3(0f, 1f, 0f));
                Host.Hold(0, Controls.Y, 1);
                Assert.Equal(fires[i], Hip.velocity.z > 20f);
                Host.Hold(0, 0);
            }
        }
    }
}
