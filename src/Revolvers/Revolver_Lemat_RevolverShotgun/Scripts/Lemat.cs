/*
 * Drives a break-action firearm that switches between a single-action revolver cylinder and one
 * shotgun chamber, built on BreakActionWeapon. Awake collects the cylinder chambers and the
 * shotgun chamber into FChambers and caches the hinged barrel's Rigidbody and HingeJoint settings.
 * Each FVRUpdate then runs, in a fixed order, the slide ejector, hammer animation, fanning,
 * spinning, trigger, cylinder rotation, selector pin, gate, pose and quickbelt chamber filtering.
 * Controller input in UpdateInteraction opens the gate, cocks the hammer, toggles the mode or
 * holds the latch, which calls BreakOpen. While the barrel is closed it is welded: its joint and
 * Rigidbody are destroyed and it is parented to the gun, and SeparateBarrel rebuilds both from the
 * cache when it opens. Shared flags (m_isGateOpen, m_isShotgunOpen and the hammer state) gate most
 * updates, and the revolver gate and the break-open each refuse to open while the other is open.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace GarlaTro.Revolver.Lemat
{
    /// <summary>
    /// CurrentMode picks which chamber, muzzle, hammer angle pair and recoil profile Fire uses. The
    /// break-open barrel and its hinge are shared by both modes.
    /// </summary>
    public class Lemat : BreakActionWeapon
    {
        // ==================== HINGE SETUP ====================
        [Header("Shotgun Hinge Setup")]
        public HingeJoint hinge;
        /// <summary>
        /// Only the max of the rebuilt joint's limits is replaced with this value in
        /// SeparateBarrel. The min comes from the limits cached in Awake.
        /// </summary>
        public float hingeLimit = 45f;
        /// <summary>
        /// While the break is open and unlatched, FVRFixedUpdate pops a spent shell once the hinge
        /// angle's magnitude reaches this value. This happens at most once per opening.
        /// </summary>
        public float hingeEjectLimit = 30f;

        // ==================== FIRE MODE ====================
        [Header("Lemat Mode (Default Revolver)")]
        public FireMode CurrentMode = FireMode.Revolver;
        /// <summary>
        /// In Revolver mode Fire uses the cylinder chamber under the hammer and RevolverMuzzle. In
        /// Shotgun mode it uses ShotgunChamber and ShotgunMuzzle.
        /// </summary>
        public enum FireMode { Revolver, Shotgun }

        // ==================== MUZZLES & CHAMBERS ====================
        [Header("Barrels & Chambers")]
        public Transform RevolverMuzzle;
        /// <summary>
        /// GetMuzzle returns this transform in shotgun mode, so projectiles and effects leave from
        /// the barrel of the active mode.
        /// </summary>
        public Transform ShotgunMuzzle;
        /// <summary>
        /// Awake gives this chamber ShotgunRoundType, so its type stays fixed while the weapon-wide
        /// RoundType switches around it.
        /// </summary>
        public FVRFireArmChamber ShotgunChamber;

        [Header("Shotgun Ejection")]
        public float ShotgunEjectOffset = -0.06f;
        /// <summary>
        /// PopOutRound multiplies both by the chamber's forward axis. With the defaults the shell
        /// spawns 0.06 m behind the chamber origin and leaves at 2.5 m/s toward the rear.
        /// </summary>
        public float ShotgunEjectSpeed = -2.5f;

        // ==================== SELECTOR PIN ====================
        [Header("Selector Pin")]
        public Transform FireSelectorPin;
        /// <summary>
        /// Only the x component is used, because UpdateSelectorPin rebuilds the euler angles with
        /// zero y and z.
        /// </summary>
        public Vector3 RevolverPinRotation = Vector3.zero;
        public Vector3 ShotgunPinRotation = new Vector3(90f, 0f, 0f);

        // ==================== REVOLVER CYLINDER ====================
        [Header("Revolver Cylinder")]
        public SingleActionRevolverCylinder Cylinder;

        // ==================== MECHANICS ====================
        [Header("Revolver Mechanics")]
        public Transform Hammer;
        public Transform LoadingGate;
        public Transform Trigger;
        [Tooltip("Extra distance (m) past the cylinder's rear face before an ejected revolver round is released. The round slides out of its chamber first (see CylinderSlideEjector).")]
        public float RevolverEjectClearance = 0.003f;
        [Tooltip("With the loading gate open, a spent case in the accessible chamber slides out and drops under gravity when the gun is tilted rear-down.")]
        public bool GravityEject = true;
        [Tooltip("How far (degrees) the chamber's rear must point below horizontal before a spent case slides out.")]
        public float GravityEjectMinTilt = 30f;
        /// <summary>
        /// One ejector serves both trigger ejection and gravity ejection. FVRUpdate ticks it every
        /// frame and OnDestroy clears it, and Clearance is written just before each Eject or
        /// TryGravityEject call.
        /// </summary>
        readonly CylinderSlideEjector m_slide = new CylinderSlideEjector();

        [Tooltip("Trigger rotates on X-axis.")]
        public float Trigger_Rot_Forward = 0f;
        public float Trigger_Rot_Rearward = 25f;
        /// <summary>
        /// Set only once the trigger reads 0.45 or below. Until then UpdateTriggerLogic treats the
        /// pull as zero, so grabbing the gun with the trigger already squeezed cannot fire it.
        /// </summary>
        bool hasTriggeredUpSinceBegin = false;

        [Tooltip("Rotate revolve gate around Z-axis.")]
        public float LoadingGate_Rot_Closed = 0f;
        public float LoadingGate_Rot_Open = 40f;

        /// <summary>
        /// Whenever the mode changes, the active pair Hammer_Rot_Uncocked/Hammer_Rot_Cocked is
        /// copied from either the revolver set or the shotgun set.
        /// </summary>
        [Tooltip("Revolver hammer angles (X-axis).")]
        public float Hammer_Rot_Uncocked_Revolver = 0f;
        public float Hammer_Rot_Cocked_Revolver = 30f;

        [Tooltip("Shotgun hammer angles (X-axis).")]
        public float Hammer_Rot_Uncocked_Shotgun = 0f;
        public float Hammer_Rot_Cocked_Shotgun = 30f;

        /// <summary>
        /// Converted to a 0..1 fraction of the revolver cock range. With the defaults, (15 - 0) /
        /// (30 - 0) = 0.5, so the open-gate hammer sits halfway.
        /// </summary>
        [Tooltip("Revolver hammer angle for half-cock (X-axis).")]
        public float Hammer_Rot_Halfcock_Revolver = 15f;

        /// <summary>
        /// The comparison is strictly greater-than, so a trigger reading of exactly 0.9 does not
        /// act.
        /// </summary>
        [Tooltip("Trigger threshold to fire.")]
        public float TriggerThreshold = 0.9f;
        public bool CanSpin = true;

        // ==================== CYLINDER MECHANICS ====================
        [Header("Cylinder Mechanics (Classic Single-Action)")]
        public bool DoesCylinderTranslateForward = false;
        /// <summary>
        /// When set, the open-gate cylinder is drawn halfway between the current and the next
        /// chamber instead of aligned to the current one.
        /// </summary>
        public bool DoesHalfCockHalfRotCylinder = false;
        public bool HasTransferBarSafety = false;
        [Tooltip("Allows revolve gate toggling (half-cock).")]
        public bool StateToggles = true;
        /// <summary>
        /// Chooses which chamber is loadable with the gate open: one behind CurChamber by default,
        /// two behind when set.
        /// </summary>
        public bool IsAccessTwoChambersBack = false;
        public Vector3 CylinderBackPos;
        public Vector3 CylinderFrontPos;

        // ==================== SPIN ====================
        [Header("Optional Spin Feature (Revolver Only)")]
        public Transform PoseSpinHolder;

        // ==================== EFFECTS ====================
        [Header("Revolver Muzzle Effects")]
        public int RevolverMuzzleFireIndex = 0;
        /// <summary>
        /// Effect indices passed to FireMuzzleSmoke and AddGas when the revolver fires.
        /// </summary>
        public int RevolverMuzzleSmokeIndex = 1;
        public int RevolverGasOutIndex = 2;

        /// <summary>
        /// The shotgun indices are used the same way when the shotgun fires. ShotgunGasOutIndex is
        /// also reused when PopOutRound throws a shell.
        /// </summary>
        [Header("Shotgun Muzzle Effects")]
        public int ShotgunMuzzleFireIndex = 0;
        public int ShotgunMuzzleSmokeIndex = 1;
        public int ShotgunGasOutIndex = 2;

        // ==================== POSE & STATE TOGGLE ====================
        [Header("Revolver Pose Toggling (like SingleActionRevolver)")]
        public Transform Pose_Main;
        public Transform Pose_Toggled;
        /// <summary>
        /// When set, FVRUpdate moves the hand pose to Pose_Toggled while the revolver gate is open
        /// and back to Pose_Main when it closes.
        /// </summary>
        public bool StateTogglesPose = true;

        // ==================== FANNING ====================
        [Header("Fanning")]
        public bool CanFan = true;
        /// <summary>
        /// Fanning cocks the hammer when the off hand's palm is within FanDistance metres of
        /// HammerFanDir, moves within FanAngle degrees of its forward axis, and moves faster than
        /// FanVelocityThreshold m/s.
        /// </summary>
        public float FanDistance = 0.15f;
        public float FanAngle = 60f;
        public float FanVelocityThreshold = 1f;
        public Transform HammerFanDir;

        // ==================== AUDIO FOR SHOTGUN ====================
        [Header("LematMk2-Style Audio / Recoil")]
        public FVRFireArmRecoilProfile ShotgunRecoilProfile;

        // ==================== SHOTGUN AMMO TYPE ====================
        [Header("Shotgun Ammo Type")]
        public FireArmRoundType ShotgunRoundType = (FireArmRoundType)21;

        // ==================== FOREGRIP REFERENCE ====================
        [Header("Foregrip Reference")]
        public LematForegrip ForegripRef;

        // ==================== INTERNAL STATES ====================
        FireArmRoundType m_originalRoundType;
        /// <summary>
        /// Ensures m_originalRoundType captures the prefab's revolver type once per instance,
        /// before any mode switch or break-open rewrites RoundType.
        /// </summary>
        bool m_hasInitializedRoundTypes = false;

        bool m_isGateOpen = false;
        /// <summary>
        /// True from BreakOpen until BreakClose, and FVRFixedUpdate also sets it when the barrel
        /// separates. While true it blocks the revolver gate, the cylinder and firing in shotgun
        /// mode.
        /// </summary>
        public bool m_isShotgunOpen = false;
        /// <summary>
        /// Public input that UpdateInteraction ORs into m_IsLatchHeldOpen every frame, so it can
        /// hold the break open alongside the controller buttons.
        /// </summary>
        public bool foregripLatch;
        bool _inputsBlocked = false;

        /// <summary>
        /// The rate per second at which m_hammerCockLerp grows. Each cock call sets it: 5 from
        /// buttons (about 0.2 s to full cock) and 10 from fanning (about 0.1 s).
        /// </summary>
        float m_hammerCockSpeed = 10f;
        /// <summary>
        /// Hammer states: while cocking, m_hammerCockLerp runs from 0 to 1, and then cocked becomes
        /// true. Firing, ResetHammerState and closing the gate clear all three.
        /// </summary>
        bool m_isHammerCocked = false;
        bool m_isHammerCocking = false;
        float m_hammerCockLerp = 0f;
        float Hammer_Rot_Uncocked;
        float Hammer_Rot_Cocked;

        /// <summary>
        /// Index of the chamber under the hammer. It advances when a revolver cock completes or
        /// AdvanceCylinder runs, and wraps to 0 at NumChambers. The two lerps ease the drawn
        /// rotation toward the next chamber.
        /// </summary>
        int m_curChamber;
        float m_curChamberLerp;
        float m_tarChamberLerp;

        float timeSinceColFire = 999f;

        /// <summary>
        /// xSpinRot is the spin holder's x angle and xSpinVel its rate of change. Both drop to zero
        /// as soon as spinning stops.
        /// </summary>
        bool m_isSpinning = false;
        float xSpinRot = 0f;
        float xSpinVel = 0f;

        float m_SelectorPinSpeed = 10f;
        /// <summary>
        /// Holds the previous frame's fill state, so the audio event in UpdateChamberStateFeedback
        /// fires only when the shotgun chamber goes from empty to full.
        /// </summary>
        bool mWasShotgunChamberFull = false;

        /// <summary>
        /// Cleared after a gate-open ejection or an open-action hammer drop, and set again once the
        /// trigger falls to 0.45 or below. This allows one such action per pull.
        /// </summary>
        public bool TriggerReset = true;
        float prevTriggerFloat = 0f;

        bool mToggleDebounce = false;
        bool m_isStateToggled = false;
        /// <summary>
        /// The angle the selector pin eases toward. Awake and ToggleFireMode set it.
        /// </summary>
        Vector3 m_TargetSelectorRotation;

        /// <summary>
        /// The setter wraps by modulo, so 7 on a six-chamber cylinder becomes 1. The getter returns
        /// the raw field.
        /// </summary>
        public int CurChamber { get => m_curChamber; set => m_curChamber = value % Cylinder.NumChambers; }
        /// <summary>
        /// Wraps backwards: with CurChamber 0 on six chambers it returns 5.
        /// </summary>
        public int PrevChamber { get { int prev = m_curChamber - 1; return prev >= 0 ? prev : Cylinder.NumChambers - 1; } }
        /// <summary>
        /// Wraps by adding the negative difference. CurChamber 1 of six gives 6 + (-1) = 5, and
        /// CurChamber 0 gives 4.
        /// </summary>
        public int PrevChamber2 { get { int prev = m_curChamber - 2; return prev >= 0 ? prev : Cylinder.NumChambers + prev; } }

        bool mLemat_HasUnlockedBreak = false;
        /// <summary>
        /// Limits PopOutEmpties to one run per opening. BreakClose clears it.
        /// </summary>
        bool mLemat_HasEjectedThisOpen = false;
        Vector3 m_HingeStartPos;
        /// <summary>
        /// Rebuilt from input on every UpdateInteraction. It starts false and becomes true from the
        /// shotgun-mode latch input or from foregripLatch.
        /// </summary>
        public bool m_IsLatchHeldOpen = false;

        /// <summary>
        /// The RoundType restored when quickbelt filtering ends. Mode toggles and break open/close
        /// also write it, so the restore returns the current mode's type instead of a stale one.
        /// </summary>
        FireArmRoundType m_savedRoundType;
        /// <summary>
        /// The full chamber list built in Awake. Filtering narrows FChambers from it and later
        /// refills FChambers from it.
        /// </summary>
        List<FVRFireArmChamber> m_allChambers = new List<FVRFireArmChamber>();
        /// <summary>
        /// Records whether FChambers is narrowed and to which type, so filtering reruns only when
        /// the hovered round type changes.
        /// </summary>
        bool m_isFilteringChambers = false;
        FireArmRoundType? m_lastFilteredType = null;

        /// <summary>
        /// The barrel object, its parent at Awake and its Rigidbody. WeldBarrel destroys the
        /// Rigidbody and joint and SeparateBarrel recreates them, so these references change at
        /// those points.
        /// </summary>
        GameObject m_hingeGO;
        Transform m_hingeOriginalParent;
        Rigidbody m_hingeRB;
        LematForegrip m_lematForegrip;

        // Weld state
        bool m_weldInitialized = false;
        /// <summary>
        /// The barrel's pose in this gun's local space, taken in Awake. After a weld, the next
        /// FVRUpdate writes it back through m_needsPreciseSnap so the barrel lands exactly where it
        /// started.
        /// </summary>
        Vector3 m_weldedLocalPos;
        Quaternion m_weldedLocalRot;
        bool m_needsPreciseSnap = false;

        // Joint configuration cache
        float m_cachedMass;
        float m_cachedDrag;
        float m_cachedAngularDrag;
        bool m_cachedUseGravity;
        RigidbodyInterpolation m_cachedInterpolation;
        CollisionDetectionMode m_cachedCollisionDetection;
        RigidbodyConstraints m_cachedConstraints;
        Vector3 m_cachedAxis;
        Vector3 m_cachedAnchor;
        Vector3 m_cachedConnectedAnchor;
        Rigidbody m_cachedConnectedBody;
        JointLimits m_cachedLimits;
        bool m_cachedUseSpring;
        JointSpring m_cachedSpring;
        bool m_cachedUseMotor;
        JointMotor m_cachedMotor;

        #region Unity Awake / FVRUpdate
        public override void Awake()
        {
            // Captures the prefab's RoundType before anything switches it. It serves as the
            // revolver type that later mode toggles and BreakClose restore.
            if (!m_hasInitializedRoundTypes)
            {
                m_originalRoundType = RoundType;
                m_hasInitializedRoundTypes = true;
            }

            base.Awake();
            // The break is instead opened by m_IsLatchHeldOpen in UpdateInteraction and by the
            // welded-latch check in FVRFixedUpdate.
            base.SetHasLatchButton(false);

            // Build the chambers list from cylinder + shotgun chamber.
            FChambers = new List<FVRFireArmChamber>();
            // FChambers ends up holding each non-null cylinder chamber, followed by the shotgun
            // chamber. Every chamber added points its Firearm back at this weapon.
            if (Cylinder != null && Cylinder.Chambers != null)
            {
                foreach (var chamber in Cylinder.Chambers)
                {
                    if (chamber != null)
                    {
                        chamber.Firearm = this;
                        FChambers.Add(chamber);
                    }
                }
            }
            if (ShotgunChamber != null)
            {
                ShotgunChamber.Firearm = this;
                // The shotgun chamber's type is fixed here, independent of the weapon-wide
                // RoundType that later switches.
                ShotgunChamber.RoundType = ShotgunRoundType;
                // The Contains check keeps the shotgun chamber from being listed twice if
                // Cylinder.Chambers already includes it.
                if (!FChambers.Contains(ShotgunChamber)) FChambers.Add(ShotgunChamber);
            }
            
            // Cache all chambers for filtering
            m_allChambers.Clear();
            // Snapshot taken before any filtering, so RestoreAllChambers always has the complete
            // list in this order.
            m_allChambers.AddRange(FChambers);

            // Start in revolver mode.
            CurrentMode = FireMode.Revolver;
            // The active hammer pair starts as the revolver set, to match the revolver mode forced
            // just above.
            Hammer_Rot_Uncocked = Hammer_Rot_Uncocked_Revolver;
            Hammer_Rot_Cocked = Hammer_Rot_Cocked_Revolver;

            // Init selector pin rotation to revolver.
            m_TargetSelectorRotation = RevolverPinRotation;
            if (FireSelectorPin != null)
                FireSelectorPin.localEulerAngles = RevolverPinRotation;

            // Force the visual hinge angle to be closed.
            m_IsLatchHeldOpen = false;
            // Start with the break closed and no external unlatch, whatever state the prefab was
            // saved in.
            m_isShotgunOpen = false;
            mLemat_HasUnlockedBreak = false;
            mLemat_HasEjectedThisOpen = false;
            base.SetIsExternallyUnlatched(false);

            // Setup hinge-based foregrip welding logic
            if (hinge != null)
            {
                m_HingeStartPos = hinge.transform.localPosition;
                m_hingeGO = hinge.gameObject;
                m_hingeRB = m_hingeGO.GetComponent<Rigidbody>();
                m_hingeOriginalParent = m_hingeGO.transform.parent;
                // Inactive children are included, so the foregrip is found even when it is
                // disabled. SeparateBarrel later points it at each rebuilt joint and Rigidbody.
                m_lematForegrip = m_hingeGO.GetComponentInChildren<LematForegrip>(true);

                // Cache rigidbody settings
                if (m_hingeRB != null)
                {
                    m_cachedMass = m_hingeRB.mass;
                    m_cachedDrag = m_hingeRB.drag;
                    m_cachedAngularDrag = m_hingeRB.angularDrag;
                    m_cachedUseGravity = m_hingeRB.useGravity;
                    m_cachedInterpolation = m_hingeRB.interpolation;
                    m_cachedCollisionDetection = m_hingeRB.collisionDetectionMode;
                    m_cachedConstraints = m_hingeRB.constraints;
                }

                // Cache joint settings
                m_cachedAxis = hinge.axis;
                m_cachedAnchor = hinge.anchor;
                m_cachedConnectedAnchor = hinge.connectedAnchor;
                m_cachedConnectedBody = hinge.connectedBody;
                m_cachedLimits = hinge.limits;
                m_cachedUseSpring = hinge.useSpring;
                m_cachedSpring = hinge.spring;
                m_cachedUseMotor = hinge.useMotor;
                m_cachedMotor = hinge.motor;

                // Calculate stable welded transform coordinates
                m_weldedLocalPos = transform.InverseTransformPoint(m_hingeGO.transform.position);
                m_weldedLocalRot = Quaternion.Inverse(transform.rotation) * m_hingeGO.transform.rotation;
            }
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            // Uses the same 0.45 cut-off as UpdateTriggerLogic. A trigger already past it at grab
            // must be released before it can do anything.
            if (hand != null && hand.Input.TriggerFloat <= 0.45f)
                hasTriggeredUpSinceBegin = true;
            else
                hasTriggeredUpSinceBegin = false;
        }

        /// <summary>
        /// Called from Fire, so the shot and its effects follow the active mode.
        /// </summary>
        public override Transform GetMuzzle()
        {
            return (CurrentMode == FireMode.Revolver) ? RevolverMuzzle : ShotgunMuzzle;
        }

        void FireMuzzleFire(int index)
        {
            FireMuzzleSmoke(index);
        }

        /// <summary>
        /// Fires the active mode's chamber after checks in this order: action open, chamber
        /// missing, chamber empty or spent, then chamber.Fire(). Every failure except the last
        /// plays the same audio event and stops.
        /// </summary>
        public void Fire()
        {
            // An open gate blocks only revolver mode, and an open break blocks only shotgun mode.
            if ((CurrentMode == FireMode.Revolver && m_isGateOpen) || (CurrentMode == FireMode.Shotgun && m_isShotgunOpen))
            {
                PlayAudioEvent((FirearmAudioEventType)6);
                return;
            }

            if (CurrentMode == FireMode.Revolver)
            {
                if (Cylinder == null || Cylinder.Chambers == null || Cylinder.NumChambers == 0)
                {
                    PlayAudioEvent((FirearmAudioEventType)6);
                    return;
                }

                // m_curChamber already advanced when cocking completed, so this fires the chamber
                // that the cock rotated under the hammer.
                FVRFireArmChamber fireChamber = Cylinder.Chambers[m_curChamber];
                if (fireChamber == null || !fireChamber.IsFull || fireChamber.IsSpent || fireChamber.GetRound() == null)
                {
                    PlayAudioEvent((FirearmAudioEventType)6);
                    return;
                }

                // If the chamber itself refuses to fire, the method returns with no audio and no
                // effects.
                if (!fireChamber.Fire())
                    return;

                // The round is read after chamber.Fire, and HandleRoundDischarge receives it for
                // the shot sound and caseless removal.
                FVRFireArmRound round = fireChamber.GetRound();
                Fire(fireChamber, GetMuzzle(), true, 1f, -1f);
                FireMuzzleFire(RevolverMuzzleFireIndex);
                FireMuzzleSmoke(RevolverMuzzleSmokeIndex);
                AddGas(RevolverGasOutIndex);
                // Revolver recoil passes null as the profile, while the shotgun branch passes
                // ShotgunRecoilProfile.
                Recoil(IsTwoHandStabilized(), AltGrip != null, IsShoulderStabilized(), null, 1f);
                HandleRoundDischarge(fireChamber, round);
            }
            else
            {
                if (ShotgunChamber == null || !ShotgunChamber.IsFull || ShotgunChamber.IsSpent || ShotgunChamber.GetRound() == null)
                {
                    PlayAudioEvent((FirearmAudioEventType)6);
                    return;
                }

                if (!ShotgunChamber.Fire())
                    return;

                FVRFireArmRound round = ShotgunChamber.GetRound();
                Fire(ShotgunChamber, GetMuzzle(), true, 1f, -1f);
                FireMuzzleFire(ShotgunMuzzleFireIndex);
                FireMuzzleSmoke(ShotgunMuzzleSmokeIndex);
                AddGas(ShotgunGasOutIndex);
                Recoil(IsTwoHandStabilized(), AltGrip != null, IsShoulderStabilized(), ShotgunRecoilProfile, 1f);
                HandleRoundDischarge(ShotgunChamber, round);
            }
        }

        /// <summary>
        /// Plays the shot sound for the fired round and clears caseless rounds unless the chamber
        /// suppresses their deletion. Under infinite ammo it marks the chamber unspent again, so it
        /// fires again without reloading.
        /// </summary>
        void HandleRoundDischarge(FVRFireArmChamber chamber, FVRFireArmRound round)
        {
            if (round != null)
            {
                PlayAudioGunShot(round, GM.CurrentPlayerBody.GetCurrentSoundEnvironment(), 1f);
                if (round.IsCaseless && !chamber.SuppressCaselessDeletion)
                    chamber.SetRound(null, false);
            }

            if (GM.CurrentSceneSettings.IsAmmoInfinite || GM.CurrentPlayerBody.IsInfiniteAmmo)
            {
                chamber.IsSpent = false;
                chamber.UpdateProxyDisplay();
            }
        }

        /// <summary>
        /// Order matters here. The weld snap runs before base.FVRUpdate, and the ejector ticks
        /// before gravity ejection. The hammer updates before the trigger, so a cock that completes
        /// this frame can fire in the same frame.
        /// </summary>
        public override void FVRUpdate()
        {
            // Apply precise welded transform snap at the start of FVRUpdate
            if (m_needsPreciseSnap && m_hingeGO != null)
            {
                // WeldBarrel requests this snap. Writing the stored local pose removes any offset
                // left by SetParent keeping the world pose.
                m_hingeGO.transform.localPosition = m_weldedLocalPos;
                m_hingeGO.transform.localRotation = m_weldedLocalRot;
                m_needsPreciseSnap = false;
            }

            base.FVRUpdate();

            m_slide.Tick();
            UpdateGravityEject();

            UpdateHammerShared();
            UpdateFanning();
            UpdateSpinning();
            UpdateTriggerLogic();

            // Revolver cylinder rotation.
            if (CurrentMode == FireMode.Revolver)
            {
                // The cylinder is only driven in revolver mode, so after a switch to shotgun it
                // keeps its last pose.
                UpdateCylinderRot();
            }

            // Update selector pin rotation.
            UpdateChamberStateFeedback();
            UpdateSelectorPin();

            // Update loading gate visual state.
            UpdateLoadingGate();

            // Pose toggling for Revolver mode.
            if (StateTogglesPose && CurrentMode == FireMode.Revolver)
            {
                ToggleRevolverPose(m_isGateOpen);
            }

            // Runs every frame, narrowing or restoring FChambers to match whatever round the off
            // hand hovers in the quickbelt.
            CheckQuickBeltSlotsForAmmo();
        }

        /// <summary>
        /// LerpAngle takes the short way across 0/360. At speed 10 and 60 fps, each frame closes
        /// about a sixth of the remaining gap.
        /// </summary>
        void UpdateSelectorPin()
        {
            if (FireSelectorPin == null)
                return;

            // The pin holds its position while the revolver gate is open.
            if (CurrentMode == FireMode.Revolver && m_isGateOpen)
            {
                return;
            }

            float currPinAngle = FireSelectorPin.localEulerAngles.x;
            float targetPinAngle = m_TargetSelectorRotation.x;

            float angle = Mathf.LerpAngle(currPinAngle, targetPinAngle, Time.deltaTime * m_SelectorPinSpeed);
            FireSelectorPin.localEulerAngles = new Vector3(angle, 0f, 0f);
        }


        // Loading gate visual state
        void UpdateLoadingGate()
        {
            // An open break draws the gate closed in either mode. Otherwise only revolver mode can
            // show it open.
            if (m_isShotgunOpen)
            {
                if (LoadingGate != null)
                    LoadingGate.localEulerAngles = new Vector3(0f, 0f, LoadingGate_Rot_Closed);
            }
            else if (CurrentMode == FireMode.Revolver && LoadingGate != null)
            {
                float targetGateAngle = m_isGateOpen ? LoadingGate_Rot_Open : LoadingGate_Rot_Closed;
                LoadingGate.localEulerAngles = new Vector3(0f, 0f, targetGateAngle);
            }
            else if (LoadingGate != null)
            {
                LoadingGate.localEulerAngles = new Vector3(0f, 0f, LoadingGate_Rot_Closed);
            }
        }

        public override void FVRFixedUpdate()
        {
            // First Fixed Update safety: weld barrel if attached from start
            if (!m_weldInitialized)
            {
                // On the first fixed tick, a barrel that starts latched is welded, so it never
                // swings on a live joint before the first opening.
                m_weldInitialized = true;
                if (m_isLatched && hinge != null)
                {
                    WeldBarrel();
                }
            }

            // Detect if the hinge is gone while the action is being unlatched
            if (m_isLatched && hinge == null && (Mathf.Abs(m_latchRot) > 5f || m_isExternallyUnlatched))
            {
                // The hinge field is null while welded, so this detects unlatching instead. A
                // latch rotation over 5 degrees or an external unlatch rebuilds the joint through
                // SeparateBarrel and marks the break open.
                SeparateBarrel();
                m_isShotgunOpen = true;
            }

            // If hinge is null, ensure we are latched
            if (hinge == null)
            {
                // While the hinge is null, the base latch state is forced shut on every tick
                // before base.FVRFixedUpdate. Once SeparateBarrel recreates the hinge, this block
                // stops applying.
                m_isLatched = true;
                m_latchRot = 0f;
                m_isExternallyUnlatched = false;
                IsLatchHeldOpen = false;
            }

            base.FVRFixedUpdate();
            timeSinceColFire += Time.deltaTime;

            if (m_isShotgunOpen && !IsLatched && hinge != null)
            {
                // Ejects once per opening, when the hinge swings to hingeEjectLimit or beyond in
                // either direction (30 degrees by default). m_EjectsOnOpen is inherited from the
                // base weapon.
                if (!mLemat_HasEjectedThisOpen && Mathf.Abs(hinge.angle) >= hingeEjectLimit)
                {
                    mLemat_HasEjectedThisOpen = true;
                    if (m_EjectsOnOpen) PopOutEmpties();
                }
            }

            UpdateChamberAccessibility();
        }

        void UpdateChamberAccessibility()
        {
            // In shotgun mode the chamber is loadable only while the break is open and the base
            // reports unlatched. In revolver mode it is left to BreakOpen and BreakClose.
            if (CurrentMode == FireMode.Shotgun && ShotgunChamber != null)
                ShotgunChamber.IsAccessible = m_isShotgunOpen && !IsLatched;
        }

        void UpdateChamberStateFeedback()
        {
            if (ShotgunChamber != null && ShotgunChamber.IsFull && !mWasShotgunChamberFull)
                PlayAudioEvent((FirearmAudioEventType)20);
            mWasShotgunChamberFull = ShotgunChamber != null && ShotgunChamber.IsFull;
        }
        #endregion

        #region Interaction
        /// <summary>
        /// Maps controller input to actions for each mode and control scheme, then opens or closes
        /// the break from the combined latch signal.
        /// </summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (hand == null) return;
            // Cleared every frame, so the latch stays held only while its input is held.
            m_IsLatchHeldOpen = false;

            // Mode specific inputs
            if (hand.IsInStreamlinedMode)
            {
                // In streamlined revolver mode, BY toggles the gate. AX advances the cylinder with
                // the gate open; otherwise it cocks the hammer, or toggles the fire mode if the
                // hammer is already cocked.
                if (CurrentMode == FireMode.Revolver)
                {
                    if (hand.Input.BYButtonDown)
                        ToggleRevolverGate(!m_isGateOpen);
                    if (hand.Input.AXButtonDown)
                    {
                        if (m_isGateOpen)
                        {
                            AdvanceCylinder();
                        }
                        else
                        {
                            // A press while the hammer is still mid-cock does nothing.
                            if (!m_isHammerCocked && !m_isHammerCocking)
                                CockHammerRevolver(5f);
                            else if (m_isHammerCocked)
                                ToggleFireMode();
                        }
                    }
                }
                else // Shotgun Mode
                {
                    // In streamlined shotgun mode, holding BY keeps the latch open. AX cocks the
                    // hammer or, once cocked, switches mode.
                    if (hand.Input.BYButtonPressed)
                        m_IsLatchHeldOpen = true;
                    else
                        m_IsLatchHeldOpen = false;

                    if (hand.Input.AXButtonDown)
                    {
                        if (!m_isHammerCocked && !m_isHammerCocking)
                            CockHammerShotgun(5f);
                        else if (m_isHammerCocked)
                            ToggleFireMode();
                    }
                }
            }
            else
            {
                Vector2 touchpad = hand.Input.TouchpadAxes;
                if (CurrentMode == FireMode.Revolver)
                {
                    if (hand.Input.TouchpadDown)
                    {
                        float touchpadAngleAxisU = Vector2.Angle(touchpad, Vector2.up);
                        float touchpadAngleAxisD = Vector2.Angle(touchpad, Vector2.down);
                        float touchpadAngleAxisL = Vector2.Angle(touchpad, Vector2.left);
                        float touchpadAngleAxisR = Vector2.Angle(touchpad, Vector2.right);

                        // Each direction is a strict 45-degree sector around its axis. For
                        // example, (0.7, 0.7) is exactly 45 degrees from both up and right, passes
                        // no test, and does nothing.
                        if (touchpadAngleAxisU < 45f)
                        {
                            // Up starts spinning. UpdateSpinning, which runs later in the same
                            // FVRUpdate, recomputes m_isSpinning from the held touchpad.
                            m_isSpinning = true;
                        }
                        else if (touchpadAngleAxisD < 45f)
                        {
                            if (!m_isHammerCocked && !m_isHammerCocking)
                                CockHammerRevolver(5f);
                            else if (m_isHammerCocked)
                                ToggleFireMode();
                        }
                        else if (touchpadAngleAxisL < 45f)
                        {
                            ToggleRevolverGate(!m_isGateOpen);
                        }
                        else if (touchpadAngleAxisR < 45f)
                        {
                            if (m_isGateOpen)
                                AdvanceCylinder();
                        }
                    }
                }
                else // Shotgun mode
                {
                    // Holding the upper half (y over 0.1) holds the latch. A new press on the
                    // lower half (y under -0.1) cocks or switches mode, and the band between does
                    // neither.
                    if (hand.Input.TouchpadPressed)
                    {
                        if (touchpad.y > 0.1f)
                            m_IsLatchHeldOpen = true;
                        else
                            m_IsLatchHeldOpen = false;

                        if (hand.Input.TouchpadDown && touchpad.y < -0.1f)
                        {
                            if (!m_isHammerCocked && !m_isHammerCocking)
                                CockHammerShotgun(5f);
                            else if (m_isHammerCocked)
                                ToggleFireMode();
                        }
                    }
                    else
                    {
                        m_IsLatchHeldOpen = false;
                    }
                }
            }

            // Sync with foregrip input
            m_IsLatchHeldOpen = m_IsLatchHeldOpen || foregripLatch;

            // Holding the latch opens the break only when neither the break nor the revolver gate
            // is already open.
            if (m_IsLatchHeldOpen)
            {
                if (!m_isShotgunOpen && !m_isGateOpen)
                {
                    SetIsExternallyUnlatched(true);
                    BreakOpen();
                }
            }
            else
            {
                // Closes and re-welds once the barrel's signed local x angle is at most 1 degree.
                // DeltaAngle maps 359 to -1 and 20 to 20, so only the first closes. While welded
                // the hinge is null and this is skipped.
                if (hinge != null)
                    if (Mathf.DeltaAngle(0f, hinge.transform.localEulerAngles.x) <= 1f)
                        BreakClose();
            }
        }

        /// <summary>
        /// Letting go mid-spin turns the spin rate into a torque impulse on the root rigidbody
        /// about its local x axis, and then spinning stops.
        /// </summary>
        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (m_isSpinning && PoseSpinHolder != null && hand != null)
                RootRigidbody.AddRelativeTorque(new Vector3(xSpinVel, 0f, 0f), ForceMode.Impulse);
            m_isSpinning = false;
        }
        #endregion

        #region Trigger & Hammer
        /// <summary>
        /// Draws the trigger, applies the release rules, then acts on a pull past TriggerThreshold
        /// according to the mode and which action is open.
        /// </summary>
        void UpdateTriggerLogic()
        {
            float trigFloat = (m_hand == null) ? 0f : m_hand.Input.TriggerFloat;

            // Update trigger visual rotation.
            if (Trigger != null)
            {
                // The trigger angle follows the pull linearly. At a pull of 0.5 with the defaults
                // it sits at 12.5 degrees.
                Trigger.localEulerAngles = new Vector3(Mathf.Lerp(Trigger_Rot_Forward, Trigger_Rot_Rearward, trigFloat), 0f, 0f);
            }

            // De-bounce trigger logic.
            if (trigFloat <= 0.45f)
            {
                // Releasing to 0.45 or below arms the first pull after a grab and the per-pull
                // reset together.
                hasTriggeredUpSinceBegin = true;
                TriggerReset = true;
            }

            // Until the first release the pull counts as zero, so nothing below can act on it.
            float trigFloatUsed = !hasTriggeredUpSinceBegin ? 0f : trigFloat;

            if (trigFloatUsed > TriggerThreshold)
            {
                if (CurrentMode == FireMode.Revolver)
                {
                    // With the gate open, a pull ejects from the loadable chamber, once per pull.
                    if (m_isGateOpen && !m_isShotgunOpen)
                    {
                        if (TriggerReset)
                        {
                            EjectAccessibleRevolverChamber();
                            TriggerReset = false;
                        }
                    }
                    else if (!m_isGateOpen && m_isShotgunOpen)
                    {
                        // With the break open in revolver mode, a cocked hammer drops without
                        // firing and plays the same audio event as a failed shot.
                        if (m_isHammerCocked && TriggerReset)
                        {
                            ResetHammerState();
                            PlayAudioEvent((FirearmAudioEventType)6);
                            TriggerReset = false;
                        }
                    }
                    else
                    {
                        // With the action closed there is no TriggerReset check. A cocked hammer
                        // fires on the first frame the pull is past the threshold, including right
                        // after a cock completes while the trigger is held.
                        if (m_isHammerCocked)
                        {
                            m_isHammerCocked = false;
                            m_isHammerCocking = false;
                            m_hammerCockLerp = 0f;
                            Fire();
                        }
                    }
                }
                else if (CurrentMode == FireMode.Shotgun)
                {
                    // Shotgun mode follows the same rules: an open break only drops a cocked
                    // hammer once per pull, and a closed break fires it.
                    if (m_isShotgunOpen)
                    {
                        if (m_isHammerCocked && TriggerReset)
                        {
                            ResetHammerState();
                            PlayAudioEvent((FirearmAudioEventType)6);
                            TriggerReset = false;
                        }
                    }
                    else
                    {
                        if (m_isHammerCocked)
                        {
                            ResetHammerState();
                            Fire();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts the hammer at rest at once. UpdateHammerShared draws it uncocked on the next frame
        /// unless the open gate's half-cock overrides it.
        /// </summary>
        void ResetHammerState()
        {
            m_isHammerCocked = false;
            m_isHammerCocking = false;
            m_hammerCockLerp = 0f;
        }

        /// <summary>
        /// Advances the cock animation, holds revolver half-cock while the gate is open, then
        /// rotates the hammer between the active mode's angles.
        /// </summary>
        void UpdateHammerShared()
        {
            // Lerp hammer cocking animation.
            if (m_isHammerCocking)
            {
                if (m_hammerCockLerp < 1f)
                {
                    // At speed 5 and 60 fps each frame adds about 0.083, so the lerp passes 1
                    // after roughly 12 frames. The following frame clamps it and flags the hammer
                    // as cocked.
                    m_hammerCockLerp += Time.deltaTime * m_hammerCockSpeed;
                }
                else
                {
                    m_hammerCockLerp = 1f;
                    m_isHammerCocking = false;
                    m_isHammerCocked = true;

                    // A completed revolver cock moves to the next chamber, wrapping at
                    // NumChambers. Zeroing the visual lerp then draws the new current chamber
                    // aligned, which matches where the cylinder had turned to.
                    if (CurrentMode == FireMode.Revolver && Cylinder != null && Cylinder.Chambers != null)
                    {
                        m_curChamber++;
                        if (m_curChamber >= Cylinder.NumChambers) m_curChamber = 0;
                        m_curChamberLerp = 0f;
                        m_tarChamberLerp = 0f;
                    }
                }
            }

            // Handle half-cock for revolver when gate is open.
            if (CurrentMode == FireMode.Revolver && m_isGateOpen && !m_isHammerCocking && !m_isHammerCocked)
            {
                // Recomputed every frame while the gate is open, so the hammer stays at half-cock.
                // The range check avoids dividing by zero when both angles match, and Clamp01 pins
                // an out-of-range half-cock angle to an end.
                float totalRange = Hammer_Rot_Cocked_Revolver - Hammer_Rot_Uncocked_Revolver;
                if (Mathf.Abs(totalRange) > 0.001f)
                {
                    float halfCockLerp = (Hammer_Rot_Halfcock_Revolver - Hammer_Rot_Uncocked_Revolver) / totalRange;
                    halfCockLerp = Mathf.Clamp01(halfCockLerp);
                    m_hammerCockLerp = halfCockLerp;
                }
            }

            // Apply hammer rotation
            if (Hammer != null)
            {
                // Uses the active pair, so the same lerp puts the hammer at different angles in
                // each mode.
                float hammerAngle = Mathf.Lerp(Hammer_Rot_Uncocked, Hammer_Rot_Cocked, m_hammerCockLerp);
                Hammer.localEulerAngles = new Vector3(hammerAngle, 0f, 0f);
            }
        }
        #endregion

        #region Fanning
        void UpdateFanning()
        {
            // Needs the gun held with the other hand tracked. It is blocked while the hammer is
            // cocked or cocking, and while the revolver gate is open.
            if (CanFan && IsHeld && m_hand != null && m_hand.OtherHand != null && HammerFanDir != null)
            {
                if (m_isHammerCocked || m_isHammerCocking)
                    return;
                if (CurrentMode == FireMode.Revolver && m_isGateOpen)
                    return;

                Vector3 offhandVel = m_hand.OtherHand.Input.VelLinearWorld;
                float otherHandDist = Vector3.Distance(m_hand.OtherHand.PalmTransform.position, HammerFanDir.position);

                // All three tests must pass on the same frame. For example, a palm 0.1 m away
                // moving at 1.5 m/s, 30 degrees off forward, cocks the hammer at speed 10.
                if (otherHandDist < FanDistance &&
                    Vector3.Angle(offhandVel, HammerFanDir.forward) < FanAngle &&
                    offhandVel.magnitude > FanVelocityThreshold)
                {
                    if (CurrentMode == FireMode.Revolver)
                        CockHammerRevolver(10f);
                    else
                        CockHammerShotgun(10f);
                }
            }
        }
        #endregion

        #region Spin
        void UpdateSpinning()
        {
            // Spins only while the touchpad is held up on a non-streamlined controller, with the
            // gate closed and the hammer at rest. Otherwise the holder eases back to its rest
            // rotation.
            if (CanSpin && IsHeld && PoseSpinHolder != null)
            {
                bool spin = false;
                if (!m_isGateOpen && m_hand != null && !m_isHammerCocking && !m_isHammerCocked)
                {
                    if (!m_hand.IsInStreamlinedMode && m_hand.Input.TouchpadPressed)
                    {
                        Vector2 touchpad = m_hand.Input.TouchpadAxes;
                        float touchpadAngleAxisU = Vector2.Angle(touchpad, Vector2.up);
                        if (touchpadAngleAxisU < 45f) spin = true;
                    }
                }

                m_isSpinning = spin;
                if (m_isSpinning)
                {
                    // The acceleration is the hand's local velocity direction projected on the
                    // gun's up axis. It ranges from -1 to 1 whatever the speed, and a still hand
                    // gives 0.
                    Vector3 handVel = m_hand.Input.VelLinearLocal;
                    float accel = Vector3.Dot(handVel.normalized, transform.up);

                    // Below a rate of 90 the spin builds in either direction; above it, only hand
                    // motion with the same sign adds to it. At 60 fps and accel 1, each frame adds
                    // 10.
                    if (Mathf.Abs(xSpinVel) < 90f) xSpinVel += accel * Time.deltaTime * 600f;
                    else if (Mathf.Sign(accel) == Mathf.Sign(xSpinVel)) xSpinVel += accel * Time.deltaTime * 600f;

                    // The rate is capped at ±500, and the angle advances by five times the rate
                    // per second. The rate then decays by about 1% per frame at 60 fps.
                    xSpinVel = Mathf.Clamp(xSpinVel, -500f, 500f);
                    xSpinRot += xSpinVel * Time.deltaTime * 5f;
                    PoseSpinHolder.localEulerAngles = new Vector3(xSpinRot, 0f, 0f);
                    xSpinVel = Mathf.Lerp(xSpinVel, 0f, Time.deltaTime * 0.6f);
                }
                else
                {
                    xSpinRot = 0f;
                    xSpinVel = 0f;
                    // Rotates back at up to 500 degrees per second, then strips y and z so only
                    // the x angle remains.
                    PoseSpinHolder.localRotation = Quaternion.RotateTowards(PoseSpinHolder.localRotation, Quaternion.identity, Time.deltaTime * 500f);
                    PoseSpinHolder.localEulerAngles = new Vector3(PoseSpinHolder.localEulerAngles.x, 0f, 0f);
                }
            }
        }
        #endregion

        #region Revolver Cylinder
        /// <summary>
        /// Sets which chamber is loadable and where the cylinder is drawn. No chamber is loadable
        /// while the break is open or the gate is closed, and only the chamber behind CurChamber is
        /// loadable with the gate open.
        /// </summary>
        void UpdateCylinderRot()
        {
            if (m_isShotgunOpen)
            {
                for (int i = 0; i < Cylinder.Chambers.Length; i++)
                {
                    Cylinder.Chambers[i].IsAccessible = false;
                }
                return;
            }

            if (m_isStateToggled || m_isGateOpen)
            {
                // For example, CurChamber 2 makes chamber 1 loadable, or chamber 0 with
                // IsAccessTwoChambersBack.
                int accessChamber = PrevChamber;
                if (IsAccessTwoChambersBack) accessChamber = PrevChamber2;

                for (int i = 0; i < Cylinder.Chambers.Length; i++)
                {
                    Cylinder.Chambers[i].IsAccessible = (i == accessChamber);
                }

                if (DoesHalfCockHalfRotCylinder)
                {
                    int nextChamber = (CurChamber + 1) % Cylinder.NumChambers;
                    Cylinder.transform.localRotation = Quaternion.Slerp(
                        Cylinder.GetLocalRotationFromCylinder(CurChamber),
                        Cylinder.GetLocalRotationFromCylinder(nextChamber),
                        0.5f
                    );
                }
                else
                {
                    Cylinder.transform.localRotation = Cylinder.GetLocalRotationFromCylinder(CurChamber);
                }

                if (DoesCylinderTranslateForward)
                    Cylinder.transform.localPosition = CylinderBackPos;
            }
            else
            {
                for (int i = 0; i < Cylinder.Chambers.Length; i++)
                {
                    Cylinder.Chambers[i].IsAccessible = false;
                }

                // While cocking, the drawn turn tracks the hammer's progress; otherwise it settles
                // to zero. The Lerp at rate 16 covers about a quarter of the gap per frame at 60
                // fps.
                m_tarChamberLerp = (!m_isHammerCocking) ? 0f : m_hammerCockLerp;
                m_curChamberLerp = Mathf.Lerp(m_curChamberLerp, m_tarChamberLerp, Time.deltaTime * 16f);

                int nextChamber = (CurChamber + 1) % Cylinder.NumChambers;
                Cylinder.transform.localRotation = Quaternion.Slerp(
                    Cylinder.GetLocalRotationFromCylinder(CurChamber),
                    Cylinder.GetLocalRotationFromCylinder(nextChamber),
                    m_curChamberLerp
                );

                // The cylinder moves forward in step with the hammer and reaches CylinderFrontPos
                // at full cock.
                if (DoesCylinderTranslateForward)
                    Cylinder.transform.localPosition = Vector3.Lerp(CylinderBackPos, CylinderFrontPos, m_hammerCockLerp);
            }
        }
        #endregion

        #region Cock & Mode Toggle
        /// <summary>
        /// Starts the cock animation at the given speed. It is ignored while already cocked or
        /// cocking, so fanning cannot restart or speed up a cock in progress.
        /// </summary>
        void CockHammerRevolver(float speed)
        {
            if (!m_isHammerCocked && !m_isHammerCocking)
            {
                m_hammerCockSpeed = speed;
                m_isHammerCocking = true;
                PlayAudioEvent((FirearmAudioEventType)7);
            }
        }

        /// <summary>
        /// Same as CockHammerRevolver. The mode only changes which angles UpdateHammerShared
        /// applies and whether completion rotates the cylinder.
        /// </summary>
        void CockHammerShotgun(float speed)
        {
            if (!m_isHammerCocked && !m_isHammerCocking)
            {
                m_hammerCockSpeed = speed;
                m_isHammerCocking = true;
                PlayAudioEvent((FirearmAudioEventType)7);
            }
        }

        /// <summary>
        /// Switches the mode, hammer angle pair, weapon RoundType and selector target, and is
        /// refused while the gate is open. The hammer state is saved and restored around the
        /// switch, so a cocked hammer stays cocked.
        /// </summary>
        void ToggleFireMode()
        {
            if (m_isGateOpen) return;

            bool origHammerCocked = m_isHammerCocked;
            bool origHammerCocking = m_isHammerCocking;
            float origHammerCockLerp = m_hammerCockLerp;

            if (CurrentMode == FireMode.Revolver)
            {
                CurrentMode = FireMode.Shotgun;
                Hammer_Rot_Uncocked = Hammer_Rot_Uncocked_Shotgun;
                Hammer_Rot_Cocked = Hammer_Rot_Cocked_Shotgun;
                // m_savedRoundType is written too, so ending quickbelt filtering restores the new
                // mode's type instead of the old one.
                RoundType = m_savedRoundType = ShotgunRoundType;
            }
            else
            {
                CurrentMode = FireMode.Revolver;
                Hammer_Rot_Uncocked = Hammer_Rot_Uncocked_Revolver;
                Hammer_Rot_Cocked = Hammer_Rot_Cocked_Revolver;
                RoundType = m_savedRoundType = m_originalRoundType;
            }

            m_TargetSelectorRotation = (CurrentMode == FireMode.Revolver) ? RevolverPinRotation : ShotgunPinRotation;
            PlayAudioEvent((FirearmAudioEventType)15);

            m_isHammerCocked = origHammerCocked;
            m_isHammerCocking = origHammerCocking;
            m_hammerCockLerp = origHammerCockLerp;
        }
        #endregion

        #region Revolving Gate Pose Toggle
        /// <summary>
        /// Each frame, copies the chosen pose into PoseOverride and the grab point. This happens
        /// only while the gun is held by its main grip, not an alt grip.
        /// </summary>
        void ToggleRevolverPose(bool openGatePose)
        {
            if (Pose_Main == null || Pose_Toggled == null) return;

            if (!IsAltHeld && IsHeld)
            {
                if (!openGatePose)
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
        #endregion

        #region Revolver Specifics
        /// <summary>
        /// Works only in revolver mode with the break closed. A request for the state the gate is
        /// already in is ignored, so the audio does not replay.
        /// </summary>
        void ToggleRevolverGate(bool open)
        {
            if (m_isShotgunOpen) return;
            if (CurrentMode != FireMode.Revolver) return;

            if (m_isGateOpen == open) return;

            m_isGateOpen = open;
            PlayAudioEvent(!open ? (FirearmAudioEventType)31 : (FirearmAudioEventType)30);

            // Closing drops the hammer fully and draws it at once. Opening cancels any cock and
            // sets half-cock, which UpdateHammerShared then keeps every frame.
            if (!open)
            {
                ResetHammerState();
                if (Hammer != null)
                    Hammer.localEulerAngles = new Vector3(Hammer_Rot_Uncocked, 0f, 0f);
            }
            else
            {
                m_isHammerCocking = false;
                m_isHammerCocked = false;

                float totalRange = Hammer_Rot_Cocked_Revolver - Hammer_Rot_Uncocked_Revolver;
                if (Mathf.Abs(totalRange) > 0.001f)
                {
                    float halfCockLerp = (Hammer_Rot_Halfcock_Revolver - Hammer_Rot_Uncocked_Revolver) / totalRange;
                    halfCockLerp = Mathf.Clamp01(halfCockLerp);
                    m_hammerCockLerp = halfCockLerp;
                }
            }
        }

        /// <summary>
        /// Turns the cylinder by hand one chamber at a time, wrapping to 0. This also moves which
        /// chamber PrevChamber makes loadable.
        /// </summary>
        void AdvanceCylinder()
        {
            m_curChamber++;
            if (m_curChamber >= Cylinder.NumChambers) m_curChamber = 0;
            PlayAudioEvent((FirearmAudioEventType)0);
        }

        /// <summary>
        /// Passes the first accessible chamber to the slide ejector. Only that chamber is tried,
        /// even if the eject fails, and the audio plays only when Eject reports success.
        /// </summary>
        void EjectAccessibleRevolverChamber()
        {
            if (Cylinder == null || Cylinder.Chambers == null) return;

            for (int i = 0; i < Cylinder.Chambers.Length; i++)
            {
                FVRFireArmChamber ch = Cylinder.Chambers[i];
                if (ch.IsAccessible)
                {
                    m_slide.Clearance = RevolverEjectClearance;
                    if (m_slide.Eject(Cylinder, ch))
                        PlayAudioEvent((FirearmAudioEventType)29);
                    break;
                }
            }
        }

        // A spent round left in the accessible chamber slides out along the cylinder axis and drops once it's past the chamber mouth, whenever the gun is tilted rear-down.
        void UpdateGravityEject()
        {
            if (!GravityEject || Cylinder == null || Cylinder.Chambers == null) return;
            // Runs only in revolver mode with the gate open and the break closed. Because it runs
            // before UpdateCylinderRot, it sees the accessible chamber marked on the previous
            // frame.
            if (CurrentMode != FireMode.Revolver || !m_isGateOpen || m_isShotgunOpen) return;

            for (int i = 0; i < Cylinder.Chambers.Length; i++)
            {
                FVRFireArmChamber ch = Cylinder.Chambers[i];
                if (ch != null && ch.IsAccessible)
                {
                    m_slide.Clearance = RevolverEjectClearance;
                    if (m_slide.TryGravityEject(Cylinder, ch, GravityEjectMinTilt))
                        PlayAudioEvent((FirearmAudioEventType)29);
                    break;
                }
            }
        }

        public override void OnDestroy()
        {
            // The shared ejector is cleared before the base teardown runs.
            m_slide.Clear();
            base.OnDestroy();
        }
        #endregion

        #region Shotgun Specifics
        public void PopOutEmpties()
        {
            // Only a chamber that is both full and spent is emptied, so a live shell stays
            // chambered.
            if (ShotgunChamber != null && ShotgunChamber.IsFull && ShotgunChamber.IsSpent)
                PopOutRound(ShotgunChamber);
        }

        public void PopOutRound(FVRFireArmChamber chamber)
        {
            PlayAudioEvent((FirearmAudioEventType)21);
            // The shell spawns offset along the chamber's forward axis, with a velocity along that
            // axis, and gas is added from the shotgun gas index afterward.
            chamber.EjectRound(
                chamber.transform.position + chamber.transform.forward * ShotgunEjectOffset,
                chamber.transform.forward * ShotgunEjectSpeed,
                Vector3.right,
                false
            );

            AddGas(ShotgunGasOutIndex);
        }
        #endregion

        #region Safe Weld / Separate Helper Implementation
        /// <summary>
        /// Turns the swinging barrel into a plain child of the gun. It zeroes the velocities,
        /// destroys both joint references and the Rigidbody, reparents the barrel, and schedules
        /// the exact pose snap for the next FVRUpdate.
        /// </summary>
        void WeldBarrel()
        {
            if (m_hingeGO == null) return;

            // Rigidbodies only sleep while they are not welded to another rigidbody.
            // Before destroying the joint and rigidbody, clear out any remaining velocities.
            if (m_hingeRB != null)
            {
                m_hingeRB.velocity = Vector3.zero;
                m_hingeRB.angularVelocity = Vector3.zero;
            }

            // 1. Destroy the physics joints first
            if (hinge != null)
            {
                // Destroy takes effect at the end of the frame, but nulling the fields right away
                // makes the rest of this class treat the barrel as welded from now on.
                Destroy(hinge);
                hinge = null;
            }
            // Hinge is the inherited joint reference, which SeparateBarrel also points at each
            // rebuilt joint, so both fields are cleared together.
            if (Hinge != null)
            {
                Destroy(Hinge);
                Hinge = null;
            }

            // 2. Restore original transform
            m_hingeGO.transform.localPosition = m_foreStartPos;
            // This pose is relative to the original parent. SetParent keeps the world pose, and
            // the later snap replaces it with the stored welded pose.
            m_hingeGO.transform.localEulerAngles = Vector3.zero;

            // 3. Weld it as a child of the Lemat rigidbody
            if (m_hingeRB != null)
            {
                Destroy(m_hingeRB);
                m_hingeRB = null;
            }

            // Set parent normally so the forward (Z) and up (Y) axes align correctly during SetParent math.
            m_hingeGO.transform.SetParent(transform, true);

            // 4. Force a precise local transform snap in the first FVRUpdate to ensure zero residual offsets
            m_needsPreciseSnap = true;
        }

        /// <summary>
        /// Reverses WeldBarrel: it reparents the barrel to its Awake parent, adds a Rigidbody and
        /// HingeJoint copied from the Awake cache, and points hinge, Hinge and the foregrip at
        /// them.
        /// </summary>
        void SeparateBarrel()
        {
            if (m_hingeGO == null) return;

            // 1. Restore original parent
            m_hingeGO.transform.SetParent(m_hingeOriginalParent, true);

            // 2. Re-add and match cached Rigidbody settings
            m_hingeRB = m_hingeGO.AddComponent<Rigidbody>();
            m_hingeRB.mass = m_cachedMass;
            m_hingeRB.drag = m_cachedDrag;
            m_hingeRB.angularDrag = m_cachedAngularDrag;
            m_hingeRB.useGravity = m_cachedUseGravity;
            m_hingeRB.interpolation = m_cachedInterpolation;
            m_hingeRB.collisionDetectionMode = m_cachedCollisionDetection;
            m_hingeRB.constraints = m_cachedConstraints;
            // Start fresh at open state
            m_hingeRB.velocity = Vector3.zero;
            m_hingeRB.angularVelocity = Vector3.zero;

            // 3. Re-add and match cached HingeJoint parameters
            HingeJoint newJoint = m_hingeGO.AddComponent<HingeJoint>();
            newJoint.axis = m_cachedAxis;
            newJoint.anchor = m_cachedAnchor;
            // Turning off auto-configuration keeps the cached connected anchor, so it is not
            // recomputed from the barrel's current pose.
            newJoint.autoConfigureConnectedAnchor = false;
            newJoint.connectedAnchor = m_cachedConnectedAnchor;
            newJoint.connectedBody = m_cachedConnectedBody;

            // 4. Set configurable limit max angle
            newJoint.useLimits = true;
            // Limits are always enabled here. The min comes from the cache and the max from
            // hingeLimit, which is 45 by default.
            JointLimits limits = m_cachedLimits;
            limits.max = hingeLimit;
            newJoint.limits = limits;

            // Match other settings
            newJoint.useSpring = m_cachedUseSpring;
            if (m_cachedUseSpring)
            {
                newJoint.spring = m_cachedSpring;
            }
            newJoint.useMotor = m_cachedUseMotor;
            if (m_cachedUseMotor)
            {
                newJoint.motor = m_cachedMotor;
            }

            // Both joint fields point at the new joint. FVRFixedUpdate reads a non-null hinge as
            // unwelded and stops forcing the latch closed.
            hinge = newJoint;
            Hinge = newJoint;

            // Reconnect foregrip to the new rigidbody and joint
            if (m_lematForegrip != null)
            {
                m_lematForegrip.Hinge = newJoint;
                m_lematForegrip.RB = m_hingeRB;
            }
        }
        #endregion

        #region BreakActionWeapon Overrides
        /// <summary>
        /// Refused if the break is already open or the revolver gate is open. In revolver mode
        /// RoundType becomes the shotgun type until BreakClose restores the original.
        /// </summary>
        public void BreakOpen()
        {
            if (m_isShotgunOpen || m_isGateOpen) return;

            m_isShotgunOpen = true;
            SetIsExternallyUnlatched(true);
            if (CurrentMode == FireMode.Revolver)
                RoundType = m_savedRoundType = ShotgunRoundType;

            SeparateBarrel();

            if (ShotgunChamber != null)
                ShotgunChamber.IsAccessible = true;
        }

        /// <summary>
        /// Clears the open state and the eject-once flag, and restores the revolver RoundType in
        /// revolver mode. It then re-welds the barrel before making the shotgun chamber unloadable.
        /// </summary>
        public void BreakClose()
        {
            if (!m_isShotgunOpen) return;

            m_isShotgunOpen = false;
            mLemat_HasEjectedThisOpen = false;
            SetIsExternallyUnlatched(false);

            if (CurrentMode == FireMode.Revolver)
                RoundType = m_savedRoundType = m_originalRoundType;

            WeldBarrel();
            PlayAudioEvent((FirearmAudioEventType)18);
            ShotgunChamber.IsAccessible = false;
        }
        #endregion

        #region Quickbelt Filtering
        /// <summary>
        /// Finds the hand holding this gun, then looks at the quickbelt slot the other hand hovers.
        /// A round there narrows FChambers to its type, and anything else restores the full list.
        /// </summary>
        void CheckQuickBeltSlotsForAmmo()
        {
            FVRViveHand selfhand = null;
            foreach (FVRViveHand h in GM.CurrentMovementManager.Hands)
            {
                if (h.CurrentInteractable == this)
                {
                    selfhand = h;
                    break;
                }
            }

            if (selfhand == null) return;

            // The other hand is whichever of Hands[0] and Hands[1] is not holding the gun.
            FVRViveHand otherHand = (selfhand == GM.CurrentMovementManager.Hands[0]) ? GM.CurrentMovementManager.Hands[1] : GM.CurrentMovementManager.Hands[0];

            if (otherHand.CurrentHoveredQuickbeltSlot != null && otherHand.CurrentHoveredQuickbeltSlot.HeldObject is FVRFireArmRound)
            {
                FVRFireArmRound round = otherHand.CurrentHoveredQuickbeltSlot.HeldObject as FVRFireArmRound;

                // Filters only on the first hover or when the hovered type changes, so a steady
                // hover does not rebuild the list every frame.
                if (!m_isFilteringChambers || m_lastFilteredType != round.RoundType)
                {
                    FilterChambersForRoundType(round.RoundType);
                }
            }
            else if (m_isFilteringChambers)
            {
                RestoreAllChambers();
            }
        }

        /// <summary>
        /// Sets RoundType to the hovered type and keeps only chambers of that type. For example, a
        /// hovered shell leaves just ShotgunChamber if no cylinder chamber shares its type.
        /// </summary>
        void FilterChambersForRoundType(FireArmRoundType roundType)
        {
            // Saved only when filtering starts, so moving between hovered types never saves a
            // filtered type as the one to restore.
            if (!m_isFilteringChambers) m_savedRoundType = RoundType;
            m_isFilteringChambers = true;
            m_lastFilteredType = roundType;
            RoundType = roundType;

            FChambers.Clear();
            foreach (FVRFireArmChamber chamber in m_allChambers)
            {
                if (chamber.RoundType == roundType)
                {
                    FChambers.Add(chamber);
                }
            }
        }

        /// <summary>
        /// Undoes filtering: RoundType returns to the saved value, and FChambers is refilled from
        /// m_allChambers in the order Awake built it.
        /// </summary>
        void RestoreAllChambers()
        {
            RoundType = m_savedRoundType;
            m_isFilteringChambers = false;
            m_lastFilteredType = null;
            FChambers.Clear();
            FChambers.AddRange(m_allChambers);
        }
        #endregion
    }
}
