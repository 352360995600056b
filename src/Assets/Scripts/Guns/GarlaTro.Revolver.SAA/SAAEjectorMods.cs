/*
 * Ejector rod part: a simple interaction runs the base handling, then asks the assigned modded
 * revolver to eject; with none set, only the base handling runs.
 */
using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.SingleAction
{
    public class SingleActionEjectorRodModded : FVRInteractiveObject
    {
        public SingleActionRevolverModded Revolver;

        public override void SimpleInteraction(FVRViveHand hand)
        {
            base.SimpleInteraction(hand);

            if (Revolver != null)
                Revolver.EjectFromRod();
        }
    }
}
