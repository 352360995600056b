/*
 * When no primary object is assigned, binds this alternate grip to an enclosing modded revolver
 * before the base Awake runs.
 */
using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.SingleAction
{
    public class SingleActionRevolverBarrelGrip : FVRAlternateGrip
    {
        public override void Awake()
        {
            if (PrimaryObject == null)
                PrimaryObject = GetComponentInParent<SingleActionRevolverModded>();
            base.Awake();
        }
    }
}
