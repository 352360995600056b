/*
 * Interactive part that, when a hand uses it, asks the linked Chain to eject its previous
 * cylinder, and does nothing without one.
 */
using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.ConversionChain
{
    public class ChainEjectorRod : FVRInteractiveObject
    {
        public Chain ChainRevolver;

        public override void SimpleInteraction(FVRViveHand hand)
        {
            base.SimpleInteraction(hand);

            if(ChainRevolver != null)
            {
                ChainRevolver.EjectPrevCylinder();
            }
        }
    }
}
