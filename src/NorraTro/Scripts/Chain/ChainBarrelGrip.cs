/*
 * Alternate grip for Chain. Before base Awake, it finds the Chain in its parents if no
 * PrimaryObject is set; each frame it forwards its hand to ProcessControlsFromBarrelGrip.
 */
using FistVR;

namespace GarlaTro.Revolver.ConversionChain;

public class ChainBarrelGrip : FVRAlternateGrip
{
	public override void Awake()
	{
		if (PrimaryObject == null)
		{
			PrimaryObject = GetComponentInParent<Chain>();
		}
		
		base.Awake();
	}
	
	public override void UpdateInteraction(FVRViveHand hand)
	{
		base.UpdateInteraction(hand);
		
		Chain revolver = PrimaryObject as Chain;
			
		if (revolver != null)
		{
			revolver.ProcessControlsFromBarrelGrip(hand);
		}
	}
}
