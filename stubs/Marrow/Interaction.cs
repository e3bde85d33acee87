/*
 * Stand-in for the game's hands, grips and hosts (Il2CppSLZ.Marrow): a hand attaches to a grip,
 * which raises BoneLib's grip hooks, and keeps the held object's pose relative to itself so the
 * host can carry it along; controllers hold the trigger, grip force and B that the host sets.
 * Holster slots, the player's damage receiver, hand poses and entities only hold their data.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public sealed class HandController : Object
    {
        public float Trigger, GripForce; public bool B;
        public bool GetBButton() => B;
        public float GetGripForce() => GripForce;
    }

    public sealed class HandAnimator : Object
    {
        public HandPose Pose { get; private set; }
        public void SetHandPose(HandPose pose, float blend) => Pose = pose;
    }

    public sealed class Hand : MonoBehaviour
    {
        public HandController Controller { get; set; } = new();
        public HandAnimator Animator { get; set; } = new();
        public ConfigurableJoint joint { get; set; }
        public Grip AttachedReceiver { get; internal set; }
        // The held body's pose in the hand's frame, kept from the moment of attaching.
        public Vector3 HeldPosition; public Quaternion HeldRotation = Quaternion.identity;
        public float GetIndexTriggerAxis() => Controller.Trigger;

        /// <summary>Takes hold of the first grip on the object or below it.</summary>
        public void AttachObject(GameObject target)
        {
            Grip grip = target.GetComponent<Grip>() ?? target.transform.GetComponentInChildren<Grip>();
            if (!grip || AttachedReceiver) return;
            AttachedReceiver = grip;
            grip.attachedHands.Add(this);
            KeepHeld();
            BoneLib.Hooking.OnGripAttached?.Invoke(grip, this);
        }

        /// <summary>Host handle: lets go of the held grip.</summary>
        public void DetachObject()
        {
            Grip grip = AttachedReceiver;
            if (grip is null) return;
            grip.attachedHands.Remove(this);
            AttachedReceiver = null;
            BoneLib.Hooking.OnGripDetached?.Invoke(grip, this);
        }

        /// <summary>The body the hand carries: the held grip's rigidbody, or the grip's own object.</summary>
        public Component Held => AttachedReceiver ? (Component)AttachedReceiver.GetComponentInParent<Rigidbody>() ?? AttachedReceiver.transform : null;

        // Records the held body's pose in the hand's frame as it stands now.
        internal void KeepHeld()
        {
            Transform held = Held.transform;
            HeldPosition = Quaternion.Inverse(transform.rotation) * (held.position - transform.position);
            HeldRotation = Quaternion.Inverse(transform.rotation) * held.rotation;
        }

        /// <summary>Host handle: puts the held body where the hand holds it.</summary>
        public void Carry()
        {
            if (!AttachedReceiver) return;
            Held.transform.SetPositionAndRotation(transform.position + transform.rotation * HeldPosition, transform.rotation * HeldRotation);
        }
    }

    public sealed class IGrippable : Il2CppSystem.Object
    {
        public IGrippable(Il2CppObjectBase target) => Target = target;
        public Il2CppObjectBase Target { get; }
    }

    [System.Flags] public enum InteractionOptions { None = 0, ForcePullGrip = 1, Stickiness = 2 }

    public sealed class Grip : MonoBehaviour
    {
        public IGrippable Host;
        public List<Hand> attachedHands = new();
        public float defaultGripDistance = 0.1f, radius = 0.05f;
        public HandPose handPose;
        public InteractionOptions gripOptions;
        public Interaction.MarrowEntity _marrowEntity;
        public Transform targetTransform;
        public bool HasAttachedHands() => attachedHands.Count > 0;
        public Hand GetHand() => attachedHands.Count > 0 ? attachedHands[0] : null;
        public void SetHandPose(Hand hand, HandPose pose) => hand.Animator.SetHandPose(pose, 0f);
        public void SetTargetInWorld(Hand hand, Vector3 position, Quaternion rotation)
        {
            // The hand now meets the grip at that target: keep the body where it is relative to it.
            hand.transform.SetPositionAndRotation(position, rotation);
            hand.KeepHeld();
        }
        // There is no hand joint to rebuild: the host carries the held body itself.
        public void UpdateJointConfiguration(Hand hand) { }
        public void ForceDetach() { foreach (Hand hand in attachedHands.ToArray()) hand.DetachObject(); }
    }

    public sealed class InteractableHost : MonoBehaviour
    {
        public List<Grip> _grips = new();
        public List<Forklift.ForcePullGrip> _fpGrips = new();
        public bool IsAttached => _grips.Exists(g => g && g.HasAttachedHands());
    }

    public sealed class HandPose : ScriptableObject
    {
        public struct PoseData
        {
            public Quaternion thumb1, index1, middle1, ring1, pinky1;
            public float thumb2, thumb3, index2, index3, middle2, middle3, ring2, ring3, pinky2, pinky3;
        }
        public sealed class PoseDataGroup : Il2CppSystem.Object
        {
            public float radius;
            public Il2CppStructArray<PoseData> poseArray;
        }
        public Il2CppReferenceArray<PoseDataGroup> poseData;
    }

    public enum SlotType { SideArm, BackLt, BackRt, Belt, Chest }

    public sealed class WeaponSlot : MonoBehaviour { public InteractableHost interactableHost; }

    /// <summary>A holster: the slotted host's object sits on the slot until dropped.</summary>
    public sealed class InventorySlotReceiver : MonoBehaviour
    {
        public SlotType slotType;
        public WeaponSlot _slottedWeapon;
        public bool InsertInSlot(InteractableHost host)
        {
            if (_slottedWeapon || !host) return false;
            _slottedWeapon = host.GetComponent<WeaponSlot>() ?? host.gameObject.AddComponent<WeaponSlot>();
            _slottedWeapon.interactableHost = host;
            host.transform.SetParent(transform, false);
            host.transform.localPosition = Vector3.zero; host.transform.localRotation = Quaternion.identity;
            return true;
        }
        public void DropWeapon()
        {
            if (_slottedWeapon && _slottedWeapon.interactableHost) _slottedWeapon.interactableHost.transform.SetParent(null, true);
            _slottedWeapon = null;
        }
    }

    /// <summary>The player's body: its collision handling counts a hit.</summary>
    public sealed class PlayerDamageReceiver : MonoBehaviour
    {
        public static int Hits;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter(Collision collision) => Hits++;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    /// <summary>A muscle of the player's puppet: its collision handling counts a hit on the player.</summary>
    public sealed class MuscleCollisionBroadcaster : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnCollisionEnter(Collision collision) => PlayerDamageReceiver.Hits++;
    }
}

namespace Il2CppSLZ.Marrow.Forklift
{
    public sealed class ForcePullGrip : MonoBehaviour
    {
        public float maxSpeed = 5;
        public Grip _grip;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public sealed class RigidbodyInfo
    {
        public float mass;
        public Vector3 centerOfMass, inertiaTensor;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
    }

    public sealed class MarrowBody : MonoBehaviour
    {
        public Bounds _bounds;
        public RigidbodyInfo _defaultRigidbodyInfo = new();
    }

    public sealed class MarrowEntity : MonoBehaviour
    {
        public void Teleport(Vector3 position, Quaternion rotation, bool resetVelocity) => transform.SetPositionAndRotation(position, rotation);
    }

    public sealed class Tracker : MonoBehaviour { }
}
