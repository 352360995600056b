using UnityEngine;
using FistVR;

namespace GarlaTro.Revolver.DoubleAction
{
    public class DoubleActionEjectorRod : FVRInteractiveObject
    {
        /// <summary>
        /// This rod only holds the reference and adds no interaction of its own.
        /// </summary>
        public DoubleActionLoadingGateRevolver revolver;
    }

    /// <summary>
    /// Ejector rod of a loading-gate revolver: interacting with it asks the revolver
    /// to eject.
    /// </summary>
    public class DoubleActionLoadingGateEjectorRod : FVRInteractiveObject
    {
        public DoubleActionLoadingGateRevolver Revolver;

        /// <summary>
        /// A simple interaction with the rod ejects via the revolver.
        /// </summary>
        /// <param name="hand">VR hand performing the interaction.</param>
        public override void SimpleInteraction(FVRViveHand hand)
        {
            base.SimpleInteraction(hand);
            // Revolver must be assigned. The base interaction has already run before this call.
            Revolver.EjectPrevCylinder();
        }
    }
}
