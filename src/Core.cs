using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppActiveRagdoll;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[assembly: MelonInfo(typeof(TimeStop.Core), "TimeStop", "1.0.0", "unknown")]

namespace TimeStop
{
    public class Core : MelonMod
    {
        private const string LogPath = @"D:\BrutalistickVrWork\Probe\timestop.log";

        private HVRHexaBodyInputs _inputs;
        private bool _wasB, _frozen, _soundReady;
        private bool _audioPausedPrev;
        private float _updateMs, _fixedMs, _msNew, _msGrab, _msProj, _msFx;
        private int _perfFrames, _perfFixedFrames;
        private Camera _cam;

        private struct Saved
        {
            public bool kinematic;
            public bool gravity;
            public Vector3 velocity;
            public Vector3 angular;
        }

        private readonly List<KeyValuePair<Behaviour, bool>> _savedScripts = new List<KeyValuePair<Behaviour, bool>>();
        private readonly List<KeyValuePair<StickGunManager, bool>> _savedGunFlags = new List<KeyValuePair<StickGunManager, bool>>();

        private sealed class FrozenBody
        {
            public Rigidbody rb;
            public Transform root;
            public Saved state;
            public Vector3 startPos;
        }

        private readonly List<FrozenBody> _saved = new List<FrozenBody>();
        private readonly List<KeyValuePair<Animator, float>> _savedAnimators = new List<KeyValuePair<Animator, float>>();

        private sealed class FlowParticle
        {
            public Transform tr;
            public Material mat;
            public Vector3 vel;
            public float life;
        }

        private readonly List<FlowParticle> _flow = new List<FlowParticle>();
        private Material _flowPurple;
        private Material _flowBlue;

        private GameObject _grayGo;
        private Volume _grayVolume;
        private VolumeProfile _grayProfile;
        private ColorAdjustments _grayAdjust;

        /// <summary>
        /// The global volume is built once and then only toggled. Priority 100 puts it above
        /// ordinary volumes, and saturation -100 gives full grayscale. Errors are logged, not
        /// thrown.
        /// </summary>
        private void SetGray(bool on)
        {
            try
            {
                if (on)
                {
                    if (_grayGo == null)
                    {
                        _grayGo = new GameObject("TimeStopGray");
                        _grayVolume = _grayGo.AddComponent<Volume>();
                        _grayVolume.isGlobal = true;
                        _grayVolume.priority = 100f;
                        _grayProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                        _grayAdjust = _grayProfile.Add<ColorAdjustments>(true);
                        _grayVolume.sharedProfile = _grayProfile;
                    }
                    _grayAdjust.saturation.SetValue(new ClampedFloatParameter(-100f, -100f, 100f, true));
                    _grayGo.SetActive(true);
                }
                else if (_grayGo != null)
                {
                    _grayGo.SetActive(false);
                }
            }
            catch (Exception e)
            {
                Write("gray failed " + e.Message);
            }
        }

        private sealed class Wave
        {
            public Transform tr;
            public Material mat;
            public float age;
        }

        private readonly List<Wave> _waves = new List<Wave>();

