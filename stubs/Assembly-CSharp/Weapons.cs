// Stand-in for H3VR's game code (FistVR, the game's Assembly-CSharp), written from this
// project's callers. It is not the game: only the plumbing the project's weapons build on.
using System;
using UnityEngine;

namespace FistVR
{
    public class SingleActionRevolverCylinder : MonoBehaviour
    {
        public int NumChambers;
        public FVRFireArmChamber[] Chambers;

        protected void Awake()
        {
            if (NumChambers <= 0 && Chambers != null)
            {
                NumChambers = Chambers.Length;
            }
        }

        // The turn about local Z by i * 360 / NumChambers degrees.
        public Quaternion GetLocalRotationFromCylinder(int cylinder)
        {
            if (NumChambers <= 0)
            {
                return Quaternion.identity;
            }
            return Quaternion.Euler(0f, 0f, cylinder * 360f / NumChambers);
        }
    }

    public class Revolver : FVRFireArm
    {
        public enum RecockingState
        {
            None,
            Forward,
            Back
        }
    }

    public class SingleActionRevolver : FVRFireArm
    {
        public SingleActionRevolverCylinder Cylinder;
        public bool StateToggles = true;
        public bool IsAccessTwoChambersBack;
        public bool m_isStateToggled;
        public bool m_isHammerCocked;
        public int m_curChamber;

        private int NumChambers
        {
            get { return Cylinder != null && Cylinder.NumChambers > 0 ? Cylinder.NumChambers : 1; }
        }

        public int CurChamber
        {
            get { return m_curChamber; }
            set { m_curChamber = ((value % NumChambers) + NumChambers) % NumChambers; }
        }

        public int PrevChamber
        {
            get { return m_curChamber - 1 >= 0 ? m_curChamber - 1 : NumChambers - 1; }
        }

        public int PrevChamber2
        {
            get { return m_curChamber - 2 >= 0 ? m_curChamber - 2 : NumChambers + (m_curChamber - 2); }
        }

        public override void Awake()
        {
            base.Awake();
            if (Cylinder != null && Cylinder.Chambers != null)
            {
                foreach (FVRFireArmChamber chamber in Cylinder.Chambers)
                {
                    if (chamber == null)
                    {
                        continue;
                    }
                    chamber.Firearm = this;
                    if (!FChambers.Contains(chamber))
                    {
                        FChambers.Add(chamber);
                    }
                }
            }
        }

        /// <summary>
        /// Trigger and hammer input are not read here, so holding the revolver never fires it. In
        /// the game, pulling the trigger with the hammer cocked fires the current chamber.
        /// </summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (Cylinder == null)
            {
                return;
            }
            if (Cylinder.Chambers != null)
            {
                int access = IsAccessTwoChambersBack ? PrevChamber2 : PrevChamber;
                for (int i = 0; i < Cylinder.Chambers.Length; i++)
                {
                    if (Cylinder.Chambers[i] != null)
                    {
                        Cylinder.Chambers[i].IsAccessible = m_isStateToggled && i == access;
                    }
                }
            }
            Cylinder.transform.localRotation = Cylinder.GetLocalRotationFromCylinder(CurChamber);
        }

        // Cocks an uncocked hammer and turns the cylinder to the next chamber.
        public void CockHammer(float speed)
        {
            if (m_isHammerCocked)
            {
                return;
            }
            m_isHammerCocked = true;
            CurChamber = m_curChamber + 1;
            PlayAudioEvent(FirearmAudioEventType.Prefire, 1f);
        }

        // Opens or closes the loading gate.
        public void ToggleState()
        {
            m_isStateToggled = !m_isStateToggled;
            m_isHammerCocked = false;
        }

        // Turns the cylinder to the next chamber.
        public void AdvanceCylinder()
        {
            CurChamber = m_curChamber + 1;
        }
    }

    [Serializable]
    public class BreakActionBarrel
    {
        public bool m_isHammerCocked;
    }

    public class BreakActionWeapon : FVRFireArm
    {
        public HingeJoint Hinge;
        public float HingeLimit = 45f;
        public float HingeEjectLimit = 30f;
        public Transform Latch;
        public FVRPhysicalObject.Axis LatchAxis = FVRPhysicalObject.Axis.Y;
        public float MaxRotExtent = 30f;
        public Transform Ejector;
        public Vector2 EjectorRange;
        public float EjectOffset;
        public float EjectSpeed;
        public BreakActionBarrel[] Barrels = new BreakActionBarrel[0];
        public Vector3 m_foreStartPos;
        public bool m_isLatched = true;
        public float m_latchRot;
        public bool m_isExternallyUnlatched;
        public bool IsLatchHeldOpen;
        public bool m_hasEjector;
        public float m_ejectorLerp;
        public bool m_EjectsOnOpen = true;
        public bool m_hasLatchButton = true;

        public bool IsLatched
        {
            get { return m_isLatched; }
        }

        public override void Awake()
        {
            base.Awake();
            m_hasEjector = Ejector != null;
            if (Hinge != null)
            {
                m_foreStartPos = Hinge.transform.localPosition;
            }
        }

        public void SetHasLatchButton(bool b)
        {
            m_hasLatchButton = b;
        }

        public void SetEjectOnOpen(bool b)
        {
            m_EjectsOnOpen = b;
        }

        public void SetIsExternallyUnlatched(bool b)
        {
            m_isExternallyUnlatched = b;
        }

        /// <summary>
        /// Only the latched state is kept here. The latch, ejector and hinge-limit fields are never
        /// read, so opening the barrels neither limits the hinge nor ejects the chambered rounds,
        /// as the game's break-action weapons do.
        /// </summary>
        public override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            if (m_isExternallyUnlatched || Mathf.Abs(m_latchRot) > 5f)
            {
                m_isLatched = false;
            }
            else if (!IsLatchHeldOpen && (Hinge == null || Mathf.Abs(Hinge.angle) < 1f))
            {
                m_isLatched = true;
            }
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public FVRFireArmChamber Chamber;

        public override void Awake()
        {
            base.Awake();
            if (Chamber != null)
            {
                Chamber.Firearm = this;
                if (!FChambers.Contains(Chamber))
                {
                    FChambers.Add(Chamber);
                }
            }
        }
    }
}
