// Stand-in for H3VR's game code (FistVR, the game's Assembly-CSharp), written from this
// project's callers. It is not the game.
using UnityEngine;

namespace FistVR
{
    public class HandInput
    {
        public float TriggerFloat;
        public bool TriggerDown;
        public bool TouchpadDown;
        public bool TouchpadPressed;
        public Vector2 TouchpadAxes;
        public bool BYButtonDown;
        public bool BYButtonPressed;
        public bool AXButtonDown;
        public Vector3 Pos;
        public Vector3 VelLinearWorld;
        public Vector3 VelLinearLocal;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public bool IsInStreamlinedMode;
        public FVRViveHand OtherHand;
        public Transform PalmTransform;
        public FVRInteractiveObject CurrentInteractable;
        public FVRQuickBeltSlot CurrentHoveredQuickbeltSlot;

        protected void Awake()
        {
            if (Input == null)
            {
                Input = new HandInput();
            }
            if (PalmTransform == null)
            {
                PalmTransform = transform;
            }
        }

        /// <summary>
        /// Only passes UpdateInteraction to the held object and reads no controller. In H3VR the
        /// hand also polls the controller and fills Input each frame; here a caller sets Input's
        /// fields itself.
        /// </summary>
        protected void Update()
        {
            if (CurrentInteractable != null)
            {
                CurrentInteractable.UpdateInteraction(this);
            }
            else
            {
                CurrentInteractable = null;
            }
        }

        // The stand-in's own grab call: the hand takes hold of obj.
        public void Grab(FVRInteractiveObject obj)
        {
            if (obj == null || !obj.IsInteractable())
            {
                return;
            }
            if (CurrentInteractable != null)
            {
                Release();
            }
            CurrentInteractable = obj;
            obj.BeginInteraction(this);
        }

        // The stand-in's own let-go call.
        public void Release()
        {
            FVRInteractiveObject held = CurrentInteractable;
            CurrentInteractable = null;
            if (held != null)
            {
                held.EndInteraction(this);
            }
        }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public Transform PoseOverride;
        public Transform PoseOverride_Touch;
        public Transform m_grabPointTransform;
        public FVRViveHand m_hand;
        public bool m_hasTriggeredUpSinceBegin;
        protected bool m_isHeld;

        public bool IsHeld
        {
            get { return m_isHeld; }
        }

        public virtual void Awake()
        {
        }

        protected void Update()
        {
            FVRUpdate();
        }

        protected void FixedUpdate()
        {
            FVRFixedUpdate();
        }

        public virtual void OnDestroy()
        {
            if (m_hand != null && m_hand.CurrentInteractable == this)
            {
                m_hand.CurrentInteractable = null;
            }
        }

        public virtual void FVRUpdate()
        {
        }

        public virtual void FVRFixedUpdate()
        {
        }

        public virtual bool IsInteractable()
        {
            return true;
        }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            m_isHeld = true;
            m_hasTriggeredUpSinceBegin = hand != null && hand.Input.TriggerFloat < 0.15f;
        }

        public virtual void UpdateInteraction(FVRViveHand hand)
        {
            m_isHeld = true;
            m_hand = hand;
            if (hand != null && hand.Input.TriggerFloat < 0.15f)
            {
                m_hasTriggeredUpSinceBegin = true;
            }
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_hand = null;
            m_isHeld = false;
        }

        public virtual void SimpleInteraction(FVRViveHand hand)
        {
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum InterpStyle
        {
            Translate,
            Rotation
        }

        public enum Axis
        {
            X,
            Y,
            Z
        }

        public Rigidbody RootRigidbody;
        public FVRAlternateGrip AltGrip;
        public bool IsAltHeld;

        public override void Awake()
        {
            base.Awake();
            RootRigidbody = GetComponent<Rigidbody>();
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            IsAltHeld = false;
        }

        public virtual void OnCollisionEnter(Collision col)
        {
        }

        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            if (t == null)
            {
                return;
            }
            Vector3 v = interp == InterpStyle.Rotation ? t.localEulerAngles : t.localPosition;
            switch (axis)
            {
                case Axis.X:
                    v.x = val;
                    break;
                case Axis.Y:
                    v.y = val;
                    break;
                default:
                    v.z = val;
                    break;
            }
            if (interp == InterpStyle.Rotation)
            {
                t.localEulerAngles = v;
            }
            else
            {
                t.localPosition = v;
            }
        }
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;

        public override void BeginInteraction(FVRViveHand hand)
        {
            if (PrimaryObject != null && !PrimaryObject.IsHeld && hand != null)
            {
                // The hand holds the primary object through this grip.
                hand.CurrentInteractable = PrimaryObject;
                PrimaryObject.IsAltHeld = true;
                PrimaryObject.BeginInteraction(hand);
                return;
            }
            base.BeginInteraction(hand);
            if (PrimaryObject != null)
            {
                PrimaryObject.AltGrip = this;
            }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            if (PrimaryObject != null && PrimaryObject.AltGrip == this)
            {
                PrimaryObject.AltGrip = null;
            }
            base.EndInteraction(hand);
        }
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public FVRPhysicalObject HeldObject;
    }
}
