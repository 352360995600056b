using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.SingleAction
{
    public class SingleActionRevolverModded : SingleActionRevolver
    {
		[Header("Gate Alignment")]
		[Tooltip("Add GateOpenCylinderOffset to the cylinder's rotation while the loading gate is open. For conversions whose chamber does not line up with the gate at the stock detent.")]
		public bool UseGateOpenOffset = false;

		/// <summary>
		/// Positive or negative degrees; e.g. base 60 plus offset 10 gives 70 about local Z.
		/// </summary>
		[Tooltip("Extra rotation in degrees about the cylinder's local Z axis, applied on top of the stock gate-open angle. Gate open only; the closed pose is untouched.")]
		public float GateOpenCylinderOffset = 0f;

		[Header("Slide-Out Ejection")]
		[Tooltip("Extra distance (m) past the cylinder's rear face before the round is released.")]
		public float EjectClearance = 0.003f;
		[Tooltip("With the gate open, a spent case in the accessible chamber slides out and drops under gravity when the gun is tilted rear-down.")]
		public bool GravityEject = true;
		[Tooltip("How far (degrees) the chamber's rear must point below horizontal before a spent case slides out.")]
		public float GravityEjectMinTilt = 30f;

		/// <summary>
		/// One ejector per revolver, cleared in OnDestroy.
		/// </summary>
		private readonly CylinderSlideEjector m_slide = new CylinderSlideEjector();

		public override void UpdateInteraction(FVRViveHand hand)
        {
            // The main-hand trigger only ejects with the gate open and the alt grip not held; the
            // alt hand is handled in HandleAltGripInput.
            if (hand != null && !IsAltHeld && m_isStateToggled && hand.Input.TriggerDown) BeginEject();

            base.UpdateInteraction(hand);

            if (IsAltHeld && hand != null)
            {
                HandleAltGripInput(hand);
            }

            // Runs after the base call, so the offset stacks on this frame's rotation instead of
            // being overwritten.
            ApplyGateOpenOffset();
        }

        /// <summary>
        /// Stacks the offset onto the eased rotation after the base class has written it.
        /// </summary>
        private void ApplyGateOpenOffset()
        {
            // A closed gate or a disabled offset leaves the base pose untouched.
            if (!UseGateOpenOffset || !m_isStateToggled || Cylinder == null)
                return;

            Transform cyl = Cylinder.transform;
            // Multiplied on the right, so the offset turns about the cylinder's own local Z.
            cyl.localRotation = cyl.localRotation * Quaternion.Euler(0f, 0f, GateOpenCylinderOffset);
        }

		/// <summary>
		/// Ticks the slide ejector, then drops a case if the gun is tilted rear-down with the gate open.
		/// </summary>
		public override void FVRUpdate()
		{
			base.FVRUpdate();
			// Ticked every frame, whatever the gate state or GravityEject.
			m_slide.Tick();

			if (GravityEject && m_isStateToggled && Cylinder != null)
			{
				// PrevChamber2 only tracks the accessible chamber while the two-chambers-back flag is set
				int ch = IsAccessTwoChambersBack ? PrevChamber2 : PrevChamber;
				// Copied every frame, so Inspector edits to EjectClearance apply on the next
				// frame.
				m_slide.Clearance = EjectClearance;
				// The sound plays only when a case actually drops.
				if (m_slide.TryGravityEject(Cylinder, Cylinder.Chambers[ch], GravityEjectMinTilt)) PlayAudioEvent(FirearmAudioEventType.MagazineEjectRound, 1f);
			}
		}

		public override void OnDestroy()
		{
			// The ejector is cleared before the base teardown.
			m_slide.Clear();
			base.OnDestroy();
		}

		/// <summary>
		/// Handles touchpad and streamlined-mode inputs for the alternate grip.
		/// Streamlined: B button toggles loading gate, A button advances cylinder.
		/// Touchpad left (toggle gate), touchpad right (advance cylinder).
		/// </summary>
		private void HandleAltGripInput(FVRViveHand hand)
		{
			if (hand.IsInStreamlinedMode)
			{
				if (hand.Input.BYButtonDown)
				{
					// StateToggles decides whether the gate can be toggled at all.
					if (StateToggles) ToggleGate();
				}

				// The cylinder only advances while the gate is open.
				if (m_isStateToggled && hand.Input.AXButtonDown)
				{
					AdvanceCylinder();
				}
			}
			else
			{
				if (hand.Input.TouchpadDown)
				{
					// A press within 45 degrees of left or right counts; straight up or down, e.g.
					// (0,1), is 90 degrees from both and does nothing.
					float left = Vector2.Angle(hand.Input.TouchpadAxes, Vector2.left);
					float right = Vector2.Angle(hand.Input.TouchpadAxes, Vector2.right);
					// Left is tested first, so it wins if both match.
					if (left < 45f && StateToggles) ToggleGate();
					else if (right < 45f && m_isStateToggled) AdvanceCylinder();
				}
			}

			// Trigger eject also works from alt hand
			if (m_isStateToggled && hand.Input.TriggerDown) BeginEject();
		}

		/// <summary>
		/// Toggles the loading gate open/closed with audio feedback.
		/// </summary>
		private void ToggleGate()
		{
			ToggleState();
			// Read after ToggleState, so the sound matches the new gate state.
			PlayAudioEvent(m_isStateToggled ? FirearmAudioEventType.BreachOpen : FirearmAudioEventType.BreachClose, 1f);
		}

		/// <summary>
		/// Called by the ejector rod (via SingleActionEjectorRodModded) to eject the spent round.
		/// </summary>
		public void EjectFromRod()
		{
			BeginEject();
		}

		/// <summary>
		/// Ejects the round from the accessible chamber and plays the eject sound.
		/// </summary>
		private void BeginEject()
		{
			// With the gate closed, the rod and trigger do nothing.
			if (!m_isStateToggled) return;

			// PrevChamber2 only tracks the accessible chamber while the two-chambers-back flag is set
			int ch = IsAccessTwoChambersBack ? PrevChamber2 : PrevChamber;
			m_slide.Clearance = EjectClearance;

			// The sound plays only when Eject reports that a round came out.
			if (m_slide.Eject(Cylinder, Cylinder.Chambers[ch])) PlayAudioEvent(FirearmAudioEventType.MagazineEjectRound, 1f);
		}
    }
}
