/*
 * Drives a chain-fed revolver built on FVRFireArm, whose chambers are taken from ChainCylinder at
 * Awake. While the gun is held, UpdateInteraction runs ProcessControls for input,
 * UpdateTriggerHammer for the hammer, trigger and firing, and UpdateCylinderRot for chamber
 * access, then animates ChainHolder. Cocking and a manual advance both start the chain animation
 * and step CurChamber back by one: cocking does this when the cock finishes, an advance does it at
 * once. ToggleState switches to an open-gate state in which the trigger ejects instead of firing,
 * and a chamber behind the current one opens for loading and for ejection through a shared
 * CylinderSlideEjector.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.ConversionChain;

public class Chain : FVRFireArm
{
	[Header("Chain Revolver")]
	public ChainCylinder ChainCylinder;
		
	public Transform Hammer;
	
	public Transform LoadingGate;
		
	public Transform Trigger;
		
	public Transform HammerFanDir;
	
	public Transform PoseSpinHolder;
	public Transform Pose_Main;
	public Transform Pose_Toggled;

	public float Hammer_Rot_Uncocked;
	public float Hammer_Rot_Halfcocked;
	public float Hammer_Rot_Cocked;
	
	public float LoadingGate_Rot_Closed;
	public float LoadingGate_Rot_Open;
	
	public float Trigger_Rot_Forward;
	public float Trigger_Rot_Rearward;
	
	public bool StateToggles = true;
	
	public bool HasTransferBarSafety;
	public float
		TriggerThreshold = 0.9f;

	/// <summary>
	/// Index of the chamber under the hammer, shared by FChambers and ChainCylinder.Chambers; write
	/// it through CurChamber so it stays wrapped.
	/// </summary>
	private int            m_curChamber;
	private float m_curChamberLerp;
	private float m_tarChamberLerp;
	
	private bool m_isSpinning;
	/// <summary>
	/// True while the loading gate is open: the hammer shows half-cocked, trigger input is ignored
	/// and the gate chamber becomes accessible.
	/// </summary>
	private bool m_isStateToggled;
	private float m_triggerFloat;

	/// <summary>
	/// Hammer state runs uncocked, then cocking while m_hammerCockLerp climbs to 1, then cocked
	/// until DropHammer or ToggleState clears it.
	/// </summary>
	private bool m_isHammerCocking;
	private bool m_isHammerCocked;
	private float m_hammerCockLerp;
	private float xSpinRot;
	/// <summary>
	/// Spin speed for PoseSpinHolder, clamped to 500 either way; it is also applied as torque when
	/// the gun is released.
	/// </summary>
	private float xSpinVel;
	private float m_hammerCockSpeed = 10f;
	private float timeSinceColFire;
	
	public bool CanSpin = true;
	
	public Transform ChainHolder;
	
	public bool AllChambersAccessible = false;

	/// <summary>
	/// Moves the gate chamber from one to two places behind the current chamber, for ejection,
	/// gravity ejection and access when AllChambersAccessible is off.
	/// </summary>
	public bool IsAccessTwoChambersBack;

	/// <summary>
	/// ChainHolder z-rotation animation: m_chainHolderLerp runs from 0 to 1 over
	/// m_chainHolderLerpDuration seconds, from the Cur angle to the Target angle; a value of 1
	/// means idle.
	/// </summary>
	private float m_chainHolderBaseAngle;
	private float m_chainHolderCurAngle;
	private float m_chainHolderTargetAngle;
	private float m_chainHolderLerp;
	private float m_chainHolderLerpDuration = 0.1f;

	[Header("Ejection")]
	[Tooltip("Ejection speed in m/s. 1 matches the stock revolvers.")]
	public float EjectSpeed = 1f;

	[Tooltip("With the loading gate open, a spent case in the gate chamber slides out and drops when the gun is tilted so that chamber points downward.")]
	public bool GravityEject = true;

	[Tooltip("Degrees the chamber's exit direction must point below horizontal before gravity ejects the case.")]
	public float GravityEjectMinTilt = 30f;

	/// <summary>
	/// One ejector shared by manual and gravity ejection, ticked in FVRUpdate and cleared in
	/// OnDestroy.
	/// </summary>
	readonly CylinderSlideEjector m_slide = new CylinderSlideEjector();

	public int CurChamber
	{
		get
		{
			return m_curChamber;
		}
		// Wraps once: with 5 chambers, -1 becomes 4 and 5 becomes 0.
		set
		{
			m_curChamber = value;
			if (m_curChamber < 0)
				m_curChamber += ChainCylinder.NumChambers;
			m_curChamber %= ChainCylinder.NumChambers;
		}
	}
	
	/// <summary>
	/// One index lower, where cocking and advancing move next; with 5 chambers, 0 gives 4.
	/// </summary>
	public int NextChamber
	{
		get
		{
			return (m_curChamber-1 + ChainCylinder.NumChambers) % ChainCylinder.NumChambers;
		}
	}
	
	/// <summary>
	/// One index higher, the chamber just left behind; with 5 chambers, 4 gives 0.
	/// </summary>
	public int PrevChamber
	{
		get
		{
			return (m_curChamber+1) % ChainCylinder.NumChambers;
		}
	}
	
	/// <summary>
	/// Two indices higher; with 5 chambers, 4 gives 1.
	/// </summary>
	public int PrevChamber2
	{
		get
		{
			return (m_curChamber+2) % ChainCylinder.NumChambers;
		}
	}

	public override void Awake()
	{
		base.Awake();
		
		// Base firearm code and Fire index FChambers, so it is rebuilt from the chain in the same
		// order that CurChamber uses.
		FChambers.Clear();
		
			foreach (FVRFireArmChamber ch in ChainCylinder.Chambers)
			{
				FChambers.Add(ch);
			}
		
		m_chainHolderBaseAngle = 0f;
		m_chainHolderCurAngle = 0f;
		m_chainHolderTargetAngle = 0f;
		// A lerp value of 1 means no holder animation is running.
		m_chainHolderLerp = 1f;
		
		if (ChainCylinder != null)
		{
			if (ChainCylinder.LerpSpeed > 0f)
			{
				// For example, LerpSpeed 10 gives 0.1 s per holder step; a zero or negative speed
				// keeps the 0.1 s default.
				m_chainHolderLerpDuration = 1f / ChainCylinder.LerpSpeed;
			}
		}
		
		// Makes the closed-gate grab pose match the touch pose override when one is set.
		if (PoseOverride_Touch != null)
		{
			Pose_Main.localPosition = PoseOverride_Touch.localPosition;
			Pose_Main.localRotation = PoseOverride_Touch.localRotation;
		}
	}
	
	public override void BeginInteraction(FVRViveHand hand)
	{
		base.BeginInteraction(hand);
		
		// An alternate grip keeps its own pose, so the pose swap below is skipped.
		if (IsAltHeld)
			return;
		
		if (!m_isStateToggled)
		{
			PoseOverride.localPosition = Pose_Main.localPosition;
			PoseOverride.localRotation = Pose_Main.localRotation;
			
			if (m_grabPointTransform != null)
			{
				m_grabPointTransform.localPosition = Pose_Main.localPosition;
				m_grabPointTransform.localRotation = Pose_Main.localRotation;
			}
		}
		else
		{
			PoseOverride.localPosition = Pose_Toggled.localPosition;
			PoseOverride.localRotation = Pose_Toggled.localRotation;
			
			if (m_grabPointTransform != null)
			{
				m_grabPointTransform.localPosition = Pose_Toggled.localPosition;
				m_grabPointTransform.localRotation = Pose_Toggled.localRotation;
			}
		}
	}
	
	public override void UpdateInteraction(FVRViveHand hand)
	{
		base.UpdateInteraction(hand);
		
		// Controls come from this hand unless the gun is alt-held through an AltGrip; in that case
		// ChainBarrelGrip forwards that hand's input instead.
		if (!IsAltHeld || AltGrip == null)
		{
			m_isSpinning = false;
			ProcessControls(hand);
		}

		UpdateTriggerHammer(hand);
		UpdateCylinderRot();

		if (!IsHeld)
		{
			m_isSpinning = false;
		}

		if (m_chainHolderLerp < 1f)
		{
			// With the 0.1 s default and a 0.011 s frame, each frame adds about 0.11, so one step
			// takes about nine frames; halfway from 0 to -72 is -36.
			m_chainHolderLerp += Time.deltaTime / m_chainHolderLerpDuration;
			
			if (m_chainHolderLerp > 1f)
				m_chainHolderLerp = 1f;
			
			float ang = Mathf.Lerp(m_chainHolderCurAngle, m_chainHolderTargetAngle, m_chainHolderLerp);
			
			if (ChainHolder != null)
			{
				Vector3 localAngles = ChainHolder.localEulerAngles;
				localAngles.z = ang;
				ChainHolder.localEulerAngles = localAngles;
			}
		}
		else if (ChainHolder != null)
		{
			// When idle, only z is pinned to the target angle; x and y are kept as they are.
			Vector3 localAngles = ChainHolder.localEulerAngles;
			localAngles.z = m_chainHolderTargetAngle;
			ChainHolder.localEulerAngles = localAngles;
		}
	}

	private void ProcessControls(FVRViveHand hand)
	{
		if (!m_isStateToggled)
		{
			// In touchpad mode, holding the touchpad within 45° of up spins the gun; the flag is
			// cleared before each call, so it lasts only while the touchpad is held.
			if (CanSpin && hand.Input.TouchpadPressed && !hand.IsInStreamlinedMode && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.up) < 45f)
			{
				m_isSpinning = true;
			}
			
			// Closed gate: AX or touchpad down cocks at speed 5 (0.2 s), and BY or touchpad left
			// opens the gate if StateToggles allows it.
			if (hand.IsInStreamlinedMode)
			{
				if (hand.Input.AXButtonDown)
					CockHammer(5f);
				
				if (hand.Input.BYButtonDown && StateToggles)
				{
					ToggleState();
					PlayAudioEvent(FirearmAudioEventType.BreachOpen, 1f);
				}
			}
			else if (hand.Input.TouchpadDown)
			{
				if (Vector2.Angle(hand.Input.TouchpadAxes, Vector2.down) < 45f)
					CockHammer(5f);
				else if (Vector2.Angle(hand.Input.TouchpadAxes, Vector2.left) < 45f && StateToggles)
				{
					ToggleState();
					PlayAudioEvent(FirearmAudioEventType.BreachOpen, 1f);
				}
			}
		}
		else
		{
			// Open gate: AX or touchpad right advances the chain, and BY or touchpad left closes
			// the gate.
			if (hand.IsInStreamlinedMode)
			{
				if (hand.Input.AXButtonDown)
					AdvanceCylinder();
				
				if (hand.Input.BYButtonDown && StateToggles)
				{
					ToggleState();
					PlayAudioEvent(FirearmAudioEventType.BreachClose, 1f);
				}
			}
			else if (hand.Input.TouchpadDown)
			{
				if (Vector2.Angle(hand.Input.TouchpadAxes, Vector2.left) < 45f && StateToggles)
				{
					ToggleState();
					PlayAudioEvent(FirearmAudioEventType.BreachClose, 1f);
				}
				else if (Vector2.Angle(hand.Input.TouchpadAxes, Vector2.right) < 45f)
					AdvanceCylinder();
			}

			// The trigger ejects here; it cannot fire because UpdateTriggerHammer reads zero
			// trigger while the gate is open.
			if (hand.Input.TriggerDown) EjectPrevCylinder();
		}
	}
	
	/// <summary>
	/// Entry point for ChainBarrelGrip; it clears spinning before handling that hand's input, as
	/// the main path does.
	/// </summary>
	public void ProcessControlsFromBarrelGrip(FVRViveHand hand)
	{
		m_isSpinning = false;
		ProcessControls(hand);
	}
	
	public override void EndInteraction(FVRViveHand hand)
	{
		m_triggerFloat = 0f;
		base.EndInteraction(hand);
		// Hands the current spin speed to the rigidbody as a local x torque impulse, so the
		// released gun keeps turning.
		RootRigidbody.AddRelativeTorque(new Vector3(xSpinVel, 0f, 0f), ForceMode.Impulse);
	}
	
	public override void FVRFixedUpdate()
	{
		UpdateSpinning();
		
		if (timeSinceColFire < 3f)
			timeSinceColFire += Time.deltaTime;
		
		base.FVRFixedUpdate();
	}
	
	
	private void UpdateTriggerHammer(FVRViveHand hand)
	{
		// Keeps the cylinder component's index in step with CurChamber every frame.
		ChainCylinder.CurrentChamberIndex = CurChamber;
				
		if (IsHeld && !m_isStateToggled && !m_isHammerCocked && !m_isHammerCocking && hand.OtherHand != null)
		{
			Vector3 velLinearWorld = hand.OtherHand.Input.VelLinearWorld;
			float palmDistance = Vector3.Distance(hand.OtherHand.PalmTransform.position, HammerFanDir.position);

			// Fanning: if the other palm is within 0.15 m of HammerFanDir and moving faster than 1
			// m/s within 60° of its forward, the hammer cocks at speed 10 (0.1 s).
			if (palmDistance < 0.15f && Vector3.Angle(velLinearWorld, HammerFanDir.forward) < 60f && velLinearWorld.magnitude > 1f)
				CockHammer(10f);
		}
		
		if (m_isHammerCocking)
		{
			if (m_hammerCockLerp < 1f)
			{
				// At speed 5 the lerp reaches 1 after about 0.2 s; the switch to cocked happens on
				// the first frame after that.
				m_hammerCockLerp += Time.deltaTime * m_hammerCockSpeed;
			}
			else
			{
				m_hammerCockLerp = 1f;
				m_isHammerCocking = false;
				m_isHammerCocked = true;
				// The chamber steps back only once cocking completes, in time with the chain lerp
				// started by CockHammer; with 5 chambers, 0 becomes 4.
				CurChamber-=1;
				m_curChamberLerp = 0f;
				m_tarChamberLerp = 0f;
			}
		}
		
		if (!m_isStateToggled)
			Hammer.localEulerAngles = new Vector3(Mathf.Lerp(Hammer_Rot_Uncocked, Hammer_Rot_Cocked, m_hammerCockLerp), 0f, 0f);
		else
			Hammer.localEulerAngles = new Vector3(Hammer_Rot_Halfcocked, 0f, 0f);
		
		if (LoadingGate != null)
		{
			if (!m_isStateToggled)
				LoadingGate.localEulerAngles = new Vector3(0f, 0f, LoadingGate_Rot_Closed);
			else
				LoadingGate.localEulerAngles = new Vector3(0f, 0f, LoadingGate_Rot_Open);
		}
		
		m_triggerFloat = 0f;
		// The trigger counts only after it has been released since the grab, and not while
		// spinning or with the gate open.
		if (m_hasTriggeredUpSinceBegin && !m_isSpinning && !m_isStateToggled)
			m_triggerFloat = hand.Input.TriggerFloat;
		Trigger.localEulerAngles = new Vector3(Mathf.Lerp(Trigger_Rot_Forward, Trigger_Rot_Rearward, m_triggerFloat), 0f, 0f);

		// DropHammer ignores an uncocked hammer, so a held trigger fires once per cock.
		if (m_triggerFloat > TriggerThreshold)
			DropHammer();
	}
	
	private void DropHammer()
	{
		if (m_isHammerCocked)
		{
			m_isHammerCocked = false;
			m_isHammerCocking = false;
			m_hammerCockLerp = 0f;
			Fire();
		}
	}
	
	/// <summary>
	/// Advances the chain by hand with the gate open. Unlike cocking, the chamber step happens at
	/// once, and ChainCylinder.Advance runs over 1/LerpSpeed s, or 0.1 s if LerpSpeed is not
	/// positive.
	/// </summary>
	private void AdvanceCylinder()
	{
		CurChamber-=1;
		
		PlayAudioEvent(FirearmAudioEventType.FireSelector, 1f);
		
		if (ChainCylinder.LerpSpeed > 0f)
		{
			ChainCylinder.CurrentLerpDuration = 1f / ChainCylinder.LerpSpeed;
		}
		else
		{
			ChainCylinder.CurrentLerpDuration = 1f / 10f;
		}
		ChainCylinder.Advance();
		
		// The new animation starts from the old target, so one still running is cut short; the
		// target is never wrapped, giving 0, -72, -144 and so on.
		m_chainHolderCurAngle = m_chainHolderTargetAngle;
		
		m_chainHolderTargetAngle -= 72f;
		
		m_chainHolderLerp = 0f;
	}
	
	public void EjectPrevCylinder()
	{
		if (m_isStateToggled)
		{
			// Gate chamber: one behind the current chamber, or two with IsAccessTwoChambersBack;
			// with 5 chambers and current 4, that is 0 or 1.
			int index = PrevChamber;
			if (IsAccessTwoChambersBack)
			{
				index = PrevChamber2;
			}
			FVRFireArmChamber chamber = ChainCylinder.Chambers[index];
			m_slide.ReleaseSpeed = EjectSpeed;
			// The sound plays only when the ejector reports that it ejected.
			if (m_slide.Eject(ChainCylinder.transform, ChainCylinder.Chambers, chamber, false))
				PlayAudioEvent(FirearmAudioEventType.MagazineEjectRound, 1f);
		}
	}

	/// <summary>Tilt the gun and the spent case in the gate chamber slides out and drops on its own.</summary>
	public override void FVRUpdate()
	{
		base.FVRUpdate();
		// The ejector is ticked every frame, whether or not the gate is open.
		m_slide.Tick();
		if (GravityEject && m_isStateToggled)
		{
			// Same gate-chamber choice as EjectPrevCylinder.
			int index = IsAccessTwoChambersBack ? PrevChamber2 : PrevChamber;
			if (m_slide.TryGravityEject(ChainCylinder.transform, ChainCylinder.Chambers,
				ChainCylinder.Chambers[index], GravityEjectMinTilt, false))
				PlayAudioEvent(FirearmAudioEventType.MagazineEjectRound, 1f);
		}
	}

	public override void OnDestroy()
	{
		// The ejector is cleared before the base teardown.
		m_slide.Clear();
		base.OnDestroy();
	}
	
	private void Fire()
	{
		// The hammer-hit sound plays on every drop, even when the chamber does not fire.
		PlayAudioEvent(FirearmAudioEventType.HammerHit, 1f);

		if (FChambers[CurChamber].Fire())
		{
            FVRFireArmChamber chamber = FChambers[CurChamber];
			Fire(chamber, GetMuzzle(), true);
			FireMuzzleSmoke();
			bool twoHandStabilized = IsTwoHandStabilized();
			// Any AltGrip in use counts as foregrip stabilization for recoil.
			bool foregripStabilized = AltGrip != null;
			bool shoulderStabilized = IsShoulderStabilized();
			Recoil(twoHandStabilized, foregripStabilized, shoulderStabilized);
			PlayAudioGunShot(chamber.GetRound(), GM.CurrentPlayerBody.GetCurrentSoundEnvironment());
			// With infinite ammo, the fired chamber is restored in place by clearing IsSpent and
			// refreshing its display.
			if (GM.CurrentSceneSettings.IsAmmoInfinite || GM.CurrentPlayerBody.IsInfiniteAmmo)
			{
				chamber.IsSpent = false;
				chamber.UpdateProxyDisplay();
			}
		}
	}
	
	/// <summary>
	/// Sets only chamber accessibility, every frame, from CurChamber and the gate state.
	/// </summary>
	private void UpdateCylinderRot()
	{
		// All chambers except the current one and its two neighbours are open. With 5 chambers and
		// current 2, chambers 1 to 3 are closed and 0 and 4 are open; an open gate also opens 3.
		if (AllChambersAccessible)
		{
			for (int i = 0; i < FChambers.Count; i++)
			{
				int cur = CurChamber;
				int prev = (CurChamber + 1) % ChainCylinder.NumChambers;
				int next = (CurChamber + ChainCylinder.NumChambers - 1) % ChainCylinder.NumChambers;
				
				if (i == cur || i == prev || i == next)
					FChambers[i].IsAccessible = false;
				else
					FChambers[i].IsAccessible = true;
			}
			
			if (m_isStateToggled)
			{
				int gateChamber = (CurChamber + 1) % ChainCylinder.NumChambers;
				
				// The bounds check covers FChambers holding fewer entries than NumChambers.
				if (gateChamber >= 0 && gateChamber < FChambers.Count)
					FChambers[gateChamber].IsAccessible = true;
			}
		}
		else
		{
			// Otherwise every chamber is closed, and only the gate chamber opens while the gate is
			// open, chosen as in EjectPrevCylinder.
			for (int j = 0; j < FChambers.Count; j++)
				FChambers[j].IsAccessible = false;
			
			if (m_isStateToggled)
			{
				int gateChamber = (CurChamber + 1) % ChainCylinder.NumChambers;
				if (IsAccessTwoChambersBack)
				{
					gateChamber = (CurChamber + 2) % ChainCylinder.NumChambers;
				}
				if (gateChamber >= 0 && gateChamber < FChambers.Count)
					FChambers[gateChamber].IsAccessible = true;
			}
		}
	}
	
	private void UpdateSpinning()
	{
		if (!IsHeld)
			m_isSpinning = false;
		
		if (m_isSpinning)
		{
			Vector3 velLinearLocal = Vector3.zero;
			
			if (m_hand != null)
				velLinearLocal = m_hand.Input.VelLinearLocal;
			
			// Hand speed along the gun's up axis drives the spin. Clamping to the hand's speed
			// keeps a slow hand from adding a full unit: 0.2 m/s caps it at 0.2.
			float dot = Vector3.Dot(velLinearLocal.normalized, transform.up);
			dot = Mathf.Clamp(dot, -velLinearLocal.magnitude, velLinearLocal.magnitude);

			// Below 90, movement in either direction adds speed; above 90 it only pushes in the
			// current direction, so a reverse flick cannot brake a fast spin.
			if (Mathf.Abs(xSpinVel) < 90f)
			{
				xSpinVel += dot * Time.deltaTime * 600f;
			}
			else if (Mathf.Sign(dot) == Mathf.Sign(xSpinVel))
			{
				xSpinVel += dot * Time.deltaTime * 600f;
			}

			if (Mathf.Abs(xSpinVel) < 90f)
			{
				// Slow spins gain 50 per second when their direction matches the gun's
				// orientation: positive with up pointing down, negative otherwise. Mathf.Sign(0)
				// is 1, so a stopped spin counts as positive.
				if (Vector3.Dot(transform.up, Vector3.down) >= 0f && Mathf.Sign(xSpinVel) == 1f)
				{
					xSpinVel += Time.deltaTime * 50f;
				}
				if (Vector3.Dot(transform.up, Vector3.down) < 0f && Mathf.Sign(xSpinVel) == -1f)
				{
					xSpinVel -= Time.deltaTime * 50f;
				}
			}

			xSpinVel = Mathf.Clamp(xSpinVel, -500f, 500f);
			// For example, speed 100 at a 0.02 s step turns the holder 10°.
			xSpinRot += xSpinVel * Time.deltaTime * 5f;
			PoseSpinHolder.localEulerAngles = new Vector3(xSpinRot, 0f, 0f);
			// Decay: at a 0.02 s step, each tick keeps 98.8% of the speed.
			xSpinVel = Mathf.Lerp(xSpinVel, 0f, Time.deltaTime * 0.6f);
		}
		else
		{
			xSpinRot = 0f;
			xSpinVel = 0f;

			// Not spinning: the holder eases back to rest at up to 500° per second, keeping only
			// its x angle.
			PoseSpinHolder.localRotation = Quaternion.RotateTowards(PoseSpinHolder.localRotation, Quaternion.identity, Time.deltaTime * 500f);
			PoseSpinHolder.localEulerAngles = new Vector3(PoseSpinHolder.localEulerAngles.x, 0f, 0f);
		}
	}
	
	public override List<FireArmRoundClass> GetChamberRoundList()
	{
		// Full chambers are listed in index order with gaps closed up; null is returned when none
		// is full.
		bool roundLoaded = false;

		List<FireArmRoundClass> list = new List<FireArmRoundClass>();

		for (int i = 0; i < FChambers.Count; i++)
		{
			if (FChambers[i].IsFull)
			{
				list.Add(FChambers[i].GetRound().RoundClass);
				roundLoaded = true;
			}
		}

		if (roundLoaded)
			return list;

		return null;
	}

	public override void SetLoadedChambers(List<FireArmRoundClass> rounds)
	{
		// An empty list changes nothing. Round i goes into chamber i, extra rounds are dropped,
		// and later chambers are left as they are.
		if (rounds.Count <= 0)
			return;
		
		for (int i = 0; i < FChambers.Count; i++)
		{
			if (i < rounds.Count)
				FChambers[i].Autochamber(rounds[i]);
		}
	}
	
	private void CockHammer(float speed)
	{
		// Ignored while the hammer is cocked or cocking.
		if (!m_isHammerCocked && !m_isHammerCocking)
		{
			m_hammerCockSpeed = speed;
			m_isHammerCocking = true;
			PlayAudioEvent(FirearmAudioEventType.Prefire, 1f);
			
			// The chain lerp takes 1/speed s, the same time the hammer takes to reach full cock,
			// so both finish together.
			ChainCylinder.CurrentLerpDuration = 1f / m_hammerCockSpeed;
			ChainCylinder.StartAdvanceLerp();
			
			m_chainHolderCurAngle = m_chainHolderTargetAngle;
			
			// Same fifth-turn holder step as AdvanceCylinder.
			m_chainHolderTargetAngle -= 72f;
			
			m_chainHolderLerp = 0f;
		}
	}
	
	private void ToggleState()
	{
		m_isStateToggled = !m_isStateToggled;
		
		// The pose swap matches BeginInteraction and is skipped while alt-held.
		if (!IsAltHeld)
		{
			if (!m_isStateToggled)
			{
				PoseOverride.localPosition = Pose_Main.localPosition;
				PoseOverride.localRotation = Pose_Main.localRotation;
				
				if (m_grabPointTransform != null)
				{
					m_grabPointTransform.localPosition = Pose_Main.localPosition;
					m_grabPointTransform.localRotation = Pose_Main.localRotation;
				}
			}
			else
			{
				PoseOverride.localPosition = Pose_Toggled.localPosition;
				PoseOverride.localRotation = Pose_Toggled.localRotation;
				
				if (m_grabPointTransform != null)
				{
					m_grabPointTransform.localPosition = Pose_Toggled.localPosition;
					m_grabPointTransform.localRotation = Pose_Toggled.localRotation;
				}
			}
		}
		
		// Opening or closing the gate uncocks the hammer without firing and ends any cock in
		// progress.
		m_isHammerCocking = false;
		m_isHammerCocked = false;
		m_hammerCockLerp = 0f;
	}
}
