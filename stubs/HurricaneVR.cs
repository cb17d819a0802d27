// Stand-in for the HurricaneVR interaction framework as the game ships it: grabbables, hand grabbers
// and controllers, whose state the host's part sets as the player's hands would.
namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : UnityEngine.MonoBehaviour
    {
        public bool IsBeingHeld { get; set; }
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    using Il2CppHurricaneVR.Framework.Core;
    using Il2CppHurricaneVR.Framework.Shared;

    public class HVRHandGrabber : UnityEngine.MonoBehaviour
    {
        public HVRHandSide HandSide { get; set; }
        public HVRGrabbable HeldObject { get; set; }
        public HVRGrabbable GrabbedTarget { get; set; }
    }
}

namespace Il2CppHurricaneVR.Framework.Shared
{
    public enum HVRHandSide { Left, Right }

    public enum HVRControllerType { Oculus, Vive }

    public struct HVRButtonState
    {
        public bool Active;
    }

    public class HVRController : UnityEngine.MonoBehaviour
    {
        public HVRHandSide Side { get; set; }
        public HVRControllerType ControllerType { get; set; }
        public HVRButtonState SecondaryButtonState;
        public HVRButtonState TrackpadButtonState;
        public HVRButtonState MenuButtonState;
    }
}
