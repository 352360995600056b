using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.Lemat
{
    /// <summary>
    /// Foregrip on the LeMat's shotgun barrel: reports its latch input to the LeMat, springs the hinge
    /// towards the hand while held and restores the spring on release.
    /// </summary>
    public class LematForegrip : FVRAlternateGrip
    {
        private float m_initialTargetPos = 0.0f;
        private float m_initialDamp = 0.05f;
        private float m_initialSpring = 0.05f;

        [Header("Break Action Setup")]
        public Transform BreakBase;
        public HingeJoint Hinge; // re-made by the LeMat each time the barrel is separated
        public Rigidbody RB;

        private Vector3 localPosStart;
        private Lemat Wep;

        public override void Awake()
        {
            base.Awake();

            localPosStart = Hinge.transform.localPosition;
            RB = Hinge.gameObject.GetComponent<Rigidbody>();

            Wep = Hinge.connectedBody.gameObject.GetComponent<Lemat>();
            if (Wep != null) Wep.ForegripRef = this;

            JointSpring initSpring = Hinge.spring;
            m_initialSpring = initSpring.spring;
            m_initialDamp = initSpring.damper;
            m_initialTargetPos = initSpring.targetPosition;
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            bool isLatchHeldOpen;

            if (hand.IsInStreamlinedMode)
            {
                isLatchHeldOpen = hand.Input.BYButtonPressed;
            }
            else
            {
                isLatchHeldOpen = hand.Input.TouchpadPressed && hand.Input.TouchpadAxes.y > 0.1f;
            }

            Wep.foregripLatch = isLatchHeldOpen;

            base.UpdateInteraction(hand);

            // Welded shut: there is no hinge to drive
            if (Hinge == null)
                return;

            JointSpring spring = Hinge.spring;

            // Player is actively controlling the barrel
            if (!Wep.m_isShotgunOpen || (Wep.IsHeld && IsHeld))
            {
                Vector3 inPlaneDif = Vector3.ProjectOnPlane(hand.Input.Pos - Hinge.transform.position, BreakBase.right);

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

                spring.spring = 10.0f;
                spring.damper = 0f;
                spring.targetPosition = Mathf.Clamp(Vector3.Angle(inPlaneDif, BreakBase.forward), 0.0f, Hinge.limits.max);
            }
            else
            {
                //otherwise hold the hinge where it is
                spring.spring = 0.0f;
                spring.damper = 0.1f;
                spring.targetPosition = Hinge.angle;
            }

            Hinge.spring = spring;

            // Hard-lock translation
            Hinge.transform.localPosition = localPosStart;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            Wep.foregripLatch = false;

            if (Hinge != null)
            {
                JointSpring spring = Hinge.spring;
                spring.spring = m_initialSpring;
                spring.damper = m_initialDamp;
                spring.targetPosition = m_initialTargetPos;
                Hinge.spring = spring;
            }

            base.EndInteraction(hand);
        }
    }
}
