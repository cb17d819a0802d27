using System;
using System.IO;
using System.Reflection;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using MelonLoader;
using UnityEngine;

namespace TimeStop.Example
{
    /// <summary>
    /// Does the host's part on the stand-ins: loads the mod as MelonLoader does, builds the player's
    /// rig and ragdolls, and runs the frame loop that calls the mod's callbacks.
    /// </summary>
    public sealed class Host
    {
        public readonly MelonMod Mod;
        public HVRController Left, Right;
        public HVRHandGrabber LeftHand, RightHand;
        public Camera Camera;
        public Rigidbody PlayerBody;

        /// <summary>
        /// Starts from an empty scene, creates the mod named by the assembly's MelonInfo, calls
        /// OnInitializeMelon and builds the player's rig.
        /// </summary>
        public Host()
        {
            GameObject.ClearScene();
            AudioListener.pause = false;
            Type type = Assembly.Load("TimeStop").GetCustomAttribute<MelonInfoAttribute>().ModType;
            Mod = (MelonMod)Activator.CreateInstance(type);
            File.Delete(LogPath);
            Mod.OnInitializeMelon();
            Rig();
        }

        /// <summary>The mod's log, written to Core.LogPath.</summary>
        public string LogPath => (string)Mod.GetType().GetField("LogPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

        /// <summary>
        /// The player: head, chest and pelvis (a moving body) under one root with a StickHealth, a
        /// camera for both eyes, two hand grabbers and the inputs with both controllers.
        /// </summary>
        public void Rig()
        {
            var player = new GameObject("Player");
            player.AddComponent<StickHealth>();
            PlayerStaticReferences.playerHeadStatic = Child(player, "Head");
            PlayerStaticReferences.playerUpperChestStatic = Child(player, "Chest");
            PlayerStaticReferences.playerHexaPelvisStatic = Child(player, "Pelvis");
            PlayerBody = PlayerStaticReferences.playerHexaPelvisStatic.AddComponent<Rigidbody>();
            PlayerBody.velocity = new Vector3(0f, 0f, 1f);
            Camera = PlayerStaticReferences.playerHeadStatic.AddComponent<Camera>();
            Camera.stereoTargetEye = StereoTargetEyeMask.Both;
            Camera.transform.position = new Vector3(0f, 1.7f, 0f);
            LeftHand = Child(player, "LeftHand").AddComponent<HVRHandGrabber>();
            LeftHand.HandSide = HVRHandSide.Left;
            RightHand = Child(player, "RightHand").AddComponent<HVRHandGrabber>();
            RightHand.HandSide = HVRHandSide.Right;
            var inputs = Child(player, "Inputs").AddComponent<HVRHexaBodyInputs>();
            inputs.LeftController = Left = Child(player, "LeftController").AddComponent<HVRController>();
            inputs.RightController = Right = Child(player, "RightController").AddComponent<HVRController>();
            Left.Side = HVRHandSide.Left;
            Right.Side = HVRHandSide.Right;
            PlayerStaticReferences.hexaInputs = inputs;
        }

        /// <summary>An enemy ragdoll: a StickHealth root with an Animator and two moving bodies.</summary>
        public static GameObject Ragdoll(string name)
        {
            var root = new GameObject(name);
            root.AddComponent<StickHealth>();
            root.AddComponent<Animator>();
            Body(root, "Torso", new Vector3(0.5f, 0f, 0f));
            Body(root, "Skull", new Vector3(0f, -0.4f, 0.3f)).angularVelocity = new Vector3(0f, 2f, 0f);
            return root;
        }

        public static Rigidbody Body(GameObject parent, string name, Vector3 velocity)
        {
            Rigidbody rb = (parent == null ? new GameObject(name) : Child(parent, name)).AddComponent<Rigidbody>();
            rb.velocity = velocity;
            return rb;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            var g = new GameObject(name);
            g.transform.parent = parent.transform;
            return g;
        }

        /// <summary>Runs frames of dt seconds, each a fixed step and then an update.</summary>
        public void Frames(int count, float dt = 0.02f)
        {
            for (int i = 0; i < count; i++)
            {
                Time.unscaledDeltaTime = dt;
                Time.unscaledTime += dt;
                Mod.OnFixedUpdate();
                Mod.OnUpdate();
            }
        }

        /// <summary>Presses the controller's secondary button for one frame, then releases it for one.</summary>
        public void Press(HVRController controller)
        {
            controller.SecondaryButtonState.Active = true;
            Frames(1);
            controller.SecondaryButtonState.Active = false;
            Frames(1);
        }
    }
}
