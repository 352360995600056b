using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.SingleAction
{
    /// <summary>
    /// mod revolver that rotates cylinder on an arbitrary axis
    /// </summary>
    public class SingleActionCylinderAxis : SingleActionRevolver
    {
        /// <summary>
        /// Defines the rotation axis behavior for the cylinder.
        /// 
        /// X -> rotate on the local X axis
        /// Y -> rotate on the local Y axis
        /// Z -> rotate on the local Z axis
        /// </summary>
        public enum RotationAxis { X, Y, Z }

        /// <summary>
        /// Used to determine cylinder rotatino axis
        /// </summary>
        public RotationAxis cylinderRotationAxis = RotationAxis.Z;

        /// <summary>
        /// Rotates the cylinder according to the selected axis
        /// </summary>
        /// <param name="chamberIndex"></param>
        private void AdjustCylinderRotation(int chamberIndex)
        {
            // Without a Cylinder there is nothing to rotate, so the base pose is left as written.
            if (Cylinder == null)
                return;

            // Zero or negative chamber counts return early, so there is no chamber angle to align
            // to.
            int numChambers = Cylinder.NumChambers;
            if (numChambers <= 0)
                return;

            // Base rotation value based on default SAA rotation mechanics
            Quaternion localRot = Cylinder.GetLocalRotationFromCylinder(chamberIndex);
            // eulerAngles gives 0..360 per axis; only the Z angle is used, because the stock
            // cylinder turns about Z.
            Vector3 euler = localRot.eulerAngles;

            switch (cylinderRotationAxis)
            {
                //rotate on X
                case RotationAxis.X:
                    // Any X or Y part of the base rotation is dropped; the Z angle alone is moved
                    // onto X.
                    euler = new Vector3(euler.z, 0f, 0f);
                    break;

                //rotate on Y
                case RotationAxis.Y:
                    euler = new Vector3(0f, euler.z, 0f);
                    break;

                //rotate on Z
                case RotationAxis.Z:
                // An out-of-range value cast to RotationAxis also falls back to Z.
                default:
                    euler = new Vector3(0f, 0f, euler.z);
                    break;
            }

            // This replaces the whole local rotation, so it must run after anything else that
            // writes it.
            Cylinder.transform.localRotation = Quaternion.Euler(euler);
        }

        /// <summary>
        /// Reapply our axis after the base class has written the cylinder rotation
        /// </summary>
        /// <param name="hand"></param>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            // The base call comes first; reversed, the base would overwrite the remapped axis.
            base.UpdateInteraction(hand);
            AdjustCylinderRotation(CurChamber);
        }

        /// <summary>
        /// Alter hammer cock to run our AdjustCylinderRotation
        /// </summary>
        /// <param name="speed"></param>
        public void CustomCockHammer(float speed)
        {
            CockHammer(speed);
            AdjustCylinderRotation(CurChamber);
        }

        /// <summary>
        /// Manually force cylinder + rotation
        /// </summary>
        /// <param name="chamberIndex"></param>
        public void SetChamberAndRotate(int chamberIndex)
        {
            // Stored as given with no range check; callers keep it within 0..NumChambers-1.
            m_curChamber = chamberIndex;
            AdjustCylinderRotation(m_curChamber);
        }
    }
}
