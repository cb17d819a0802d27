/*
 * Checks the rules the jobs rest on, each through a fresh Host: which presses toggle the stop,
 * that a resume restores only what the stop itself changed, and which bodies count as projectiles
 * and what motion they get back.
 */
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Shared;
using TimeStop.Example;
using UnityEngine;
using Xunit;

namespace TimeStop.Tests
{
    /// <summary>The rules that the jobs rest on: what toggles, what a stop saves, what a projectile is.</summary>
    public class RuleTests
    {
        [Fact]
        public void OnlyAFreshPressOfTheStopButtonOnAFreeHandToggles()
        {
            var host = new Host();
            var cup = new GameObject("Cup").AddComponent<HVRGrabbable>();
            // A hand counts as busy whether it holds something through HeldObject or, as the next
            // press shows, through GrabbedTarget alone; neither press toggles.
            JobTests.Hold(host, cup, true);
            host.Press(host.Left);
            host.LeftHand.HeldObject = null;
            host.LeftHand.GrabbedTarget = cup;
            host.Press(host.Left);
            Assert.False(AudioListener.pause);

            // Holding the secondary button for four frames and then releasing it gives a single
            // stop, so only the change to pressed toggles.
            host.Right.SecondaryButtonState.Active = true;
            host.Frames(4);
            host.Right.SecondaryButtonState.Active = false;
            host.Frames(1);
            Assert.True(AudioListener.pause);
            host.Press(host.Right);

            // With a Vive controller both the trackpad and the menu button toggle; the press just
            // below resumes the stop begun above.
            host.Right.ControllerType = HVRControllerType.Vive;
            host.Press(host.Right);
            Assert.False(AudioListener.pause);
            host.Right.TrackpadButtonState.Active = true;
            host.Frames(1);
            host.Right.TrackpadButtonState.Active = false;
            host.Frames(1);
            Assert.True(AudioListener.pause);
            host.Right.MenuButtonState.Active = true;
            host.Frames(1);
            Assert.False(AudioListener.pause);
        }

        [Fact]
        public void AResumeLeavesWhatWasStoppedBeforeAsItWas()
        {
            var host = new Host();
            GameObject enemy = Host.Ragdoll("Enemy");
            var shell = new GameObject("Shell").AddComponent<BulletManager>();
            // Everything here is already off, stopped or paused before the stop, and must stay so
            // after the resume.
            shell.enabled = false;
            var melee = enemy.AddComponent<EnemyMeleeManager>();
            melee.enabled = false;
            var gun = enemy.AddComponent<StickGunManager>();
            gun.isTimeStopped = true;
            AudioListener.pause = true;
            host.Press(host.Right);
            host.Press(host.Right);
            Assert.False(shell.enabled);
            Assert.False(melee.enabled);
            Assert.True(gun.isTimeStopped);
            Assert.True(AudioListener.pause);
        }

        [Fact]
        public void ProjectilesAreFoundByNameSpeedOrScriptAndKeepTheirRealMotion()
        {
            var host = new Host();
            // Arrow is caught by name, Stone by its speed of 2, Leaf at 1.6 because it has no
            // gravity, Piece by the PelletManager on its parent, while Ball at 1.6 with gravity is
            // not.
            Rigidbody named = Host.Body(null, "Arrow", Vector3.zero);
            Rigidbody fast = Host.Body(null, "Stone", new Vector3(2f, 0f, 0f));
            Rigidbody floating = Host.Body(null, "Leaf", new Vector3(1.6f, 0f, 0f));
            floating.useGravity = false;
            Rigidbody slow = Host.Body(null, "Ball", new Vector3(1.6f, 0f, 0f));
            var load = new GameObject("Load");
            load.AddComponent<PelletManager>();
            Rigidbody scripted = Host.Body(load, "Piece", Vector3.zero);
            Rigidbody rocket = Host.Body(null, "Rocket", Vector3.zero);
            rocket.isKinematic = true;
            host.Press(host.Right);

            named.velocity = scripted.velocity = slow.velocity = new Vector3(1f, 0f, 0f);
            fast.velocity = new Vector3(0f, 0f, 70f);
            named.angularVelocity = new Vector3(0f, 100f, 0f);
            host.Frames(1);
            Assert.Equal(Vector3.zero, named.velocity);
            Assert.Equal(Vector3.zero, scripted.velocity);
            Assert.Equal(Vector3.zero, fast.velocity);
            Assert.Equal(Vector3.zero, floating.velocity);
            Assert.Equal(new Vector3(1f, 0f, 0f), slow.velocity);

            // The kinematic rocket is held in place: a nudge to 1 is pulled back to 0, but after a
            // jump to 10 it is held at 10, so 11 is pulled back there.
            rocket.position = new Vector3(1f, 0f, 0f);
            host.Frames(1);
            Assert.Equal(Vector3.zero, rocket.position);
            rocket.position = new Vector3(10f, 0f, 0f);
            host.Frames(1);
            rocket.position = new Vector3(11f, 0f, 0f);
            host.Frames(1);
            Assert.Equal(new Vector3(10f, 0f, 0f), rocket.position);

            // On resume the velocity set during the stop comes back: Stone gets (0, 0, 70), while
            // Arrow's angular velocity, set to 100, is expected as 80.
            host.Press(host.Right);
            Assert.Equal(new Vector3(0f, 0f, 70f), fast.velocity);
            Assert.Equal(new Vector3(0f, 80f, 0f), named.angularVelocity);
        }
    }
}
