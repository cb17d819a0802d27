/*
 * Drives the mod through a simulated host, one test per job: the sound, freezing and restoring
 * bodies, scripts, animators, audio and projectiles, the gray Volume and the effects, grabbing
 * during a stop, scene loads, quitting and the cost log. Each test builds a fresh Host, which
 * loads the mod, then presses buttons, runs frames or changes bodies, and checks the scene through
 * FindObjectsOfType, which sees only objects active in the hierarchy. The sound is checked by
 * asking MCI about the alias timestop.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using TimeStop.Example;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

// The stand-ins keep static state (the scene, Time, AudioListener, the MCI aliases).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeStop.Tests
{
    /// <summary>One test for each job of the mod, through Core as the host joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// mciSendStringA sends one MCI command string, returns zero on success and writes the
        /// reply into the buffer, up to the size given.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "mciSendStringA")]
        private static extern int MciSend(string command, StringBuilder buffer, int size, IntPtr callback);

        /// <summary>The sound's mode as the MCI stand-in tells it, or its error number.</summary>
        private static string SoundMode()
        {
            var buffer = new StringBuilder(32);
            int r = MciSend("status timestop mode", buffer, buffer.Capacity, IntPtr.Zero);
            return r == 0 ? buffer.ToString() : "error " + r;
        }

        private static Renderer[] Effects(string name)
            => ((Renderer[])UnityEngine.Object.FindObjectsOfType<Renderer>()).Where(r => r.gameObject.name == name).ToArray();

        private static Volume[] Volumes() => UnityEngine.Object.FindObjectsOfType<Volume>();

        private static Rigidbody[] Bodies(GameObject root) => root.GetComponentsInChildren<Rigidbody>(true);

        /// <summary>The left hand takes or lets go of the grabbable, and the frames run on.</summary>
        internal static void Hold(Host host, HVRGrabbable grabbable, bool held)
        {
            host.LeftHand.HeldObject = held ? grabbable : null;
            grabbable.IsBeingHeld = held;
            // The ten frames let the mod see the grab or release before anything is asserted; on
            // release HeldObject becomes null, not just the flag.
            host.Frames(10);
        }

        [Fact]
        public void LoadOpensTheSoundFileAndAStopPlaysIt()
        {
            var host = new Host();
            Assert.Contains("init sound=True", host.Log);
            Assert.Equal("stopped", SoundMode());
            host.Press(host.Right);
            Assert.Equal("playing", SoundMode());
        }

        [Fact]
        public void LoadWithoutTheSoundFileMakesTheFolderAndAStopStillFreezes()
        {
            string mods = Path.Combine(AppContext.BaseDirectory, "Mods");
            // Moving the Mods folder aside takes the sound file away, so the load has to make
            // Mods/TimeStop itself, and the freeze must work without sound.
            Directory.Move(mods, mods + ".away");
            try
            {
                var host = new Host();
                Assert.True(Directory.Exists(Path.Combine(mods, "TimeStop")));
                Assert.Contains("init sound=False", host.Log);
                Rigidbody body = Bodies(Host.Ragdoll("Enemy"))[0];
                host.Press(host.Right);
                Assert.True(body.isKinematic);
            }
            finally
            {
                // The folder the load made is deleted first, because Directory.Move fails when the
                // target already exists.
                Directory.Delete(mods, true);
                Directory.Move(mods + ".away", mods);
            }
        }

        [Fact]
        public void APressStopsTimeForAllButThePlayer()
        {
            var host = new Host();
            GameObject enemy = Host.Ragdoll("Enemy");
            // The gun sits on a child named Gun, and the two Shell objects belong to no ragdoll,
            // so the stop must disable scripts below the root and outside any ragdoll.
            var gun = Host.Child(enemy, "Gun").AddComponent<StickGunManager>();
            Behaviour[] scripts =
            {
                gun, enemy.AddComponent<EnemyMeleeManager>(), enemy.AddComponent<ZombieSwipeAttackManager>(),
                enemy.AddComponent<ZombieAttackingManager>(), new GameObject("Shell").AddComponent<BulletManager>(),
                new GameObject("Shell").AddComponent<BulletManagerEnemy>(),
            };
            host.Press(host.Right);
            Assert.All(Bodies(enemy), rb =>
            {
                Assert.True(rb.isKinematic);
                Assert.False(rb.useGravity);
                Assert.Equal(Vector3.zero, rb.velocity);
                Assert.Equal(Vector3.zero, rb.angularVelocity);
            });
            // The player's body is left out, still dynamic and moving at (0, 0, 1).
            Assert.False(host.PlayerBody.isKinematic);
            Assert.Equal(new Vector3(0f, 0f, 1f), host.PlayerBody.velocity);
            Assert.True(gun.isTimeStopped);
            Assert.All(scripts, b => Assert.False(b.enabled));
            Assert.Equal(0f, enemy.GetComponent<Animator>().speed);
            Assert.True(AudioListener.pause);
            Volume gray = Assert.Single(Volumes());
            Assert.True(gray.isGlobal);
            // The single global Volume grays the view: its first component is a ColorAdjustments
            // with saturation at -100, the lowest value.
            Assert.Equal(-100f, ((ColorAdjustments)gray.sharedProfile.components[0]).saturation.value);
            Assert.Equal(28, Effects("TimeStopFlow").Length);
            Assert.Equal(0.8f, Assert.Single(Effects("TimeStopWave")).transform.position.y, 4);
            Assert.Contains("frozen bodies=2", host.Log);
        }

        [Fact]
        public void TheNextPressPutsBackWhatTheStopChanged()
        {
            var host = new Host();
            GameObject enemy = Host.Ragdoll("Enemy");
            Rigidbody[] bodies = Bodies(enemy);
            // bodies[1] starts kinematic without gravity and the animator at 1.5, so the resume
            // must give back each one's own earlier state, not defaults.
            bodies[1].isKinematic = true;
            bodies[1].useGravity = false;
            Animator animator = enemy.GetComponent<Animator>();
            animator.speed = 1.5f;
            var gun = enemy.AddComponent<StickGunManager>();
            host.Press(host.Right);
            host.Press(host.Right);
            Assert.False(bodies[0].isKinematic);
            Assert.True(bodies[0].useGravity);
            Assert.Equal(new Vector3(0.5f, 0f, 0f), bodies[0].velocity);
            Assert.True(bodies[1].isKinematic);
            Assert.False(bodies[1].useGravity);
            Assert.Equal(new Vector3(0f, -0.4f, 0.3f), bodies[1].velocity);
            Assert.Equal(new Vector3(0f, 2f, 0f), bodies[1].angularVelocity);
            Assert.False(gun.isTimeStopped);
            Assert.True(gun.enabled);
            Assert.Equal(1.5f, animator.speed);
            Assert.False(AudioListener.pause);
            Assert.Empty(Volumes());
            Assert.Empty(Effects("TimeStopFlow"));
            Assert.Empty(Effects("TimeStopWave"));
            Assert.EndsWith("unfrozen\n", host.Log);
            // A third press stops again with one Volume, so the resume removed the first rather
            // than leaving it to pile up.
            host.Press(host.Right);
            Assert.Single(Volumes());
        }

        [Fact]
        public void NewcomersDuringTheStopAreFrozenWithinASecondAndComeBack()
        {
            var host = new Host();
            // An object with StickHealth but no Rigidbody, present before the stop, must still end
            // with animator speed 1.
            var bodiless = new GameObject("Bodiless");
            bodiless.AddComponent<StickHealth>();
            Animator bodilessAnimator = bodiless.AddComponent<Animator>();
            host.Press(host.Right);
            // What is made below comes after the press, so only the mod's work in the following
            // frames, fifty here, can freeze it.
            GameObject late = Host.Ragdoll("Late");
            var melee = late.AddComponent<EnemyMeleeManager>();
            var shell = new GameObject("Shell").AddComponent<BulletManagerEnemy>();
            host.Frames(50);
            Rigidbody torso = Bodies(late)[0];
            Assert.True(torso.isKinematic);
            Assert.Equal(Vector3.zero, torso.velocity);
            Assert.Equal(0f, late.GetComponent<Animator>().speed);
            Assert.False(melee.enabled);
            Assert.False(shell.enabled);
            host.Press(host.Right);
            Assert.False(torso.isKinematic);
            // The late ragdoll gets back the velocity it had when made, though it was frozen only
            // after the stop began.
            Assert.Equal(new Vector3(0.5f, 0f, 0f), torso.velocity);
            Assert.Equal(1f, late.GetComponent<Animator>().speed);
            Assert.Equal(1f, bodilessAnimator.speed);
            Assert.True(melee.enabled);
            Assert.True(shell.enabled);
        }

        [Fact]
        public void ProjectilesAreHeldUpToTwoHundredAndGetBackWhatWasAddedMeanwhile()
        {
            var host = new Host();
            Rigidbody bullet = Host.Body(null, "Bullet", new Vector3(0f, 0f, -40f));
            // With the first bullet there are 201 bodies at (0, 0, -40); more[198] is the 200th
            // and is held, more[199] is the 201st and keeps moving.
            Rigidbody[] more = Enumerable.Range(0, 200).Select(i => Host.Body(null, "Bullet", new Vector3(0f, 0f, -40f))).ToArray();
            host.Press(host.Right);
            Assert.Equal(Vector3.zero, bullet.velocity);
            Assert.Equal(Vector3.zero, more[198].velocity);
            Assert.Equal(new Vector3(0f, 0f, -40f), more[199].velocity);
            // A velocity added during the stop is zeroed on the next frame but kept: the resume
            // gives (0, 0, -40) + (0, -0.5, 0) = (0, -0.5, -40).
            bullet.velocity += new Vector3(0f, -0.5f, 0f);
            host.Frames(1);
            Assert.Equal(Vector3.zero, bullet.velocity);
            host.Press(host.Right);
            Assert.Equal(new Vector3(0f, -0.5f, -40f), bullet.velocity);
        }

        [Fact]
        public void GrabbingAFrozenRagdollFreesItAndLettingGoFreezesItAgain()
        {
            var host = new Host();
            GameObject enemy = Host.Ragdoll("Enemy");
            Rigidbody[] bodies = Bodies(enemy);
            bodies[1].useGravity = false;
            var handle = bodies[0].gameObject.AddComponent<HVRGrabbable>();
            Animator animator = enemy.GetComponent<Animator>();
            host.Press(host.Right);
            // Holding the handle on bodies[0] turns the whole ragdoll dynamic without gravity and
            // runs its animator at 1; letting go freezes it and stops the animator again.
            Hold(host, handle, true);
            Assert.All(bodies, rb => Assert.False(rb.isKinematic || rb.useGravity));
            Assert.Equal(1f, animator.speed);
            Hold(host, handle, false);
            Assert.All(bodies, rb => Assert.True(rb.isKinematic));
            Assert.Equal(0f, animator.speed);
            Hold(host, handle, true);
            // Resuming while held leaves every body dynamic, with gravity on and zero velocity,
            // bodies[1] included, though it had no gravity before.
            host.Press(host.Right);
            Assert.All(bodies, rb =>
            {
                Assert.False(rb.isKinematic);
                Assert.True(rb.useGravity);
                Assert.Equal(Vector3.zero, rb.velocity);
            });
        }

        [Fact]
        public void AThingThrownDuringTheStopHangsStillAndGetsItsThrowBackOnResume()
        {
            var host = new Host();
            Rigidbody prop = Host.Body(null, "Crate", Vector3.zero);
            var handle = prop.gameObject.AddComponent<HVRGrabbable>();
            host.Press(host.Right);
            Hold(host, handle, true);
            // The velocity set while held stands for the throw; on release it is saved and the
            // prop hangs still.
            prop.velocity = new Vector3(3f, 2f, 0f);
            Hold(host, handle, false);
            Assert.Equal(Vector3.zero, prop.velocity);
            prop.velocity += new Vector3(0f, -0.5f, 0f);
            host.Frames(1);
            Assert.Equal(Vector3.zero, prop.velocity);
            host.Press(host.Right);
            // The resume gives back the throw plus what was added meanwhile: (3, 2, 0) + (0, -0.5,
            // 0) = (3, 1.5, 0).
            Assert.Equal(new Vector3(3f, 1.5f, 0f), prop.velocity);
        }

        [Fact]
        public void TheWaveGrowsAndFadesAndTheParticlesFlyOutShrinkAndDie()
        {
            var host = new Host();
            host.Press(host.Right);
            // Fifteen frames of 0.029 s make about 0.435 s, when the wave is expected at scale 4.6
            // and alpha 0.08.
            host.Frames(15, 0.029f);
            Renderer wave = Assert.Single(Effects("TimeStopWave"));
            Assert.Equal(4.6f, wave.transform.localScale.x, 3);
            Assert.Equal(0.08f, wave.material.color.a, 3);
            Vector3 head = host.Camera.transform.position;
            Assert.All(Effects("TimeStopFlow"), f =>
            {
                Assert.True((f.transform.position - head).magnitude > 0.8f);
                Assert.True(f.transform.localScale.x < 0.02f);
            });
            // The wave is gone after 25 more frames, the particles only after 30 beyond those.
            host.Frames(25);
            Assert.Empty(Effects("TimeStopWave"));
            host.Frames(30);
            Assert.Empty(Effects("TimeStopFlow"));
        }

        [Fact]
        public void LoadingASceneUndoesTheStopAndDropsTheOldCameraAndHands()
        {
            var host = new Host();
            host.Press(host.Right);
            // Clearing the scene destroys the camera, hands and effects before the mod hears of
            // the load, as a scene change would.
            GameObject.ClearScene();
            host.Mod.OnSceneWasLoaded(1, "Next");
            Assert.EndsWith("unfrozen\n", host.Log);
            Assert.False(AudioListener.pause);
            host.Rig();
            host.Camera.transform.position = new Vector3(5f, 1.7f, 0f);
            Hold(host, new GameObject("Cup").AddComponent<HVRGrabbable>(), true);
            // The new left hand holds the cup, so this press must not toggle; that shows the mod
            // reads the new rig's hand, and the wave at x = 5 shows it follows the new camera.
            host.Press(host.Left);
            Assert.False(AudioListener.pause);
            host.Press(host.Right);
            Assert.Equal(5f, Assert.Single(Effects("TimeStopWave")).transform.position.x);
            Assert.Single(Volumes());
        }

        [Fact]
        public void QuittingUndoesTheStopAndClosesTheSound()
        {
            var host = new Host();
            Rigidbody body = Bodies(Host.Ragdoll("Enemy"))[0];
            host.Press(host.Right);
            // Quitting during a stop must bring the bodies and audio back and close the sound, so
            // the MCI status query then fails.
            host.Mod.OnApplicationQuit();
            Assert.False(body.isKinematic);
            Assert.False(AudioListener.pause);
            Assert.Equal("error 263", SoundMode());
        }

        [Fact]
        public void EveryThreeHundredFramesTheCostsAreLoggedAndCountedAgain()
        {
            var host = new Host();
            host.Frames(299);
            Assert.DoesNotContain("perf update=", host.Log);
            // 299 plus 300 frames make 599, past frame 300 but short of 600, so exactly one cost
            // line is expected, with its counts at zero.
            host.Frames(300);
            Assert.Single(Regex.Matches(host.Log, "perf update=[0-9.]+ .* bodies=0 projs=0"));
        }
    }
}
