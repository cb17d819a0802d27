// Stand-in for the game's own classes: the player's static references and the scripts that the mod
// finds by type. They hold state only; the host's part plays the game around them.
using Il2CppHurricaneVR.Framework.Shared;
using UnityEngine;

namespace Il2Cpp
{
    public static class PlayerStaticReferences
    {
        public static HVRHexaBodyInputs hexaInputs;
        public static GameObject playerHeadStatic;
        public static GameObject playerUpperChestStatic;
        public static GameObject playerHexaPelvisStatic;
    }

    public class HVRHexaBodyInputs : MonoBehaviour
    {
        public HVRController LeftController { get; set; }
        public HVRController RightController { get; set; }
    }

    public class StickGunManager : MonoBehaviour
    {
        public bool isTimeStopped;
    }

    public class EnemyMeleeManager : MonoBehaviour { }

    public class ZombieSwipeAttackManager : MonoBehaviour { }

    public class ZombieAttackingManager : MonoBehaviour { }

    public class BulletManager : MonoBehaviour { }

    public class BulletManagerEnemy : MonoBehaviour { }

    public class PelletManager : MonoBehaviour { }

    public class GrenadeScript : MonoBehaviour { }
}

namespace Il2CppActiveRagdoll
{
    public class StickHealth : MonoBehaviour { }
}
