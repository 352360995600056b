/*
 * Models a double-action revolver with a loading gate on top of the FistVR firearm base, driving
 * hammer, trigger, cylinder, gate and spin visuals from hand input. While held, UpdateInteraction
 * handles gate, advance, eject and spin input, then UpdateTriggerHammer turns the trigger pull
 * into hammer motion, firing and reset, and UpdateCylinderRot indexes or parks the cylinder.
 * FVRUpdate runs the slide ejector, gravity ejection and the post-shot recock animation;
 * FVRFixedUpdate runs spinning and loose-round hover highlighting. The gate flag, hammer lock,
 * trigger-cycled flag and current chamber index are shared by all these paths and gate each
 * other's behaviour.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.DoubleAction
{
    /// <summary>
    /// A double-action revolver with a loading gate. The hammer can be cocked by hand or fanned, the gun can be
    /// spun, and with the gate open one chamber is accessible for loading and ejecting.
    /// </summary>
    public class DoubleActionLoadingGateRevolver : FVRFireArm
    {
        /// <summary>Which local axis a given model part rotates about in this weapon.</summary>
        public enum RotAxis
        {
            X,
            Y,
            Z
        }

        /// <summary>
        /// Cylinder axis convention. Authored (default) uses the cylinder component's own rotation unmodified;
        /// X/Y/Z re-apply the recovered spin angle about the chosen local axis.
        /// </summary>
        public enum CylinderRotAxis
        {
            Authored, // use the cylinder's own rotation, unmodified
            X,        // rotate about local X
            Y,        // rotate about local Y
            Z         // rotate about local Z
        }

        [Header("Single Action Revolver")]
        public bool AllowsSuppressor;
        public Transform Hammer;
        public Transform LoadingGate;
        public Transform Trigger;
        public Transform EjectorRod;
        public SingleActionRevolverCylinder Cylinder;
        /// <summary>
        /// With anything but Authored, GetCylinderRotation rebuilds each chamber's rotation about
        /// this axis instead of using the cylinder's own rotation.
        /// </summary>
        public CylinderRotAxis CylinderAxis = CylinderRotAxis.Authored;
        public bool InvertCylinderSpin;
        /// <summary>
        /// Swaps the ends of the translate travel, so the cylinder sits at CylinderFrontPos at rest
        /// and moves toward CylinderBackPos when cocked or pulled.
        /// </summary>
        public bool InvertCylinderTranslate;

        /// <summary>
        /// When set, the cylinder's forward travel follows the raw trigger input rather than the
        /// eased value that carries the cocked-hammer offset.
        /// </summary>
        public bool TranslateFromRealTrigger;
        /// <summary>
        /// When set, CylinderBackPos and CylinderFrontPos are offsets added to the cylinder's
        /// starting local position instead of absolute local positions.
        /// </summary>
        public bool CylinderTranslateRelative;
        /// <summary>
        /// Captured in Awake before anything moves the cylinder; read only by the relative
        /// translate mode.
        /// </summary>
        private Vector3 m_cylinderRestPos;

        public bool InvertHammerRot;
        public bool InvertLoadingGateRot;
        public bool InvertTriggerRot;
        public bool InvertSpinRot;

        /// <summary>
        /// Fanning target: the other palm must be within 0.15 m of this point and moving within 60
        /// degrees of its forward direction.
        /// </summary>
        public Transform HammerFanDir;

        /// <summary>
        /// Index of the chamber under the hammer; the cylinder is drawn between this chamber and
        /// the next one.
        /// </summary>
        private int m_curChamber;
        /// <summary>
        /// Fraction of the turn from the current chamber to the next that is shown;
        /// Quaternion.Slerp clamps it to 0..1 even when the target runs past 1.
        /// </summary>
        private float m_curChamberLerp;
        /// <summary>
        /// Target for the turn fraction: 1 when cocked, up to 1.4 times the cam trigger while
        /// pulling, and 0 right after a shot.
        /// </summary>
        private float m_tarChamberLerp;

        public RotAxis HammerAxis = RotAxis.X;
        [Header("Component Movement Params")]
        public float Hammer_Rot_Uncocked;
        public float Hammer_Rot_Halfcocked;
        public float Hammer_Rot_Cocked;
        public RotAxis LoadingGateAxis = RotAxis.Z;
        public float LoadingGate_Rot_Closed;
        public float LoadingGate_Rot_Open;
        public RotAxis TriggerAxis = RotAxis.X;
        public float Trigger_Rot_Forward;
        public float Trigger_Rot_Rearward;
        public Vector3 EjectorRod_Pos_Forward;
        public Vector3 EjectorRod_Pos_Rearward;
        public bool DoesCylinderTranslateForward;
        /// <summary>
        /// Opens the chamber two steps behind the current one at the gate instead of one step
        /// behind.
        /// </summary>
        public bool IsAccessTwoChambersBack;
        public Vector3 CylinderBackPos;
        public Vector3 CylinderFrontPos;

        [Header("Spinning Config")]
        public Transform PoseSpinHolder;
        public bool CanSpin = true;
        public bool CanFan = true;

        public RotAxis SpinAxis = RotAxis.X;
        private bool m_isSpinning;
        /// <summary>
        /// True while the loading gate is open; blocks firing, cocking and fanning, and makes one
        /// chamber accessible.
        /// </summary>
        private bool m_isStateToggled;

        [Header("StateToggling")]
        public bool StateToggles = true;
        public Transform Pose_Main;
        public Transform Pose_Toggled;

        /// <summary>
        /// Eases toward 1 while the hammer is cocked and toward 0 otherwise, holding the cylinder
        /// forward for a cocked hammer.
        /// </summary>
        private float m_hammerTranslate;
        /// <summary>
        /// Highest raw trigger value since the last shot; held at 0 whenever the trigger has not
        /// cycled.
        /// </summary>
        private float m_firedTriggerPeak;
        /// <summary>
        /// Smoothed translate fraction actually applied, 0 at the back position and 1 at the front
        /// before inversion.
        /// </summary>
        private float m_translateLerp;
        /// <summary>
        /// Lowest eased trigger value since the trigger reset, set to 1 on a shot; GetCamTrigger
        /// measures the pull from this floor.
        /// </summary>
        private float m_camFloor;
        private float m_triggerFloat;

        /// <summary>
        /// Accumulated spin angle shown on PoseSpinHolder; reset to 0 whenever the gun is not
        /// spinning.
        /// </summary>
        private float xSpinRot;
        /// <summary>
        /// Spin speed driving the spin pose; also applied as a torque impulse when the gun is let
        /// go.
        /// </summary>
        private float xSpinVel;

        private float timeSinceColFire;

        [Header("DoubleAction Config")]
        private float m_tarTriggerFloat;
        private float m_tarRealTriggerFloat;
        private float m_triggerCurrentRot;
        private float m_curTriggerFloat;
        private float m_curRealTriggerFloat;
        private float lastTriggerRot;
        /// <summary>
        /// Rounds this revolver has marked as hovering over its open chamber, so it can later clear
        /// only its own marks.
        /// </summary>
        private readonly List<FVRFireArmRound> m_hoveredRounds = new List<FVRFireArmRound>();

        private FistVR.Revolver.RecockingState m_recockingState;
        private float m_recockingLerp;
        [SerializeField]
        private bool DoesFiringRecock = false;
        /// <summary>
        /// Forward and return speeds of the recock lerp per second: about 0.125 s out and about
        /// 0.33 s back.
        /// </summary>
        private Vector2 RecockingSpeeds = new Vector2(8f, 3f);
        /// <summary>
        /// Set by a shot and consumed on the next trigger update, so the recock starts one update
        /// after Fire.
        /// </summary>
        private bool m_shouldRecock;

        /// <summary>
        /// True from a shot until the trigger is released far enough; while set, no further shot
        /// can happen.
        /// </summary>
        private bool m_hasTriggerCycled;

        public bool CanManuallyCockHammer;
        /// <summary>
        /// Cocked hammer; adds 0.8 to the eased trigger target, so a light pull fires.
        /// </summary>
        private bool m_isHammerLocked;
        private float m_hammerCurrentRot;
        public Transform RecockingPiece;

        public float TriggerThreshold = 0.9f;
        /// <summary>
        /// Upper bound on how far the raw trigger must come back after a shot before it resets;
        /// shallow pulls reset at a lower point.
        /// </summary>
        public float TriggerResetThreshold = 0.3f;
        public Transform RecockingPoint_Forward;
        public Transform RecockingPoint_Rearward;

        [Tooltip("Extra distance (m) past the cylinder's rear face before an ejected round is released. "
            + "The round slides out of its chamber first (see CylinderSlideEjector).")]
        public float EjectClearance = 0.003f;

        [Tooltip("With the loading gate open, a spent case in the accessible chamber slides out and drops "
            + "under gravity when the gun is tilted rear-down.")]
        public bool GravityEject = true;

        [Tooltip("How far (degrees) the chamber's rear must point below horizontal before a spent case slides out.")]
        public float GravityEjectMinTilt = 30f;

        /// <summary>
        /// One ejector shared by the trigger eject and the gravity eject paths.
        /// </summary>
        private readonly CylinderSlideEjector m_slide = new CylinderSlideEjector();
        public float ejectedRoundOffset;
        /// <summary>
        /// Parks the cylinder halfway between the current and next chamber while the gate is open,
        /// instead of aligned on the current one.
        /// </summary>
        public bool doesToggleStateHalfRotatesCylinder;

        /// <summary>Next chamber in order, with wraparound.</summary>
        public int NextChamber => (m_curChamber + 1) % Cylinder.NumChambers;

        /// <summary>Previous chamber in order, with wraparound.</summary>
        public int PrevChamber
        {
            get
            {
                int prev = m_curChamber - 1;
                // With 6 chambers and current chamber 0, the result wraps to 5.
                return (prev >= 0) ? prev : Cylinder.NumChambers - 1;
            }
        }

        /// <summary>The chamber two steps behind; used by the two-chambers-back access variant.</summary>
        public int PrevChamber2
        {
            get
            {
                int prev = m_curChamber - 2;
                // Wraps by adding the count to the negative offset: with 6 chambers, current
                // chamber 1 gives -1 and then 5, current chamber 0 gives -2 and then 4.
                return (prev >= 0) ? prev : Cylinder.NumChambers + prev;
            }
        }

        public int CurChamber
        {
            get { return m_curChamber; }
            set
            {
                // Wraps on the count, so with 6 chambers CurChamber++ from 5 stores 0.
                m_curChamber = value % Cylinder.NumChambers;
            }
        }

        private static Vector3 AxisVector(RotAxis axis, float angle)
        {
            // Puts the angle on the chosen axis and zero on the other two; any value other than Y
            // or Z falls to X.
            switch (axis)
            {
                case RotAxis.Y: return new Vector3(0f, angle, 0f);
                case RotAxis.Z: return new Vector3(0f, 0f, angle);
                default: return new Vector3(angle, 0f, 0f);
            }
        }

        private static float AxisValue(Vector3 euler, RotAxis axis)
        {
            // Reads the component of an Euler vector on the chosen axis, the single-axis inverse
            // of AxisVector.
            switch (axis)
            {
                case RotAxis.Y: return euler.y;
                case RotAxis.Z: return euler.z;
                default: return euler.x;
            }
        }

        /// <summary>
        /// Returns the cylinder's local rotation for a chamber. With <see cref="CylinderAxis"/> authored
        /// (the default) this is exactly <see cref="SingleActionRevolverCylinder.GetLocalRotationFromCylinder"/>.
        /// With X/Y/Z the spin angle is read as a twist about Z and re-applied about the chosen axis.
        /// </summary>
        private Quaternion GetCylinderRotation(int chamberIndex)
        {
            Quaternion authored = Cylinder.GetLocalRotationFromCylinder(chamberIndex);
            if (CylinderAxis == CylinderRotAxis.Authored)
            {
                return authored;
            }

            // Twist angle about Z from the quaternion: for a 60-degree turn about Z, z = sin 30° =
            // 0.5 and w = cos 30° ≈ 0.866, atan2 gives 30° and doubling gives 60°.
            float angle = 2f * Mathf.Atan2(authored.z, authored.w) * Mathf.Rad2Deg;
            if (InvertCylinderSpin)
            {
                angle = -angle;
            }

            Vector3 dir = Vector3.forward;
            if (CylinderAxis == CylinderRotAxis.X) dir = Vector3.right;
            else if (CylinderAxis == CylinderRotAxis.Y) dir = Vector3.up;
            return Quaternion.AngleAxis(angle, dir);
        }

        public override void Awake()
        {
            base.Awake();

            // Records the rest position before any translate has run.
            m_cylinderRestPos = Cylinder.transform.localPosition;
            // Registers every cylinder chamber with the base firearm's chamber list.
            foreach (FVRFireArmChamber ch in Cylinder.Chambers)
            {
                FChambers.Add(ch);
            }

            // Copies the touch pose override into the main pose, so the gate-closed grip matches
            // it.
            if (PoseOverride_Touch != null)
            {
                Pose_Main.localPosition = PoseOverride_Touch.localPosition;
                Pose_Main.localRotation = PoseOverride_Touch.localRotation;
            }
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);

            if (IsAltHeld)
            {
                return;
            }

            // Restores the grip pose for the current gate state, so a gun dropped with the gate
            // open is picked up in the toggled pose; skipped above for an alt grip.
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

            // Spinning lasts only while the touchpad is held up this frame; it is cleared first so
            // releasing the pad stops it.
            m_isSpinning = false;
            if (!IsAltHeld)
            {
                if (!m_isStateToggled)
                {
                    // Spin needs a touchpad press within 45 degrees of up and is not offered in
                    // streamlined mode.
                    if (CanSpin && hand.Input.TouchpadPressed && !hand.IsInStreamlinedMode && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.up) < 45f)
                    {
                        m_isSpinning = true;
                    }

                    // Gate closed: streamlined users open it with BY, others with a touchpad press
                    // within 45 degrees of left.
                    if (hand.IsInStreamlinedMode)
                    {
                        if (hand.Input.BYButtonDown && StateToggles)
                        {
                            ToggleState();
                            PlayAudioEvent(FirearmAudioEventType.BreachOpen, 1f);
                        }
                    }
                    else if (hand.Input.TouchpadDown)
                    {
                        if (Vector2.Angle(hand.Input.TouchpadAxes, Vector2.left) < 45f && StateToggles)
                        {
                            ToggleState();
                            PlayAudioEvent(FirearmAudioEventType.BreachOpen, 1f);
                        }
                    }
                }
                else
                {
                    // Gate open: AX or touchpad right steps the cylinder, BY or touchpad left
                    // closes the gate, and the trigger ejects from the open chamber.
                    if (hand.IsInStreamlinedMode)
                    {
                        if (hand.Input.AXButtonDown)
                        {
                            AdvanceCylinder();
                        }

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
                        {
                            AdvanceCylinder();
                        }
                    }

                    if (hand.Input.TriggerDown)
                    {
                        EjectPrevCylinder();
                    }
                }
            }

            // Runs on every held frame, gate open or not, so hammer, gate visuals and chamber
            // access follow the state just toggled.
            UpdateTriggerHammer();
            UpdateCylinderRot();

            // Repeats the spin guard so a grab by the alt grip or a second hand cancels spinning
            // at once.
            if ((!IsHeld || IsAltHeld) || AltGrip != null)
                m_isSpinning = false;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            // Reset shared trigger-input bookkeeping so the next grab starts from a clean zero.
            m_triggerFloat = 0f;
            m_hasTriggerCycled = false;

            m_curTriggerFloat = 0f;
            m_curRealTriggerFloat = 0f;
            m_firedTriggerPeak = 0f;
            // Puts the trigger visual back at its forward angle; lastTriggerRot is matched so the
            // next update does not reapply it.
            m_triggerCurrentRot = Trigger_Rot_Forward;
            lastTriggerRot = m_triggerCurrentRot;

            if (Trigger != null)
                Trigger.localEulerAngles = AxisVector(TriggerAxis, (!InvertTriggerRot) ? m_triggerCurrentRot : (-m_triggerCurrentRot));

            // A cocked hammer keeps the cylinder forward after release; otherwise it falls back.
            m_hammerTranslate = (!m_isHammerLocked) ? 0f : 1f;
            m_camFloor = 0f;

            // Snaps the cylinder to its released position rather than easing, since the easing
            // path runs only from UpdateInteraction.
            UpdateCylinderTranslate(true);

            base.EndInteraction(hand);

            // Hands the current spin speed to the rigidbody as a torque impulse about its local X
            // axis, so a gun released mid-spin keeps turning.
            RootRigidbody.AddRelativeTorque(new Vector3(xSpinVel, 0f, 0f), ForceMode.Impulse);
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            // The slide ejector is advanced every frame, held or not, before any new gravity eject
            // is tried.
            m_slide.Tick();
            if (GravityEject && m_isStateToggled && Cylinder != null)
            {
                // Uses the same open chamber that UpdateCylinderRot marks accessible.
                int ch = IsAccessTwoChambersBack ? PrevChamber2 : PrevChamber;
                m_slide.Clearance = EjectClearance;
                if (m_slide.TryGravityEject(Cylinder, Cylinder.Chambers[ch], GravityEjectMinTilt)) PlayAudioEvent(FirearmAudioEventType.MagazineEjectRound, 1f);
            }
            // The recock animation advances whether or not the gun is held.
            UpdateRecocking();
        }

        public override void FVRFixedUpdate()
        {
            // Spin integration runs at the physics rate.
            UpdateSpinning();

            // Accumulates elapsed time and stops adding once past 3 seconds.
            if (timeSinceColFire < 3.0)
            {
                timeSinceColFire += Time.deltaTime;
            }

            base.FVRFixedUpdate();

            UpdateHoveredRounds();
        }

        /// <summary>
        /// Proximity-highlights loose rounds over the open chamber being loaded, and clears the hover
        /// of ours once that round is gone or no longer over the chamber.
        /// </summary>
        private void UpdateHoveredRounds()
        {
            // Searched only while the gate is open; the first accessible chamber is the one
            // UpdateCylinderRot opened.
            FVRFireArmChamber openChamber = null;
            if (m_isStateToggled)
            {
                for (int i = 0; i < Cylinder.Chambers.Length; i++)
                {
                    if (Cylinder.Chambers[i].IsAccessible) { openChamber = Cylinder.Chambers[i]; break; }
                }
            }

            // A full chamber needs no highlight, so no probe is taken and every tracked round is
            // released below.
            Collider probe = (openChamber != null && !openChamber.IsFull)
                ? openChamber.GetComponent<Collider>() : null;
            List<FVRFireArmRound> candidates = null;
            if (probe != null)
            {
                Bounds pb = probe.bounds;
                // The box is the collider's world-aligned bounds, over all layers and including
                // trigger colliders, so it can be larger than a rotated chamber collider.
                foreach (Collider c in Physics.OverlapBox(pb.center, pb.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
                {
                    FVRFireArmRound round = c.GetComponentInParent<FVRFireArmRound>();
                    // Only unspent, hand-chamberable rounds of the chamber's type qualify, and
                    // rounds already over a reload trigger are skipped.
                    if (round == null || round.IsSpent || !round.isManuallyChamberable) continue;
                    if (round.RoundType != openChamber.RoundType) continue;
                    if (round.m_hoverOverReloadTrigger != null) continue;
                    if (candidates == null) candidates = new List<FVRFireArmRound>();
                    // A round with several colliders in the box is listed once.
                    if (!candidates.Contains(round)) candidates.Add(round);
                }
            }

            // Walks backward so RemoveAt does not skip entries.
            for (int i = m_hoveredRounds.Count - 1; i >= 0; i--)
            {
                FVRFireArmRound tracked = m_hoveredRounds[i];
                // Destroyed rounds compare equal to null under Unity's object rules and are
                // dropped.
                if (tracked == null) { m_hoveredRounds.RemoveAt(i); continue; }
                if (candidates != null && candidates.Contains(tracked)) continue;
                // Clear ours - but leave alone any round another weapon has claimed.
                if (tracked.HoveredOverChamber != null && IsOurChamber(tracked.HoveredOverChamber))
                    tracked.HoveredOverChamber = null;
                m_hoveredRounds.RemoveAt(i);
            }

            if (candidates == null) return;
            for (int i = 0; i < candidates.Count; i++)
            {
                FVRFireArmRound round = candidates[i];
                // Rounds already hovering some chamber, ours or another weapon's, are left alone;
                // only free rounds are claimed.
                if (round.HoveredOverChamber == null)
                {
                    round.HoveredOverChamber = openChamber;
                    if (!m_hoveredRounds.Contains(round)) m_hoveredRounds.Add(round);
                }
            }
        }

        /// <summary>True if <paramref name="chamber"/> belongs to this cylinder.</summary>
        private bool IsOurChamber(FVRFireArmChamber chamber)
        {
            // Reference comparison over the chambers, linear in the chamber count.
            foreach (FVRFireArmChamber own in Cylinder.Chambers)
                if (own == chamber) return true;
            return false;
        }

        private void UpdateRecocking()
        {
            // Forward runs the piece out to the rearward point at speed x, relocks the hammer on
            // arrival and turns back; Back returns it at speed y and ends the cycle. In the None
            // state nothing moves.
            switch (m_recockingState)
            {
                case FistVR.Revolver.RecockingState.Forward:
                    m_recockingLerp += Time.deltaTime * RecockingSpeeds.x;
                    if (m_recockingLerp >= 1f)
                    {
                        m_recockingState = FistVR.Revolver.RecockingState.Back;
                        m_isHammerLocked = true;
                    }
                    // Clamped after the state check, so an overshooting step still flips the state
                    // but the piece lands exactly on the end point.
                    m_recockingLerp = Mathf.Clamp(m_recockingLerp, 0f, 1f);
                    RecockingPiece.position = Vector3.Lerp(RecockingPoint_Forward.position, RecockingPoint_Rearward.position, m_recockingLerp);
                    break;
                case FistVR.Revolver.RecockingState.Back:
                    m_recockingLerp -= Time.deltaTime * RecockingSpeeds.y;
                    if (m_recockingLerp <= 0f)
                    {
                        m_recockingState = FistVR.Revolver.RecockingState.None;
                    }
                    m_recockingLerp = Mathf.Clamp(m_recockingLerp, 0f, 1f);
                    RecockingPiece.position = Vector3.Lerp(RecockingPoint_Forward.position, RecockingPoint_Rearward.position, m_recockingLerp);
                    break;
            }
        }

        private void InitiateRecock()
        {
            // A recock already in progress is not restarted.
            if (m_recockingState != FistVR.Revolver.RecockingState.None)
                return;
            m_recockingLerp = 0f;
            m_recockingState = FistVR.Revolver.RecockingState.Forward;
        }

        private void UpdateCylinderTranslate()
        {
            UpdateCylinderTranslate(false);
        }

        private void UpdateCylinderTranslate(bool snap)
        {
            // Moves the cylinder along its travel line from the trigger and hammer state; snap
            // skips the easing. Nothing happens unless the cylinder is set to translate.
            if (!DoesCylinderTranslateForward)
                return;

            m_hammerTranslate = Mathf.MoveTowards(m_hammerTranslate, (!m_isHammerLocked) ? 0f : 1f, Time.deltaTime * 14f);
            float hammerPos = (!TranslateFromRealTrigger) ? m_curTriggerFloat : m_curRealTriggerFloat;
            if (m_hasTriggerCycled)
            {
                // After a shot the travel follows the raw trigger as a fraction of its peak, so
                // letting go brings the cylinder back smoothly: with a peak of 0.2 from a cocked
                // shot, a trigger at 0.1 gives 0.5. The 0.01 floor avoids dividing by zero.
                hammerPos = m_curRealTriggerFloat / Mathf.Max(m_firedTriggerPeak, 0.01f);
            }
            // A cocked hammer holds the cylinder fully forward whatever the trigger does.
            hammerPos = Mathf.Max(hammerPos, m_hammerTranslate);
            // Eases at 20 units per second, a full travel in 0.05 s.
            m_translateLerp = snap ? hammerPos : Mathf.MoveTowards(m_translateLerp, hammerPos, Time.deltaTime * 20f);

            float translate = (!InvertCylinderTranslate) ? m_translateLerp : (1f - m_translateLerp);
            Vector3 localPosition = Vector3.Lerp(CylinderBackPos, CylinderFrontPos, translate);
            if (CylinderTranslateRelative)
            {
                localPosition += m_cylinderRestPos;
            }
            Cylinder.transform.localPosition = localPosition;
        }

        private void UpdateTriggerHammer()
        {
            // Fanning works only with the gate closed, the hammer down and the other hand present;
            // a palm sweep faster than 1 m/s near the fan point cocks the hammer.
            if (CanFan && IsHeld && !m_isStateToggled && !m_isHammerLocked && m_hand.OtherHand != null)
            {
                Vector3 velLinearWorld = m_hand.OtherHand.Input.VelLinearWorld;
                if (Vector3.Distance(m_hand.OtherHand.PalmTransform.position, HammerFanDir.position) < 0.15f
                 && Vector3.Angle(velLinearWorld, HammerFanDir.forward) < 60f
                 && velLinearWorld.magnitude > 1f)
                {
                    CockHammer(10f);
                }
            }

            // The trigger is read only after it was released once since the grab, and never while
            // spinning, with the gate open or from an alt grip; otherwise both targets drop to
            // zero.
            if (m_hasTriggeredUpSinceBegin && !m_isSpinning && !m_isStateToggled && !IsAltHeld)
            {
                m_tarTriggerFloat = m_hand.Input.TriggerFloat;
                m_tarRealTriggerFloat = m_hand.Input.TriggerFloat;
            }
            else
            {
                m_tarTriggerFloat = 0f;
                m_tarRealTriggerFloat = 0f;
            }

            if (m_isHammerLocked)
            {
                // A cocked hammer shifts the eased trigger target by 0.8, so a 0.15 pull reaches
                // the 0.95 firing point; the raw target gets no offset.
                m_tarTriggerFloat += 0.8f;
                // Mathf.Lerp clamps its fraction, so the offset never rotates the trigger past
                // rearward.
                m_triggerCurrentRot = Mathf.Lerp(Trigger_Rot_Forward, Trigger_Rot_Rearward, m_curTriggerFloat);
            }
            else
            {
                m_triggerCurrentRot = Mathf.Lerp(Trigger_Rot_Forward, Trigger_Rot_Rearward, m_curTriggerFloat);
            }

            // Both trigger values ease at 14 per second, about 0.07 s for a full pull.
            m_curTriggerFloat = Mathf.MoveTowards(m_curTriggerFloat, m_tarTriggerFloat, Time.deltaTime * 14f);
            m_curRealTriggerFloat = Mathf.MoveTowards(m_curRealTriggerFloat, m_tarRealTriggerFloat, Time.deltaTime * 14f);
            if (m_hasTriggerCycled) m_firedTriggerPeak = Mathf.Max(m_firedTriggerPeak, m_curRealTriggerFloat);
            else m_firedTriggerPeak = 0f;
            // The floor jumps to 1 on a shot and then follows the lowest eased trigger value, so
            // the cam measures the next pull from wherever the trigger came back to.
            if (m_hasTriggerCycled) m_camFloor = 1f;
            else m_camFloor = Mathf.Min(m_camFloor, m_curTriggerFloat);

            UpdateCylinderTranslate();

            // Don't set trigger rots inefficiently
            if (Mathf.Abs(m_triggerCurrentRot - lastTriggerRot) > 0.01f)
            {
                if (Trigger != null)
                    Trigger.localEulerAngles = AxisVector(TriggerAxis, (!InvertTriggerRot) ? m_triggerCurrentRot : (-m_triggerCurrentRot));
            }

            lastTriggerRot = m_triggerCurrentRot;
            // Acts on a shot from the previous update.
            if (m_shouldRecock)
            {
                m_shouldRecock = false;
                InitiateRecock();
            }

            if (!m_hasTriggerCycled)
            {
                // While a firing recock is running, the trigger can neither fire nor manually
                // cock.
                bool isRecocking = DoesFiringRecock && m_recockingState != FistVR.Revolver.RecockingState.None;

                // Firing needs the eased trigger at 0.95 or more with the touchpad not pressed.
                if (!isRecocking && (m_curTriggerFloat >= 0.95f) && !m_hand.Input.TouchpadPressed)
                {
                    if (!m_isStateToggled)
                    {
                        m_hasTriggerCycled = true;
                        m_isHammerLocked = false;
                        // The chamber advances before Fire, so the chamber fired is the one the
                        // cylinder was turning toward during the pull; zeroing both lerps leaves
                        // the cylinder where it already was.
                        CurChamber++;
                        m_curChamberLerp = 0.0f;
                        m_tarChamberLerp = 0.0f;
                        Fire();
                        if (DoesFiringRecock)
                        {
                            m_shouldRecock = true;
                        }
                    }
                }
                else if ((m_curTriggerFloat <= 0.14f) && !m_isHammerLocked)
                {
                    if (CanManuallyCockHammer)
                    {
                        if (!IsAltHeld && !isRecocking && !m_isStateToggled)
                        {
                            if (m_hand.IsInStreamlinedMode)
                            {
                                if (m_hand.Input.AXButtonDown)
                                {
                                    CockHammer(5f);
                                }
                            }
                            else if (m_hand.Input.TouchpadDown && Vector2.Angle(m_hand.Input.TouchpadAxes, Vector2.down) < 45f)
                            {
                                CockHammer(5f);
                            }
                        }
                    }
                }
            }
            else if (m_hasTriggerCycled && m_curRealTriggerFloat <= Mathf.Min(TriggerResetThreshold, Mathf.Max(m_firedTriggerPeak - 0.1f, 0.05f)))
            {
                m_hasTriggerCycled = false;
                PlayAudioEvent(FirearmAudioEventType.TriggerReset, 1f);
            }

            // Gate open holds the hammer at half-cock. After a shot it stays down unless a recock
            // relocked it. Before a shot it follows the cam trigger from down to cocked, or eases
            // to cocked if already locked.
            if (m_isStateToggled)
            {
                m_hammerCurrentRot = Hammer_Rot_Halfcocked;
            }
            else if (m_hasTriggerCycled)
            {
                if (m_isHammerLocked)
                {
                    m_hammerCurrentRot = Mathf.Lerp(m_hammerCurrentRot, Hammer_Rot_Cocked, Time.deltaTime * 10f);
                }
                else
                {
                    m_hammerCurrentRot = Hammer_Rot_Uncocked;
                }
            }
            else
            {
                if (m_isHammerLocked)
                {
                    m_hammerCurrentRot = Mathf.Lerp(m_hammerCurrentRot, Hammer_Rot_Cocked, Time.deltaTime * 10f);
                }
                else
                {
                    m_hammerCurrentRot = Mathf.Lerp(Hammer_Rot_Uncocked, Hammer_Rot_Cocked, GetCamTrigger());
                }
            }

            if (Hammer != null)
            {
                Hammer.localEulerAngles = AxisVector(HammerAxis, (!InvertHammerRot) ? m_hammerCurrentRot : (-m_hammerCurrentRot));
            }

            if (LoadingGate != null)
            {
                // Gate angle comes straight from the gate flag, with no easing.
                float loadingGateRot = (!m_isStateToggled) ? LoadingGate_Rot_Closed : LoadingGate_Rot_Open;
                if (InvertLoadingGateRot)
                {
                    loadingGateRot = -loadingGateRot;
                }

                LoadingGate.localEulerAngles = AxisVector(LoadingGateAxis, loadingGateRot);
            }
        }

        private float GetCamTrigger()
        {
            // Maps the eased trigger onto the travel above the floor: floor 0.3 and trigger 0.6
            // give (0.6 - 0.3) / 0.7 ≈ 0.43. The 0.05 floor on the divisor avoids dividing by zero
            // when the floor is near 1.
            return Mathf.Clamp01((m_curTriggerFloat - m_camFloor) / Mathf.Max(1f - m_camFloor, 0.05f));
        }

        private void UpdateCylinderRelease()
        {
            // Cocked: the cylinder turns fully to the next chamber. Not yet fired: it turns with
            // the cam and reaches the next chamber at about 71 percent of cam travel because of
            // the 1.4 factor. After a shot the target stays where Fire set it.
            if (m_isHammerLocked)
            {
                m_tarChamberLerp = 1f;
            }
            else if (!m_hasTriggerCycled)
            {
                m_tarChamberLerp = GetCamTrigger() * 1.4f;
            }
            // Eases by a fraction of 16 times delta time per update, a frame-rate dependent
            // approach toward the target.
            m_curChamberLerp = Mathf.Lerp(m_curChamberLerp, m_tarChamberLerp, Time.deltaTime * 16f);

            int chamberIndex = (CurChamber + 1) % Cylinder.NumChambers;
            Cylinder.transform.localRotation = Quaternion.Slerp(GetCylinderRotation(CurChamber), GetCylinderRotation(chamberIndex), m_curChamberLerp);
        }

        private void AdvanceCylinder()
        {
            // Steps one chamber while the gate is open; the selector sound serves as the click.
            CurChamber++;
            PlayAudioEvent(FirearmAudioEventType.FireSelector, 1f);
        }

        /// <summary>
        /// Slides the round out of the accessible chamber (one or two steps behind the current chamber)
        /// and lets it go. Only works while the loading gate is open.
        /// </summary>
        public void EjectPrevCylinder()
        {
            if (!m_isStateToggled)
            {
                return;
            }
            // Same chamber choice as UpdateCylinderRot and the gravity eject path.
            int chamberIndex = PrevChamber;
            if (IsAccessTwoChambersBack)
            {
                chamberIndex = PrevChamber2;
            }
            FVRFireArmChamber chamber = Cylinder.Chambers[chamberIndex];
            m_slide.Clearance = EjectClearance;
            // The sound plays only when the ejector reports it released a round.
            if (m_slide.Eject(Cylinder, chamber)) PlayAudioEvent(FirearmAudioEventType.MagazineEjectRound, 1f);
        }

        public override void OnDestroy()
        {
            // Clears the ejector's state before the base firearm tears down.
            m_slide.Clear();
            base.OnDestroy();
        }

        private void Fire()
        {
            // The hammer sound plays even when nothing fires, giving the dry-fire click.
            PlayAudioEvent(FirearmAudioEventType.HammerHit, 1f);
            // A chamber that does not fire ends the shot with only that sound.
            if (!Cylinder.Chambers[CurChamber].Fire())
            {
                return;
            }

            FVRFireArmChamber chamber = Cylinder.Chambers[CurChamber];
            Fire(chamber, GetMuzzle(), true);
            FireMuzzleSmoke();
            FVRFireArmRound round = chamber.GetRound();
            // Recoil is applied only for high-pressure rounds.
            if (round.IsHighPressure) Recoil(IsTwoHandStabilized(), AltGrip != null, IsShoulderStabilized());
            base.PlayAudioGunShot(round, GM.CurrentPlayerBody.GetCurrentSoundEnvironment());
            // Caseless rounds leave nothing behind, so the chamber is emptied.
            if (round.IsCaseless)
            {
                chamber.SetRound(null, false);
                return;
            }
            // With infinite ammo the spent flag is cleared so the same chamber fires again on its
            // next turn.
            if (GM.CurrentSceneSettings.IsAmmoInfinite || GM.CurrentPlayerBody.IsInfiniteAmmo)
            {
                chamber.IsSpent = false;
                chamber.UpdateProxyDisplay();
            }
        }

        private void UpdateCylinderRot()
        {
            if (m_isStateToggled)
            {
                // Gate open: only the chamber at the gate is accessible, and the cylinder is
                // parked on the current chamber or halfway to the next.
                int chamberIndex = PrevChamber;
                if (IsAccessTwoChambersBack)
                {
                    chamberIndex = PrevChamber2;
                }

                // Exactly one chamber accessible.
                for (int i = 0; i < Cylinder.Chambers.Length; i++)
                {
                    Cylinder.Chambers[i].IsAccessible = i == chamberIndex;
                }
                int nextChamber = (CurChamber + 1) % Cylinder.NumChambers;
                float mix = doesToggleStateHalfRotatesCylinder ? 0.5f : 0f;
                // Pinning both lerps to the parked value means closing the gate resumes turning
                // from the pose shown while open.
                m_curChamberLerp = mix;
                m_tarChamberLerp = mix;
                Cylinder.transform.localRotation = (mix > 0f)
                    ? Quaternion.Slerp(GetCylinderRotation(CurChamber), GetCylinderRotation(nextChamber), mix)
                    : GetCylinderRotation(CurChamber);
            }
            else
            {
                // Nothing is accessible while the gate is closed.
                for (int i = 0; i < Cylinder.Chambers.Length; i++)
                {
                    // Gate closed: no chamber is accessible, and the trigger-driven turn sets the
                    // rotation.
                    Cylinder.Chambers[i].IsAccessible = false;
                }
                UpdateCylinderRelease();
            }
        }

        private void UpdateSpinning()
        {
            // Spinning needs the main hand grip with no alt grip or second hand.
            if ((!IsHeld || IsAltHeld) || AltGrip != null)
                m_isSpinning = false;

            if (m_isSpinning)
            {
                Vector3 velLinearLocal = Vector3.zero;
                if (m_hand != null)
                {
                    velLinearLocal = m_hand.Input.VelLinearLocal;
                }
                // Hand velocity direction projected on the gun's up vector, limited to the hand
                // speed: a 0.5 m/s stroke along up gives 0.5, a 3 m/s stroke gives 1.
                float dot = Mathf.Clamp(Vector3.Dot(velLinearLocal.normalized, base.transform.up), -velLinearLocal.magnitude, velLinearLocal.magnitude);
                // Below 90 any stroke speeds up or brakes the spin; at 90 or more only strokes in
                // the spin's own direction add, so opposite strokes are ignored.
                if (Mathf.Abs(xSpinVel) < 90f)
                {
                    xSpinVel += dot * Time.deltaTime * 600f;
                }
                else if (Mathf.Sign(dot) == Mathf.Sign(xSpinVel))
                {
                    xSpinVel += dot * Time.deltaTime * 600f;
                }
                // Below 90, a bias of 50 per second adds to positive spin while the gun's up
                // vector points downward and to negative spin while it points upward.
                if (Mathf.Abs(xSpinVel) < 90f)
                {
                    if (Vector3.Dot(base.transform.up, Vector3.down) >= 0f && Mathf.Sign(xSpinVel) == 1f)
                    {
                        xSpinVel += Time.deltaTime * 50f;
                    }
                    if (Vector3.Dot(base.transform.up, Vector3.down) < 0f && Mathf.Sign(xSpinVel) == -1f)
                    {
                        xSpinVel -= Time.deltaTime * 50f;
                    }
                }
                // Clamped to ±500, integrated five times faster into the pose angle, then decayed
                // toward zero by a frame-rate dependent lerp.
                xSpinVel = Mathf.Clamp(xSpinVel, -500f, 500f);
                xSpinRot += xSpinVel * Time.deltaTime * 5f;
                PoseSpinHolder.localEulerAngles = AxisVector(SpinAxis, (!InvertSpinRot) ? xSpinRot : (-xSpinRot));
                xSpinVel = Mathf.Lerp(xSpinVel, 0f, Time.deltaTime * 0.6f);
            }
            else
            {
                // Not spinning: speed and angle reset, and the holder turns back toward rest at
                // 500 degrees per second.
                xSpinRot = 0f;
                xSpinVel = 0f;
                PoseSpinHolder.localRotation = Quaternion.RotateTowards(
                    PoseSpinHolder.localRotation,
                    Quaternion.identity,
                    Time.deltaTime * 500f);

                // Keeps only the spin-axis component of the holder's Euler angles, dropping any
                // offset on the other two axes.
                PoseSpinHolder.localEulerAngles = AxisVector(SpinAxis, AxisValue(PoseSpinHolder.localEulerAngles, SpinAxis));
            }
        }

        private void CockHammer(float speed)
        {
            // Ignored when already cocked or with the gate open.
            if (m_isHammerLocked || m_isStateToggled)
            {
                return;
            }
            m_isHammerLocked = true;
            PlayAudioEvent(FirearmAudioEventType.Prefire, 1f);
        }

        private void ToggleState()
        {
            // Opening or closing the gate always drops a cocked hammer.
            m_isHammerLocked = false;
            m_isStateToggled = !m_isStateToggled;
            // Grip pose swap matches BeginInteraction; with an alt grip the poses are left as they
            // are.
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
        }

        public override List<FireArmRoundClass> GetChamberRoundList()
        {
            // Returns round classes of full chambers in chamber order, skipping empty ones, or
            // null when none is loaded: with only chambers 0 and 3 full the list has two entries.
            bool roundLoaded = false;
            List<FireArmRoundClass> list = new List<FireArmRoundClass>();
            for (int i = 0; i < Cylinder.Chambers.Length; i++)
            {
                if (Cylinder.Chambers[i].IsFull)
                {
                    list.Add(Cylinder.Chambers[i].GetRound().RoundClass);
                    roundLoaded = true;
                }
            }
            if (!roundLoaded)
            {
                return null;
            }
            return list;
        }

        public override void SetLoadedChambers(List<FireArmRoundClass> rounds)
        {
            // An empty list loads nothing; entries go to chambers by index and entries beyond the
            // chamber count are ignored, so a list with two entries fills chambers 0 and 1.
            if (rounds.Count <= 0)
            {
                return;
            }
            for (int i = 0; i < Cylinder.Chambers.Length; i++)
            {
                if (i < rounds.Count)
                {
                    Cylinder.Chambers[i].Autochamber(rounds[i]);
                }
            }
        }
    }
}
