// Stand-in for the game's own assemblies (its HurricaneVR player rig and its active-ragdoll enemies),
// which can't run here. It is not the game: only the members that the mod calls, which the host
// (example/) places in its scene and drives.
using UnityEngine;

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : Component { }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : Component { }
}

namespace Il2CppHurricaneVR.Framework.ControllerInput
{
    public struct HVRButtonState
    {
        public bool Active;
    }

    public class HVRController
    {
        public HVRButtonState TriggerButtonState;
        public HVRButtonState GripButtonState;
        public HVRButtonState SecondaryButtonState;
    }
}

namespace Il2Cpp
{
    using Il2CppHurricaneVR.Framework.ControllerInput;

    public class HVRHexaBodyInputs : Component
    {
        public HVRController LeftController = new HVRController();
        public HVRController RightController = new HVRController();
    }
}

namespace Il2CppActiveRagdoll
{
    public class StickHealth : Component
    {
        public enum DamageType { Explosion }

        public float health;

        public void HitByBullet(Vector3 hitPoint, float damage, bool headshot) => health -= damage;

        public void ReceivedGeneralDamage(float damage, DamageType type, string bodyPart, object source) => health -= damage;
    }
}