        /// <summary>
        /// Expanding sphere centred 0.9 m below the camera. Its collider is removed so it cannot
        /// push bodies. Nothing is spawned without a camera or without the shader.
        /// </summary>
        private void SpawnWave()
        {
            try
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null || _cam == null)
                {
                    return;
                }
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                g.name = "TimeStopWave";
                Material m = new Material(sh);
                m.color = new Color(0.65f, 0.55f, 1f, 0.16f);
                g.GetComponent<Renderer>().material = m;
                Vector3 pos = _cam.transform.position;
                pos.y -= 0.9f;
                g.transform.position = pos;
                g.transform.localScale = Vector3.one * 0.2f;
                _waves.Add(new Wave { tr = g.transform, mat = m, age = 0f });
            }
            catch (Exception e)
            {
                Write("wave failed " + e.Message);
            }
        }

        private void UpdateWaves(float dt)
        {
            // Iterates backward so RemoveAt does not skip the next entry. Waves whose object is
            // gone are dropped.
            for (int i = _waves.Count - 1; i >= 0; i--)
            {
                Wave w = _waves[i];
                if (w == null || w.tr == null)
                {
                    _waves.RemoveAt(i);
                    continue;
                }
                w.age += dt;
                // Over 0.95 s the scale grows from 0.2 to 9 and the alpha falls from 0.16 to 0. At
                // 0.475 s, u = 0.5, so the scale is 4.6 and the alpha 0.08.
                float u = Mathf.Clamp01(w.age / 0.95f);
                w.tr.localScale = Vector3.one * Mathf.Lerp(0.2f, 9f, u);
                if (w.mat != null)
                {
                    w.mat.color = new Color(0.65f, 0.55f, 1f, 0.16f * (1f - u));
                }
                if (u >= 1f)
                {
                    UnityEngine.Object.Destroy(w.tr.gameObject);
                    UnityEngine.Object.Destroy(w.mat);
                    _waves.RemoveAt(i);
                }
            }
        }

        private void ClearWaves()
        {
            for (int i = 0; i < _waves.Count; i++)
            {
                if (_waves[i] != null && _waves[i].tr != null)
                {
                    try
                    {
                        UnityEngine.Object.Destroy(_waves[i].tr.gameObject);
                        UnityEngine.Object.Destroy(_waves[i].mat);
                    }
                    catch { }
                }
            }
            _waves.Clear();
        }

        public override void OnInitializeMelon()
        {
            string dir = System.IO.Path.Combine(Application.dataPath, "..", "Mods", "TimeStop");
            System.IO.Directory.CreateDirectory(dir);
            string wav = System.IO.Path.Combine(dir, "timestop.wav");
            // Sound is enabled only if the file exists and Mci.Open reports success.
            _soundReady = System.IO.File.Exists(wav) && Mci.Open("timestop", wav, 0.9f);
            Write("init sound=" + _soundReady);
        }

        /// <summary>
        /// References from the old scene are dropped here. A stop still active is undone so nothing
        /// from the old scene stays frozen.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            _cam = null;
            _camSearchFrames = 0;
            _hands = null;
            if (_frozen)
            {
                Unfreeze();
            }
        }

        public override void OnApplicationQuit()
        {
            if (_frozen)
            {
                Unfreeze();
            }
            Mci.Close("timestop");
        }

        public override void OnUpdate()
        {
            float t0 = Time.realtimeSinceStartup;
            if (_inputs == null)
            {
                try { _inputs = PlayerStaticReferences.hexaInputs; } catch { }
            }
            if (_inputs == null)
            {
                return;
            }
            // The camera search gives up after 120 frames per scene. It takes the first camera
            // that renders to both eyes. Until one is found, the wave is skipped and the particles
            // start at the world origin.
            if (_cam == null && _camSearchFrames < 120)
            {
                _camSearchFrames++;
                var cams = Camera.allCameras;
                if (cams != null)
                {
                    for (int i = 0; i < cams.Length; i++)
                    {
                        if (cams[i] != null && cams[i].stereoTargetEye == StereoTargetEyeMask.Both)
                        {
                            _cam = cams[i];
                            break;
                        }
                    }
                }
            }

            // A press on either free hand toggles. With _wasB, the toggle fires only on the press
            // edge, so holding the button does not flip back and forth.
            bool pressed = (!HandBusy(_inputs.LeftController) && BDown(_inputs.LeftController))
                        || (!HandBusy(_inputs.RightController) && BDown(_inputs.RightController));
            if (pressed && !_wasB)
            {
                if (_frozen)
                {
                    Unfreeze();
                }
                else
                {
                    Freeze();
                }
            }
            _wasB = pressed;

            if (_frozen)
            {
                float t1 = Time.realtimeSinceStartup;
                FreezeNewComers();
                float t2 = Time.realtimeSinceStartup;
                UpdateGrabbed();
                float t3 = Time.realtimeSinceStartup;
                UpdateProjectileScan();
                float t4 = Time.realtimeSinceStartup;
                // Unscaled time drives the effects, so they run whatever Time.timeScale is.
                UpdateFlow(Time.unscaledDeltaTime);
                UpdateWaves(Time.unscaledDeltaTime);
                _msNew += (t2 - t1) * 1000f;
                _msGrab += (t3 - t2) * 1000f;
                _msProj += (t4 - t3) * 1000f;
                _msFx += (Time.realtimeSinceStartup - t4) * 1000f;
            }

            _updateMs += (Time.realtimeSinceStartup - t0) * 1000f;
            _perfFrames++;
            // About every 300 frames this logs per-frame averages in milliseconds and resets all
            // counters. Fixed-step time is averaged over its own step count.
            if (_perfFrames >= 300)
            {
                Write("perf update=" + (_updateMs / _perfFrames).ToString("F2")
                    + " new=" + (_msNew / _perfFrames).ToString("F2")
                    + " grab=" + (_msGrab / _perfFrames).ToString("F2")
                    + " proj=" + (_msProj / _perfFrames).ToString("F2")
                    + " fx=" + (_msFx / _perfFrames).ToString("F2")
                    + " fixed=" + ((_perfFixedFrames > 0) ? (_fixedMs / _perfFixedFrames).ToString("F2") : "0")
                    + " bodies=" + _saved.Count + " projs=" + _projectiles.Count);
                _updateMs = 0f;
                _fixedMs = 0f;
                _msNew = 0f;
                _msGrab = 0f;
                _msProj = 0f;
                _msFx = 0f;
                _perfFrames = 0;
                _perfFixedFrames = 0;
            }
        }

        public override void OnFixedUpdate()
        {
            float t = Time.realtimeSinceStartup;
            if (_frozen)
            {
                UpdateProjectiles();
            }
            _fixedMs += (Time.realtimeSinceStartup - t) * 1000f;
            _perfFixedFrames++;
        }

        private HVRHandGrabber[] _hands;
        private int _camSearchFrames;
        private readonly List<HVRGrabbable> _held = new List<HVRGrabbable>();
        private readonly HashSet<System.IntPtr> _moving = new HashSet<System.IntPtr>();
        private readonly HashSet<System.IntPtr> _grabbedIds = new HashSet<System.IntPtr>();
        private readonly HashSet<Transform> _grabbedRoots = new HashSet<Transform>();
        private readonly HashSet<Transform> _knownRoots = new HashSet<Transform>();
        private float _grabScanTimer;
        private bool _grabDirty;
        private readonly HashSet<System.IntPtr> _prevHeldRb = new HashSet<System.IntPtr>();
        private readonly HashSet<System.IntPtr> _curHeldRb = new HashSet<System.IntPtr>();
        private readonly Dictionary<System.IntPtr, Rigidbody> _rbById = new Dictionary<System.IntPtr, Rigidbody>();
        private float _newComerTimer;
        private float _projScanTimer;

        private sealed class FrozenProjectile
        {
            public Rigidbody rb;
            public bool kinematic;
            public bool slowed;
            public bool dragSaved;
            public float drag;
            public float angularDrag;
            public float sleep;
            public Vector3 realVelocity;
            public Vector3 lastScaledVelocity;
            public Vector3 realAngular;
            public Vector3 lastScaledAngular;
            public Vector3 lastScriptPos;
            public Vector3 lastScaledPos;
            public float lastSeen;
        }

        private readonly Dictionary<int, FrozenProjectile> _projectiles = new Dictionary<int, FrozenProjectile>();
        private readonly List<int> _projPrune = new List<int>();

        /// <summary>
        /// True when a grabber on the same side as this controller holds anything. A press on a
        /// busy hand then does not toggle the stop. Any interop exception counts as not busy.
        /// </summary>
        private bool HandBusy(HVRController c)
        {
            if (c == null)
            {
                return false;
            }
            HVRHandSide side;
            try
            {
                side = c.Side;
            }
            catch
            {
                return false;
            }
            if (_hands == null)
            {
                // The grabber list is cached until the next scene load. Grabbers created later in
                // the scene are not picked up.
                _hands = UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>();
            }
            if (_hands == null)
            {
                return false;
            }
            for (int i = 0; i < _hands.Length; i++)
            {
                HVRHandGrabber g = _hands[i];
                if (g == null)
                {
                    continue;
                }
                try
                {
                    if (g.HandSide != side)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                try
                {
                    if (g.HeldObject != null && g.HeldObject.IsBeingHeld)
                    {
                        return true;
                    }
                }
                catch { }
                try
                {
                    if (g.GrabbedTarget != null && g.GrabbedTarget.IsBeingHeld)
                    {
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// On Vive controllers the trackpad or the menu button toggles. On all other controllers
        /// the secondary button does.
        /// </summary>
        private static bool BDown(HVRController c)
        {
            if (c == null)
            {
                return false;
            }
            try
            {
                if (c.ControllerType == HVRControllerType.Vive)
                {
                    return c.TrackpadButtonState.Active || c.MenuButtonState.Active;
                }
            }
            catch { }
            try
            {
                return c.SecondaryButtonState.Active;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A transform counts as player when it shares a root with the player's head, upper chest
        /// or pelvis. Any missing reference means not player.
        /// </summary>
        private static bool IsPlayer(Transform t)
        {
            Transform root = t == null ? null : t.root;
            if (root == null)
            {
                return false;
            }
            try
            {
                var head = PlayerStaticReferences.playerHeadStatic;
                var chest = PlayerStaticReferences.playerUpperChestStatic;
                var pelvis = PlayerStaticReferences.playerHexaPelvisStatic;
                if (head != null && head.transform.root == root)
                {
                    return true;
                }
                if (chest != null && chest.transform.root == root)
                {
                    return true;
                }
                if (pelvis != null && pelvis.transform.root == root)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static bool Under(Transform t, Transform root)
        {
            for (int i = 0; i < 12 && t != null; i++, t = t.parent)
            {
                if (t == root)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records only behaviours that are currently enabled, always saved as true. Restoring them
        /// never switches on a script that was already off.
        /// </summary>
        private void DisableBehaviour(Behaviour b)
        {
            if (b == null || !b.enabled)
            {
                return;
            }
            _savedScripts.Add(new KeyValuePair<Behaviour, bool>(b, true));
            b.enabled = false;
        }

        private void DisableAttacksFor(Transform root)
        {
            if (root == null)
            {
                return;
            }
            var guns = root.GetComponentsInChildren<StickGunManager>(true);
            if (guns != null)
            {
                for (int i = 0; i < guns.Length; i++)
                {
                    StickGunManager g = guns[i];
                    if (g == null)
                    {
                        continue;
                    }
                    try
                    {
                        // The flag is recorded only when this code sets it, and it is restored to
                        // false. A gun that was already time-stopped keeps its flag.
                        if (!g.isTimeStopped)
                        {
                            _savedGunFlags.Add(new KeyValuePair<StickGunManager, bool>(g, false));
                            g.isTimeStopped = true;
                        }
                    }
                    catch { }
                    DisableBehaviour(g);
                }
            }
            var melee = root.GetComponentsInChildren<EnemyMeleeManager>(true);
            if (melee != null)
            {
                for (int i = 0; i < melee.Length; i++)
                {
                    DisableBehaviour(melee[i]);
                }
            }
            var swipe = root.GetComponentsInChildren<ZombieSwipeAttackManager>(true);
            if (swipe != null)
            {
                for (int i = 0; i < swipe.Length; i++)
                {
                    DisableBehaviour(swipe[i]);
                }
            }
            var atk = root.GetComponentsInChildren<ZombieAttackingManager>(true);
            if (atk != null)
            {
                for (int i = 0; i < atk.Length; i++)
                {
                    DisableBehaviour(atk[i]);
                }
            }
        }

        private void DisableEnemyAttacks()
        {
            var guns = UnityEngine.Object.FindObjectsOfType<StickGunManager>();
            if (guns != null)
            {
                for (int i = 0; i < guns.Length; i++)
                {
                    StickGunManager g = guns[i];
                    if (g == null)
                    {
                        continue;
                    }
                    try
                    {
                        if (!g.isTimeStopped)
                        {
                            _savedGunFlags.Add(new KeyValuePair<StickGunManager, bool>(g, false));
                            g.isTimeStopped = true;
                        }
                    }
                    catch { }
                    DisableBehaviour(g);
                }
            }
            var melee = UnityEngine.Object.FindObjectsOfType<EnemyMeleeManager>();
            if (melee != null)
            {
                for (int i = 0; i < melee.Length; i++)
                {
                    DisableBehaviour(melee[i]);
                }
            }
            var swipe = UnityEngine.Object.FindObjectsOfType<ZombieSwipeAttackManager>();
            if (swipe != null)
            {
                for (int i = 0; i < swipe.Length; i++)
                {
                    DisableBehaviour(swipe[i]);
                }
            }
            var atk = UnityEngine.Object.FindObjectsOfType<ZombieAttackingManager>();
            if (atk != null)
            {
                for (int i = 0; i < atk.Length; i++)
                {
                    DisableBehaviour(atk[i]);
                }
            }
        }

        /// <summary>
        /// Once a second this catches ragdolls and bullets spawned during the stop. Roots already
        /// frozen in this stop are skipped, and each new root is frozen in the same way Freeze
        /// does it.
        /// </summary>
        private void FreezeNewComers()
        {
            _newComerTimer -= Time.unscaledDeltaTime;
            if (_newComerTimer > 0f)
            {
                return;
            }
            _newComerTimer = 1f;
            var ragdolls = UnityEngine.Object.FindObjectsOfType<StickHealth>();
            if (ragdolls != null)
            {
                // Freeze clears the root set and adds every root it stops, those without bodies
                // too, so it never keeps roots from an earlier stop and no root is saved twice.
                for (int i = 0; i < ragdolls.Length; i++)
                {
                    StickHealth h = ragdolls[i];
                    if (h == null)
                    {
                        continue;
                    }
                    Transform root = h.gameObject.transform;
                    if (_knownRoots.Contains(root))
                    {
                        continue;
                    }
                    var rbs = root.GetComponentsInChildren<Rigidbody>(true);
                    if (rbs != null)
                    {
                        for (int j = 0; j < rbs.Length; j++)
                        {
                            Rigidbody rb = rbs[j];
                            if (rb == null || IsPlayer(rb.transform))
                            {
                                continue;
                            }
                            _saved.Add(new FrozenBody
                            {
                                rb = rb,
                                root = root,
                                startPos = rb.position,
                                state = new Saved
                                {
                                    kinematic = rb.isKinematic,
                                    gravity = rb.useGravity,
                                    velocity = rb.velocity,
                                    angular = rb.angularVelocity,
                                }
                            });
                            rb.velocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                            rb.useGravity = false;
                            rb.isKinematic = true;
                        }
                    }
                    _knownRoots.Add(root);
                    DisableAttacksFor(root);
                    var anims = root.GetComponentsInChildren<Animator>(true);
                    if (anims != null)
                    {
                        for (int j = 0; j < anims.Length; j++)
                        {
                            if (anims[j] == null)
                            {
                                continue;
                            }
                            _savedAnimators.Add(new KeyValuePair<Animator, float>(anims[j], anims[j].speed));
                            anims[j].speed = 0f;
                        }
                    }
                }
            }
            var bullets = UnityEngine.Object.FindObjectsOfType<BulletManager>();
            if (bullets != null)
            {
                for (int i = 0; i < bullets.Length; i++)
                {
                    BulletManager b = bullets[i];
                    if (b == null || !b.enabled)
                    {
                        continue;
                    }
                    // Only scripts that are on are recorded, saved as true. Unfreeze therefore
                    // turns back on only what this stop turned off.
                    _savedScripts.Add(new KeyValuePair<Behaviour, bool>(b, true));
                    b.enabled = false;
                }
            }
            var be = UnityEngine.Object.FindObjectsOfType<BulletManagerEnemy>();
            if (be != null)
            {
                for (int i = 0; i < be.Length; i++)
                {
                    BulletManagerEnemy b = be[i];
                    if (b == null || !b.enabled)
                    {
                        continue;
                    }
                    _savedScripts.Add(new KeyValuePair<Behaviour, bool>(b, true));
                    b.enabled = false;
                }
            }
        }

        /// <summary>
        /// Guesses from the name, then the speed, then any bullet-type script above the body. Any
        /// one match is enough, and a failing check falls through to the next.
        /// </summary>
        private static bool IsProjectile(Rigidbody rb)
        {
            if (rb == null)
            {
                return false;
            }
            try
            {
                string nm = rb.gameObject.name;
                if (!string.IsNullOrEmpty(nm))
                {
                    if (nm.IndexOf("bullet", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("shot", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("pellet", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("slug", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("ammo", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("round", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("bolt", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("dart", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("rocket", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("grenade", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch { }
            try
            {
                float sqr = rb.velocity.sqrMagnitude;
                // 3.24 is 1.8 squared, so anything faster than 1.8 m/s counts. A body without
                // gravity counts from 1.5 m/s (2.25 = 1.5 squared).
                if (sqr > 3.24f)
                {
                    return true;
                }
                if (!rb.useGravity && sqr > 2.25f)
                {
                    return true;
                }
            }
            catch { }
            try
            {
                if (rb.GetComponentInParent<BulletManager>() != null)
                {
                    return true;
                }
                if (rb.GetComponentInParent<BulletManagerEnemy>() != null)
                {
                    return true;
                }
                if (rb.GetComponentInParent<PelletManager>() != null)
                {
                    return true;
                }
                if (rb.GetComponentInParent<GrenadeScript>() != null)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sets every tracked value from the body's current state, with no offset pending and drag
        /// not yet saved.
        /// </summary>
        private static void InitProjectile(FrozenProjectile p)
        {
            Rigidbody rb = p.rb;
            p.kinematic = rb.isKinematic;
            p.realVelocity = rb.velocity;
            p.lastScaledVelocity = rb.velocity;
            p.realAngular = rb.angularVelocity;
            p.lastScaledAngular = rb.angularVelocity;
            p.lastScriptPos = rb.position;
            p.lastScaledPos = rb.position;
            p.slowed = false;
            p.dragSaved = false;
        }

        /// <summary>
        /// Applies only to entries that UpdateProjectiles has started holding. Velocity is restored
        /// only for non-kinematic bodies. Afterwards the tracking fields are set to the current
        /// values, so the entry can be held again from a clean start.
        /// </summary>
        private static void RestoreProjectile(FrozenProjectile p)
        {
            if (p == null || p.rb == null || !p.slowed)
            {
                return;
            }
            Rigidbody rb = p.rb;
            try
            {
                if (!p.kinematic)
                {
                    rb.velocity = p.realVelocity;
                    rb.angularVelocity = p.realAngular;
                    rb.WakeUp();
                }
                if (p.dragSaved)
                {
                    rb.drag = p.drag;
                    rb.angularDrag = p.angularDrag;
                    rb.sleepThreshold = p.sleep;
                }
                Vector3 v = rb.velocity;
                p.realVelocity = v;
                p.lastScaledVelocity = v;
                Vector3 a = rb.angularVelocity;
                p.realAngular = a;
                p.lastScaledAngular = a;
                Vector3 pos = rb.position;
                p.lastScriptPos = pos;
                p.lastScaledPos = pos;
            }
            catch { }
            p.slowed = false;
            p.dragSaved = false;
        }

        private void RestoreProjectiles()
        {
            foreach (KeyValuePair<int, FrozenProjectile> kv in _projectiles)
            {
                RestoreProjectile(kv.Value);
            }
            _projectiles.Clear();
        }

        /// <summary>
        /// Runs every 0.04 s of unscaled time and walks every Rigidbody in the scene, so it is the
        /// costliest scan. Player bodies, anything under an HVRGrabbable, and anything currently
        /// held are never tracked.
        /// </summary>
        private void UpdateProjectileScan()
        {
            _projScanTimer -= Time.unscaledDeltaTime;
            if (_projScanTimer > 0f)
            {
                return;
            }
            _projScanTimer = 0.04f;
            var rbs = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
            if (rbs == null)
            {
                return;
            }
            float now = Time.unscaledTime;
            for (int i = 0; i < rbs.Length; i++)
            {
                Rigidbody rb = rbs[i];
                if (rb == null || IsPlayer(rb.transform))
                {
                    continue;
                }
                if (rb.GetComponentInParent<HVRGrabbable>() != null)
                {
                    continue;
                }
                if (_grabbedIds.Contains(rb.Pointer))
                {
                    continue;
                }
                if (!IsProjectile(rb))
                {
                    continue;
                }
                // Projectiles are keyed by instance ID, while held bodies are keyed by their
                // native Pointer. The two keys are not interchangeable.
                int id = rb.GetInstanceID();
                if (_projectiles.ContainsKey(id))
                {
                    continue;
                }
                // At most 200 projectiles are tracked. Once the cap is reached, the rest of this
                // scan stops adding entries.
                if (_projectiles.Count >= 200)
                {
                    break;
                }
                FrozenProjectile p;
                if (!_projectiles.TryGetValue(id, out p))
                {
                    p = new FrozenProjectile { rb = rb };
                    InitProjectile(p);
                    _projectiles[id] = p;
                }
                p.lastSeen = now;
            }
            // Drops entries whose body is gone or has been picked up, and gives back their stored
            // velocity before removal, so the player holds a body with its real motion.
            _projPrune.Clear();
            foreach (KeyValuePair<int, FrozenProjectile> kv in _projectiles)
            {
                FrozenProjectile p = kv.Value;
                if (p == null || p.rb == null || _grabbedIds.Contains(p.rb.Pointer))
                {
                    _projPrune.Add(kv.Key);
                }
            }
            for (int i = 0; i < _projPrune.Count; i++)
            {
                int key = _projPrune[i];
                RestoreProjectile(_projectiles[key]);
                _projectiles.Remove(key);
            }
        }

        /// <summary>
        /// Runs each fixed step while frozen. Projectiles are not made kinematic. Their velocity is
        /// set to zero every step, and whatever the engine or game scripts add in between goes into
        /// realVelocity, to be given back on resume.
        /// </summary>
        private void UpdateProjectiles()
        {
            if (_projectiles.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<int, FrozenProjectile> kv in _projectiles)
            {
                FrozenProjectile p = kv.Value;
                if (p == null || p.rb == null)
                {
                    continue;
                }
                Rigidbody rb = p.rb;
                try
                {
                    // If something toggled isKinematic since the last step, the stored data no
                    // longer fits the body. It is restored and re-read in the new mode.
                    if (rb.isKinematic != p.kinematic)
                    {
                        RestoreProjectile(p);
                        InitProjectile(p);
                    }
                    Vector3 curPos = rb.position;
                    if (!p.slowed)
                    {
                        p.slowed = true;
                        p.dragSaved = false;
                        p.realVelocity = rb.velocity;
                        p.lastScaledVelocity = rb.velocity;
                        p.realAngular = rb.angularVelocity;
                        p.lastScaledAngular = rb.angularVelocity;
                        p.lastScriptPos = curPos;
                        p.lastScaledPos = curPos;
                    }
                    // Drag and sleep threshold are set to zero once and saved beforehand, so drag
                    // does not reduce the velocity change that gets measured each step. The saved
                    // values come back in RestoreProjectile.
                    if (!p.kinematic && !p.dragSaved)
                    {
                        p.drag = rb.drag;
                        p.angularDrag = rb.angularDrag;
                        p.sleep = rb.sleepThreshold;
                        rb.drag = 0f;
                        rb.angularDrag = 0f;
                        rb.sleepThreshold = 0f;
                        p.dragSaved = true;
                    }
                    if (!p.kinematic)
                    {
                        // This wakes a sleeping body only if it had a real speed above 0.1 m/s
                        // (0.1 squared is 0.01).
                        if (p.realVelocity.sqrMagnitude > 0.01f)
                        {
                            rb.WakeUp();
                        }
                        Vector3 gv = rb.velocity;
                        // lastScaledVelocity is zero after the first step, so dv is whatever the
                        // engine or game scripts added since then.
                        Vector3 dv = gv - p.lastScaledVelocity;
                        // A jump above 60 m/s in one step is taken as a script setting a new
                        // velocity outright, so that value replaces the stored one instead of
                        // being added to it.
                        if (dv.magnitude > 60f)
                        {
                            p.realVelocity = gv;
                        }
                        else
                        {
                            p.realVelocity += dv;
                        }
                        rb.velocity = Vector3.zero;
                        p.lastScaledVelocity = Vector3.zero;
                        Vector3 ga = rb.angularVelocity;
                        p.realAngular += ga - p.lastScaledAngular;
                        // Caps the stored spin at 80 rad/s so it cannot grow without bound while
                        // frozen.
                        if (p.realAngular.magnitude > 80f)
                        {
                            p.realAngular = p.realAngular.normalized * 80f;
                        }
                        rb.angularVelocity = Vector3.zero;
                        p.lastScaledAngular = Vector3.zero;
                    }
                    else
                    {
                        // A kinematic projectile is moved by its own script. Moves under 6 m per
                        // step are undone with MovePosition back to the held position. A larger
                        // jump is taken as a teleport and becomes the new held position.
                        float ds = (curPos - p.lastScriptPos).magnitude;
                        if (ds > 6f)
                        {
                            p.lastScriptPos = curPos;
                            p.lastScaledPos = curPos;
                        }
                        else
                        {
                            rb.MovePosition(p.lastScaledPos);
                            p.lastScriptPos = curPos;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// A body the player lets go while frozen is put in the projectile table. Its throw
        /// velocity is stored and handed back on resume, and the body stays still meanwhile. Bodies
        /// already tracked, or any beyond the 200 cap, are left alone.
        /// </summary>
        private void FreezeReleased(Rigidbody rb)
        {
            if (rb == null)
            {
                return;
            }
            int id = rb.GetInstanceID();
            if (_projectiles.ContainsKey(id))
            {
                return;
            }
            if (_projectiles.Count >= 200)
            {
                return;
            }
            var p = new FrozenProjectile { rb = rb };
            InitProjectile(p);
            _projectiles[id] = p;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // Held from the start: the next step must not read the zeroed body as its real motion.
            p.slowed = true;
            p.lastScaledVelocity = Vector3.zero;
            p.lastScaledAngular = Vector3.zero;
        }

        /// <summary>
        /// Sets animators under one root to their saved speed (on) or to 0. Under limits the parent
        /// walk to 12 levels, so deeper animators are not matched.
        /// </summary>
        private void SetRootAnimators(Transform root, bool on)
        {
            if (root == null)
            {
                return;
            }
            for (int i = 0; i < _savedAnimators.Count; i++)
            {
                Animator a = _savedAnimators[i].Key;
                if (a == null || !Under(a.transform, root))
                {
                    continue;
                }
                a.speed = on ? _savedAnimators[i].Value : 0f;
            }
        }

        /// <summary>
        /// Every 0.15 s this rebuilds the held set from both hands. Grabbing any Rigidbody of a
        /// frozen ragdoll frees that whole root. Releasing it freezes the root again.
        /// </summary>
        private void UpdateGrabbed()
        {
            _grabScanTimer -= Time.unscaledDeltaTime;
            if (_grabScanTimer <= 0f)
            {
                _grabScanTimer = 0.15f;
                _held.Clear();
                if (_hands == null)
                {
                    _hands = UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>();
                }
                if (_hands != null)
                {
                    for (int i = 0; i < _hands.Length; i++)
                    {
                        HVRHandGrabber g = _hands[i];
                        if (g == null)
                        {
                            continue;
                        }
                        HVRGrabbable heldObj = g.HeldObject;
                        if (heldObj != null && heldObj.IsBeingHeld && !_held.Contains(heldObj))
                        {
                            _held.Add(heldObj);
                        }
                        HVRGrabbable targetObj = g.GrabbedTarget;
                        if (targetObj != null && targetObj.IsBeingHeld && !_held.Contains(targetObj))
                        {
                            _held.Add(targetObj);
                        }
                    }
                }
                _grabbedIds.Clear();
                _curHeldRb.Clear();
                for (int i = 0; i < _held.Count; i++)
                {
                    HVRGrabbable g = _held[i];
                    if (g == null)
                    {
                        continue;
                    }
                    Rigidbody rb = g.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        _grabbedIds.Add(rb.Pointer);
                        _curHeldRb.Add(rb.Pointer);
                        _rbById[rb.Pointer] = rb;
                    }
                    // GetComponentInParent also finds a Rigidbody on the same object, so the same
                    // pointer may be added twice. The HashSets absorb the duplicate.
                    Rigidbody prb = g.GetComponentInParent<Rigidbody>();
                    if (prb != null)
                    {
                        _grabbedIds.Add(prb.Pointer);
                        _curHeldRb.Add(prb.Pointer);
                        _rbById[prb.Pointer] = prb;
                    }
                }
                _grabbedRoots.Clear();
                for (int i = 0; i < _saved.Count; i++)
                {
                    FrozenBody f = _saved[i];
                    if (f == null || f.rb == null)
                    {
                        continue;
                    }
                    if (!_grabbedIds.Contains(f.rb.Pointer))
                    {
                        continue;
                    }
                    if (f.root != null)
                    {
                        _grabbedRoots.Add(f.root);
                    }
                }
                // A pointer that was held in the previous scan and is missing now means a release.
                // That body is handed to FreezeReleased.
                foreach (System.IntPtr id in _prevHeldRb)
                {
                    if (_curHeldRb.Contains(id))
                    {
                        continue;
                    }
                    Rigidbody rb;
                    if (_rbById.TryGetValue(id, out rb))
                    {
                        FreezeReleased(rb);
                    }
                }
                _prevHeldRb.Clear();
                foreach (System.IntPtr id in _curHeldRb)
                {
                    _prevHeldRb.Add(id);
                }
                // The apply pass below runs once per scan, not every frame.
                _grabDirty = true;
            }
            if (!_grabDirty)
            {
                return;
            }
            _grabDirty = false;
            // Nothing to do when no root is held and no body is still moving from an earlier grab.
            if (_grabbedRoots.Count == 0 && _moving.Count == 0)
            {
                return;
            }
            for (int i = 0; i < _saved.Count; i++)
            {
                FrozenBody f = _saved[i];
                Rigidbody rb = f == null ? null : f.rb;
                if (rb == null)
                {
                    continue;
                }
                if (f.root != null && _grabbedRoots.Contains(f.root))
                {
                    // Animators are turned back on only the first time a body of this root becomes
                    // movable. Gravity stays off so the ragdoll hangs where the hand puts it.
                    if (!_moving.Contains(rb.Pointer))
                    {
                        SetRootAnimators(f.root, true);
                    }
                    if (rb.isKinematic)
                    {
                        rb.isKinematic = false;
                    }
                    rb.useGravity = false;
                    _moving.Add(rb.Pointer);
                }
                else if (_moving.Contains(rb.Pointer) || !rb.isKinematic)
                {
                    if (_moving.Contains(rb.Pointer))
                    {
                        // SetRootAnimators does nothing when root is null.
                        SetRootAnimators(f.root, false);
                    }
                    rb.isKinematic = true;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    _moving.Remove(rb.Pointer);
                }
            }
        }

        /// <summary>
        /// Spawns 28 thin cubes, 0.25 m around the head. Each one points and moves outward. The two
        /// materials are created once and shared, so ClearFlow destroys only the objects.
        /// </summary>
        private void SpawnFlow()
        {
            try
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    return;
                }
                if (_flowPurple == null)
                {
                    _flowPurple = new Material(sh);
                    _flowPurple.color = new Color(0.5f, 0.25f, 1f, 0.55f);
                }
                if (_flowBlue == null)
                {
                    _flowBlue = new Material(sh);
                    _flowBlue.color = new Color(0.75f, 0.75f, 1f, 0.5f);
                }
                Vector3 head = _cam != null ? _cam.transform.position : Vector3.zero;
                for (int i = 0; i < 28; i++)
                {
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                    g.name = "TimeStopFlow";
                    // The angle steps 0.79 rad per particle, so 28 particles wrap about 3.5 turns
                    // around the head. The upward part is random, from -0.15 to 0.85, before
                    // normalising.
                    float a = i * 0.79f;
                    Vector3 dir = new Vector3(Mathf.Cos(a), UnityEngine.Random.Range(-0.15f, 0.85f), Mathf.Sin(a));
                    dir = dir.normalized;
                    g.transform.position = head + dir * 0.25f;
                    g.transform.localScale = new Vector3(0.02f, UnityEngine.Random.Range(0.09f, 0.2f), 0.02f);
                    g.transform.rotation = Quaternion.LookRotation(dir);
                    Material m = (i % 2 == 0) ? _flowPurple : _flowBlue;
                    g.GetComponent<Renderer>().sharedMaterial = m;
                    _flow.Add(new FlowParticle
                    {
                        tr = g.transform,
                        mat = m,
                        vel = dir * UnityEngine.Random.Range(1.2f, 3f),
                        life = UnityEngine.Random.Range(0.8f, 1.4f),
                    });
                }
            }
            catch (Exception e)
            {
                Write("flow failed " + e.Message);
            }
        }

        private void UpdateFlow(float dt)
        {
            for (int i = _flow.Count - 1; i >= 0; i--)
            {
                FlowParticle f = _flow[i];
                if (f == null || f.tr == null)
                {
                    _flow.RemoveAt(i);
                    continue;
                }
                f.life -= dt;
                if (f.life <= 0f)
                {
                    UnityEngine.Object.Destroy(f.tr.gameObject);
                    _flow.RemoveAt(i);
                    continue;
                }
                f.tr.position += f.vel * dt;
                Vector3 s = f.tr.localScale;
                // Shrinks by a fixed factor per frame, not per second, so the fade speed depends
                // on frame rate.
                f.tr.localScale = new Vector3(s.x * 0.98f, s.y * 0.985f, s.z * 0.98f);
            }
        }

        private void ClearFlow()
        {
            for (int i = 0; i < _flow.Count; i++)
            {
                if (_flow[i] != null && _flow[i].tr != null)
                {
                    try
                    {
                        UnityEngine.Object.Destroy(_flow[i].tr.gameObject);
                    }
                    catch { }
                }
            }
            _flow.Clear();
        }

        /// <summary>
        /// Starts the stop. Every state change is recorded first so Unfreeze can put it back. If
        /// FindObjectsOfType returns null, the method returns before _frozen is set, and the mod
        /// stays unfrozen.
        /// </summary>
        private void Freeze()
        {
            // This clears the bookkeeping from any earlier stop. Zeroing both timers makes the
            // first frozen update run the newcomer scan and the projectile scan at once.
            _saved.Clear();
            _moving.Clear();
            _grabDirty = false;
            _prevHeldRb.Clear();
            _curHeldRb.Clear();
            _rbById.Clear();
            _savedGunFlags.Clear();
            _newComerTimer = 0f;
            _projScanTimer = 0f;
            _projectiles.Clear();
            _knownRoots.Clear();
            var ragdolls = UnityEngine.Object.FindObjectsOfType<StickHealth>();
            if (ragdolls == null)
            {
                return;
            }
            int count = 0;
            for (int i = 0; i < ragdolls.Length; i++)
            {
                StickHealth h = ragdolls[i];
                if (h == null)
                {
                    continue;
                }
                Transform root = h.gameObject.transform;
                _knownRoots.Add(root);
                var rbs = root.GetComponentsInChildren<Rigidbody>(true);
                if (rbs == null)
                {
                    continue;
                }
                for (int j = 0; j < rbs.Length; j++)
                {
                    Rigidbody rb = rbs[j];
                    if (rb == null)
                    {
                        continue;
                    }
                    if (IsPlayer(rb.transform))
                    {
                        continue;
                    }
                    // Keeps the body's own kinematic flag, gravity and velocities, so one that was
                    // already kinematic or moving gets exactly that back.
                    var st = new Saved
                    {
                        kinematic = rb.isKinematic,
                        gravity = rb.useGravity,
                        velocity = rb.velocity,
                        angular = rb.angularVelocity,
                    };
                    _saved.Add(new FrozenBody { rb = rb, root = root, state = st, startPos = rb.position });
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.useGravity = false;
                    rb.isKinematic = true;
                    count++;
                }
            }

            _savedScripts.Clear();
            var bullets = UnityEngine.Object.FindObjectsOfType<BulletManager>();
            if (bullets != null)
            {
                for (int i = 0; i < bullets.Length; i++)
                {
                    BulletManager b = bullets[i];
                    if (b == null)
                    {
                        continue;
                    }
                    // Unlike DisableBehaviour, this records the real enabled state, so scripts
                    // that were already off stay off after Unfreeze.
                    _savedScripts.Add(new KeyValuePair<Behaviour, bool>(b, b.enabled));
                    b.enabled = false;
                }
            }
            var be = UnityEngine.Object.FindObjectsOfType<BulletManagerEnemy>();
            if (be != null)
            {
                for (int i = 0; i < be.Length; i++)
                {
                    BulletManagerEnemy b = be[i];
                    if (b == null)
                    {
                        continue;
                    }
                    _savedScripts.Add(new KeyValuePair<Behaviour, bool>(b, b.enabled));
                    b.enabled = false;
                }
            }

            // Runs after the bullet scripts are recorded. A behaviour that is already disabled is
            // skipped there, so no script gets two entries.
            DisableEnemyAttacks();

            _savedAnimators.Clear();
            for (int i = 0; i < ragdolls.Length; i++)
            {
                StickHealth h = ragdolls[i];
                if (h == null)
                {
                    continue;
                }
                var anims = h.gameObject.GetComponentsInChildren<Animator>(true);
                if (anims == null)
                {
                    continue;
                }
                for (int j = 0; j < anims.Length; j++)
                {
                    Animator a = anims[j];
                    if (a == null)
                    {
                        continue;
                    }
                    // Keeps each Animator's own speed rather than assuming 1, so custom playback
                    // rates come back unchanged.
                    _savedAnimators.Add(new KeyValuePair<Animator, float>(a, a.speed));
                    a.speed = 0f;
                }
            }

            _frozen = true;
            // AudioListener.pause silences all game audio. The previous value is kept so a pause
            // that was already set is not lifted on resume.
            _audioPausedPrev = AudioListener.pause;
            AudioListener.pause = true;
            SetGray(true);
            SpawnFlow();
            SpawnWave();
            if (_soundReady)
            {
                Mci.Play("timestop");
            }
            Write("frozen bodies=" + count);
        }

        /// <summary>
        /// Undoes Freeze in bulk and is safe to call with empty lists. OnSceneWasLoaded and
        /// OnApplicationQuit also call it, so audio pause and the gray volume never outlive a stop.
        /// </summary>
        private void Unfreeze()
        {
            for (int i = 0; i < _saved.Count; i++)
            {
                FrozenBody f = _saved[i];
                Rigidbody rb = f == null ? null : f.rb;
                if (rb == null)
                {
                    continue;
                }
                Saved s = f.state;
                // A body the player moved while frozen is not reset to its saved state. Its old
                // velocity no longer fits where it is now, so it starts at rest with gravity on,
                // whatever its saved gravity flag was.
                if (_moving.Contains(rb.Pointer))
                {
                    rb.isKinematic = false;
                    rb.useGravity = true;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    continue;
                }
                rb.isKinematic = s.kinematic;
                rb.useGravity = s.gravity;
                rb.velocity = s.velocity;
                rb.angularVelocity = s.angular;
            }
            _saved.Clear();
            _moving.Clear();
            _grabDirty = false;
            _prevHeldRb.Clear();
            _curHeldRb.Clear();
            _rbById.Clear();
            for (int i = 0; i < _savedScripts.Count; i++)
            {
                Behaviour b = _savedScripts[i].Key;
                if (b != null)
                {
                    b.enabled = _savedScripts[i].Value;
                }
            }
            _savedScripts.Clear();
            for (int i = 0; i < _savedGunFlags.Count; i++)
            {
                StickGunManager g = _savedGunFlags[i].Key;
                if (g != null)
                {
                    g.isTimeStopped = _savedGunFlags[i].Value;
                }
            }
            _savedGunFlags.Clear();
            for (int i = 0; i < _savedAnimators.Count; i++)
            {
                Animator a = _savedAnimators[i].Key;
                if (a != null)
                {
                    a.speed = _savedAnimators[i].Value;
                }
            }
            _savedAnimators.Clear();
            // Hands each tracked projectile its accumulated velocity, then empties the table.
            RestoreProjectiles();
            _frozen = false;
            AudioListener.pause = _audioPausedPrev;
            SetGray(false);
            ClearFlow();
            ClearWaves();
            Write("unfrozen");
        }

        /// <summary>
        /// Any logging error is swallowed, so a log that cannot be written never breaks the stop.
        /// </summary>
        private static void Write(string s)
        {
            try
            {
                System.IO.File.AppendAllText(LogPath,
                    "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\n");
            }
            catch { }
        }
    }
}
