/*
 * Drives a Schofield break action from its foregrip. While held, the hand position is turned into
 * a hinge spring target angle, and the latch input (B/Y button or upper touchpad) is written into
 * the weapon's foregripLatch flag. Awake captures the hinge's start position and spring settings
 * and registers this grip on the Schofield found on the hinge's connected body. EndInteraction
 * restores those settings. Every frame the hinge is snapped back to its start position, and its
 * body mass drops while the weapon is both held and alt-held.
 */
using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.Schofield
{
    public class SchofieldForegrip : FVRAlternateGrip
    {

        /// <summary>
        /// These defaults are overwritten in Awake by the hinge's own spring values, which
        /// EndInteraction restores.
        /// </summary>
        private float m_initialTargetPos = 0.0f;
        private float m_initialDamp = 0.05f;
        private float m_initialSpring = 0.05f;

        [Header("Break Action Setup")]
        public Transform BreakBase;
        public HingeJoint Hinge; // the actual hinge joint you interact with

        private Vector3 localPosStart;
        private Rigidbody RB;
        private Schofield Wep;

        private bool wasLatchHeldOpen = false;

        public override void Awake()
        {
            base.Awake();

            localPosStart = Hinge.transform.localPosition;
            RB = Hinge.gameObject.GetComponent<Rigidbody>();

            // The weapon is looked up on the hinge's connected body, not on this object.
            Wep = Hinge.connectedBody.gameObject.GetComponent<Schofield>();
            if (Wep != null) Wep.ForegripRef = this;

            // This mass lasts only until the first fixed update, which then sets 0.001 or 0.1
            // every step.
            if (RB != null)
                RB.mass = 2f;

            JointSpring initSpring = Hinge.spring;
            m_initialSpring = initSpring.spring;
            m_initialDamp = initSpring.damper;
            m_initialTargetPos = initSpring.targetPosition;
        }

        public override void FVRUpdate()
        {
            if (Hinge == null)
                return;

            base.FVRUpdate();

            // prevent looseness/jitter
            if (Vector3.Distance(Hinge.transform.localPosition, localPosStart) > 0.01f)
                Hinge.transform.localPosition = localPosStart;
        }

        public override void FVRFixedUpdate()
        {
            if (RB == null)
                return;

            base.FVRFixedUpdate();

            // A near-zero mass while both grips hold the gun leaves the hinge body almost no
            // inertia against the joint.
            if (Wep.IsHeld && Wep.IsAltHeld)
            {
                RB.mass = 0.001f;
            }
            else
            {
                RB.mass = 0.1f;
            }
        }

        public override bool IsInteractable()
        {
            return true;
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            bool isLatchHeldOpen = false;

            if (hand.IsInStreamlinedMode)
            {
                isLatchHeldOpen = hand.Input.BYButtonPressed;
            }
            else
            {
                Vector2 tpAxes = hand.Input.TouchpadAxes;
                // Only a press in the upper part of the touchpad (y above 0.1) counts as holding
                // the latch. The flag is rewritten every interaction frame.
                isLatchHeldOpen = hand.Input.TouchpadPressed && tpAxes.y > 0.1f;
            }

            Wep.foregripLatch = isLatchHeldOpen;

            base.UpdateInteraction(hand);


            if (Hinge == null)
                return;

            bool handsAreHolding = Wep.IsHeld && this.IsHeld;

            // Player is actively controlling the breakaction
            if (!Wep.IsBreakOpen || handsAreHolding)
            {
                //allow player to control the spring
                Vector3 dif = hand.Input.Pos - Hinge.transform.position;
                // Removing the hinge's right-axis component leaves the hand offset in the plane
                // the break swings in. For example, a hand straight below the pivot lies along
                // -up, so neither clamp fires and the angle from forward is 90 degrees, then
                // capped at the hinge's max limit.
                Vector3 inPlaneDif = Vector3.ProjectOnPlane(dif, BreakBase.right);

                //pointing above the barrel: clamp to the forward axis
                if (Vector3.Angle(inPlaneDif, -BreakBase.up) > 90)
                {
                    inPlaneDif = BreakBase.forward;
                }
                //pointing backwards: clamp to the down axis
                else if (Vector3.Angle(inPlaneDif, BreakBase.forward) > 90)
                {
                    inPlaneDif = -BreakBase.up;
                }

                float currentAngle = Vector3.Angle(inPlaneDif, BreakBase.forward);

                JointSpring spring = Hinge.spring;
                spring.spring = 10.0f;
                spring.damper = 0f;
                spring.targetPosition = Mathf.Clamp(currentAngle, 0.0f, Hinge.limits.max);
                Hinge.spring = spring;

            }
            else
            {
                //otherwise hold the hinge where it is
                JointSpring spring = Hinge.spring;
                // No spring force, light damping and a target equal to the current angle let an
                // open break rest where it is.
                spring.spring = 0.0f;
                spring.damper = 0.1f;
                spring.targetPosition = Hinge.angle;
                Hinge.spring = spring;
            }

            // Hard-lock translation
            Hinge.transform.localPosition = localPosStart;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            Wep.foregripLatch = false;

            if (Hinge != null)
            {
                JointSpring spring = Hinge.spring;
                // Puts back the values captured in Awake, so the hinge returns to its own spring
                // behaviour after release.
                spring.spring = m_initialSpring;
                spring.damper = m_initialDamp;
                spring.targetPosition = m_initialTargetPos;
                Hinge.spring = spring;
            }

            base.EndInteraction(hand);
        }

        public void RefreshHinge(HingeJoint hinge)
        {
            // Also replaces the rigidbody used by the fixed update. A null hinge makes both
            // updates return early.
            Hinge = hinge;
            RB = (hinge != null) ? hinge.gameObject.GetComponent<Rigidbody>() : null;
        }
    }
}
