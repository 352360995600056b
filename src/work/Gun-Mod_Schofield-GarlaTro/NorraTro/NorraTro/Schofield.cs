/*
 * Models a break-action single-action revolver on top of BreakActionWeapon, with hinge physics
 * that exist only while the frame is open. When closed, the barrel assembly is welded to the frame
 * by destroying its HingeJoint and Rigidbody and parenting it to the gun; opening rebuilds both
 * from settings cached in Awake. UpdateInteraction turns hand input into latch, hammer and spin
 * requests and calls BreakOpen or BreakClose, while FVRFixedUpdate performs the first weld and
 * separates or recloses the barrel from hinge and latch state. FVRUpdate then runs the hammer,
 * fanning, spinning, trigger, cylinder and ejector steps in sequence, all sharing the break-open
 * flag, the hammer flags and the current chamber index.
 */
using UnityEngine;
using FistVR;

namespace GarlaTro.Revolver.Schofield
{
    /// <summary>
    /// Firing needs the hammer to be cocked first; cocking, not the trigger, is what advances the
    /// cylinder to the next chamber.
    /// </summary>
    public class Schofield : BreakActionWeapon
    {
        /// <summary>
        /// When true, UpdateInteraction treats the latch as held open with no button press, and
        /// BreakClose sets it back to false after every close.
        /// </summary>
        [Header("Break Action Setup")]
        public bool foregripLatch = false; // Latch state when using foregrip

        [Header("Revolver Mechanics")]
        public Transform RevolverMuzzle;
        public Transform Hammer;
        public Transform Trigger; 

        [Header("Cylinder Mechanics (Classic Single-Action)")]
        public SingleActionRevolverCylinder Cylinder;
        /// <summary>
        /// Only read while m_isStateToggled is set: the cylinder is then posed halfway between the
        /// current and next chamber instead of on the current one.
        /// </summary>
        public bool DoesHalfCockHalfRotCylinder = false;
        /// <summary>
        /// When false, OnCollisionEnter can fire the current round from a hard knock with the
        /// hammer down.
        /// </summary>
        public bool HasTransferBarSafety = true;

        [Header("Optional Spin Feature")]
        public Transform PoseSpinHolder;  
        public Transform HammerFanDir; 
        
        [Header("Foregrip Reference")]
        public SchofieldForegrip ForegripRef; // Reference to the foregrip component

        private bool m_isBreakOpen = false;          // Is the revolver hinged open?
        private bool m_hasEjectedThisOpen = false; 
        private bool m_isHammerCocked = false;       
        /// <summary>
        /// Cocking runs over several frames in UpdateHammerShared; only when it completes is the
        /// hammer marked cocked and the chamber index advanced.
        /// </summary>
        private bool m_isHammerCocking = false;      
        /// <summary>
        /// 0 is the uncocked angle and 1 the cocked angle; UpdateHammerShared lerps the Hammer
        /// rotation with it.
        /// </summary>
        private float m_hammerCockLerp = 0.0f;       
        /// <summary>
        /// Index of the chamber the hammer will strike; advanced in UpdateHammerShared and wrapped
        /// to 0 past the last chamber.
        /// </summary>
        private int m_curChamber = 0;
        private float m_curChamberLerp = 0.0f;
        /// <summary>
        /// Target and smoothed fraction of the turn from the current chamber to the next, driven by
        /// hammer travel while the hammer is cocking.
        /// </summary>
        private float m_tarChamberLerp = 0.0f;       
        private bool m_isSpinning = false;
        /// <summary>
        /// Spin pose angle and its rate, integrated in UpdateSpinning; the rate becomes a torque
        /// impulse if the gun is released mid-spin.
        /// </summary>
        private float xSpinRot = 0f;
        private float xSpinVel = 0f;

        // --- REUSABLE HINGE STATE VARIABLES ---
        private GameObject m_hingeGO;
        /// <summary>
        /// Parent the barrel assembly returns to in SeparateBarrel; WeldBarrel parents it to the
        /// gun root instead.
        /// </summary>
        private Transform m_hingeOriginalParent;
        private Rigidbody m_hingeRB;
        /// <summary>
        /// Rigidbody settings captured in Awake, because WeldBarrel destroys the Rigidbody and
        /// SeparateBarrel has to rebuild an identical one.
        /// </summary>
        private float m_cachedMass;
        private float m_cachedDrag;
        private float m_cachedAngularDrag;
        private bool m_cachedUseGravity;
        private RigidbodyInterpolation m_cachedInterpolation;
        private CollisionDetectionMode m_cachedCollisionDetection;
        private RigidbodyConstraints m_cachedConstraints;
        
        /// <summary>
        /// HingeJoint settings captured in Awake for the same reason; the joint is destroyed on
        /// every weld.
        /// </summary>
        private Vector3 m_cachedAxis;
        private Vector3 m_cachedAnchor;
        private Vector3 m_cachedConnectedAnchor;
        private Rigidbody m_cachedConnectedBody;
        private JointLimits m_cachedLimits;
        private bool m_cachedUseSpring;
        private JointSpring m_cachedSpring;
        private bool m_cachedUseMotor;
        private JointMotor m_cachedMotor;

        /// <summary>
        /// Barrel pose relative to the gun root at Awake, reapplied once after each weld through
        /// m_needsPreciseSnap.
        /// </summary>
        private Vector3 m_weldedLocalPos;
        private Quaternion m_weldedLocalRot;
        private bool m_needsPreciseSnap = false;
        /// <summary>
        /// Makes the first FVRFixedUpdate weld a closed gun, after Awake has cached the components
        /// that the weld destroys.
        /// </summary>
        private bool m_initialized = false;

        [Tooltip("How far the latch rotates when clicking")]
        public float LatchClickRot = 15f;
        /// <summary>
        /// Runs from 1 down to 0 in FVRUpdate at 10 per second, so a latch click animation lasts
        /// about 0.1 s.
        /// </summary>
        private float m_latchClickLerp = 0f;

        [Header("Ejector Setup")]
        [Tooltip("Speed at which the ejector moves")]
        public float EjectorSpeed = 1f; 
        
        [Tooltip("Minimum velocity required for automatic ejection")]
        public float MinEjectVelocity = 10f;
        
        /// <summary>
        /// With the defaults, an effective hinge speed of 30 gives (30 - 10) / 40 = 0.5, so the
        /// force multiplier is halfway from 0.05 to 0.8, about 0.425; speeds of 50 or more give 0.8
        /// and speeds below 10 eject nothing.
        /// </summary>
        [Tooltip("Velocity range for force multiplier calculation (relative to min velocity)")]
        public float EjectForceRange = 40f;
        
        [Tooltip("Minimum force multiplier for ejection (at min velocity)")]
        public float MinEjectForce = 0.05f;
        
        [Tooltip("Maximum force multiplier for ejection (at max velocity)")]
        public float MaxEjectForce = 0.8f;
        
        /// <summary>
        /// Hinge angle in degrees where the ejector starts to rise; it is fully raised by
        /// HingeEjectLimit and resets once the barrel is back below this angle minus 5.
        /// </summary>
        [Tooltip("Angle at which the ejector starts moving up")]
        public float EjectorStartAngle = 45f;
        
        [Tooltip("Angle at which the extractor reaches maximum travel")]
        public float EjectorMaxAngle = 60f;

        [Header("Revolver Speeds")]
        [Tooltip("Speed of normal hammer cocking")]
        public float NormalCockSpeed = 5.0f;      
        [Tooltip("Speed of hammer cocking when fanning")]
        public float FanCockSpeed = 10.0f;         
        /// <summary>
        /// Rate of the smoothing lerp that makes the cylinder follow the hammer during cocking.
        /// </summary>
        [Tooltip("Speed of cylinder rotation after cocking")]
        public float CylinderRotSpeed = 16.0f;    
        /// <summary>
        /// Degrees per second the spin pose returns toward its rest rotation once spinning stops.
        /// </summary>
        [Tooltip("Speed of spin recovery")]
        public float SpinRecoverySpeed = 500.0f;     
        /// <summary>
        /// Rate of the lerp that decays spin velocity toward zero every frame, including while
        /// spinning.
        /// </summary>
        [Tooltip("Speed of spin damping")]
        public float SpinDampingSpeed = 0.6f;        

        /// <summary>
        /// Trigger X angle is lerped between these by the trigger pull, so a half pull with 0 and
        /// 25 gives 12.5 degrees.
        /// </summary>
        [Tooltip("Trigger rotates on X-axis.")]
        public float Trigger_Rot_Forward = 0f;    
        public float Trigger_Rot_Rearward = 25f;  
        /// <summary>
        /// Stays false until the trigger is seen at 0.45 or below, so a trigger already held when
        /// the gun is grabbed cannot fire it.
        /// </summary>
        private bool hasTriggeredUpSinceBegin = false;
        /// <summary>
        /// Same idea for the touchpad and B/Y button: latch and touchpad cocking input count only
        /// after a release.
        /// </summary>
        private bool hasLatchButtonUpSinceBegin = false;
        private bool hasForegripUpSinceBegin = false; // Track foregrip button release

        /// <summary>
        /// When the gun is open with the hammer down, the hammer rests at half-cock: with 0, 30 and
        /// 15 the lerp is (15 - 0) / 30 = 0.5, which gives 15 degrees.
        /// </summary>
        [Tooltip("Revolver hammer angles (X-axis).")]
        public float Hammer_Rot_Uncocked = 0f;
        public float Hammer_Rot_Cocked = 30f;
        public float Hammer_Rot_Halfcock = 15f;   

        [Tooltip("Trigger threshold to fire.")]
        public float TriggerThreshold = 0.9f;
        public bool CanSpin = true;

        [Tooltip("Allows revolve gate toggling (half-cock).")]
        public bool StateToggles = true;          

        [Header("Fanning")]
        public bool CanFan = true;
        /// <summary>
        /// Fanning triggers when the other hand's palm is within FanDistance metres of
        /// HammerFanDir, moving within FanAngle degrees of its forward axis and faster than
        /// FanVelocityThreshold.
        /// </summary>
        public float FanDistance = 0.15f;
        public float FanAngle = 60f;
        public float FanVelocityThreshold = 1f;

        [Tooltip("Force applied to close the gun when using foregrip")]
        public float ForegripCloseForce = 5f;

        private bool _inputsBlocked = false; 
        /// <summary>
        /// Set by CockHammer to the normal or fanning speed for the cock in progress.
        /// </summary>
        private float m_hammerCockSpeed = 10.0f; 
        private float timeSinceColFire = 999f;         
        public bool TriggerReset = true; 
        private float prevTriggerFloat = 0f;
        /// <summary>
        /// When set, UpdateCylinderRot treats the cylinder as gated: only the previous chamber is
        /// accessible.
        /// </summary>
        private bool m_isStateToggled = false;
        /// <summary>
        /// Keeps ejection to once per opening swing; cleared only when the barrel swings back below
        /// EjectorStartAngle minus 5.
        /// </summary>
        private bool m_hasPassedSnapPoint = false; 
        private bool m_wasMovingForward = true;
        private float m_snapAngle = 0f;
        private bool m_isLatchHeldOpen = false; // Local tracking of latch button state
        /// <summary>
        /// Last frame's latch request, so UpdateInteraction acts only when the request changes.
        /// </summary>
        private bool m_prevShouldLatchBeOpen = false;

        public bool IsBreakOpen => m_isBreakOpen;
        
        /// <summary>
        /// Setter wraps with modulo: with 6 chambers, assigning 7 stores 1.
        /// </summary>
        public int CurChamber
        {
            get => m_curChamber;
            set => m_curChamber = value % Cylinder.NumChambers;
        }

        /// <summary>
        /// Previous chamber wraps backwards: with 6 chambers, chamber 0 gives 5. PrevChamber2 goes
        /// two back, so chamber 1 gives 6 + (1 - 2) = 5.
        /// </summary>
        public int PrevChamber { get { return (m_curChamber - 1 >= 0) ? m_curChamber - 1 : Cylinder.NumChambers - 1; } }
        public int PrevChamber2 { get { return (m_curChamber - 2 >= 0) ? m_curChamber - 2 : Cylinder.NumChambers + (m_curChamber - 2); } }

        #region Unity & FVR Standard

        /// <summary>
        /// Replaces the base chamber list with the cylinder chambers and caches every hinge
        /// Rigidbody and joint setting before the first weld, which runs later in FVRFixedUpdate.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            // The base latch button and eject-on-open are switched off; this class reads latch
            // input in UpdateInteraction and ejects rounds in UpdateEjector.
            SetHasLatchButton(false); 
            SetEjectOnOpen(false);    
            
            // Warn if Hinge is not assigned
            if (Hinge == null)
            {
                Debug.LogError($"[Schofield] CRITICAL: HingeJoint is not assigned on {gameObject.name}. Weapon will not function correctly. Please assign the Hinge field in the Inspector.");
            }

            // Null chambers are skipped; each kept chamber is pointed back at this gun.
            FChambers = new System.Collections.Generic.List<FVRFireArmChamber>();
            if (Cylinder != null && Cylinder.Chambers != null)
            {
                foreach (FVRFireArmChamber chamber in Cylinder.Chambers)
                {
                    if (chamber != null)
                    {
                        chamber.Firearm = this;
                        FChambers.Add(chamber);
                    }
                }
            }

            m_isBreakOpen = false;
            m_hasEjectedThisOpen = false; 
            SetIsExternallyUnlatched(false); 

            if (Hinge != null)
            {
                // The hinge object's Rigidbody is read directly here, so it must be present at
                // Awake.
                m_hingeGO = Hinge.gameObject;
                m_hingeRB = m_hingeGO.GetComponent<Rigidbody>();
                m_hingeOriginalParent = m_hingeGO.transform.parent;

                m_cachedMass = m_hingeRB.mass;
                m_cachedDrag = m_hingeRB.drag;
                m_cachedAngularDrag = m_hingeRB.angularDrag;
                m_cachedUseGravity = m_hingeRB.useGravity;
                m_cachedInterpolation = m_hingeRB.interpolation;
                m_cachedCollisionDetection = m_hingeRB.collisionDetectionMode;
                m_cachedConstraints = m_hingeRB.constraints;
                
                m_cachedAxis = Hinge.axis;
                m_cachedAnchor = Hinge.anchor;
                m_cachedConnectedAnchor = Hinge.connectedAnchor;
                m_cachedConnectedBody = Hinge.connectedBody;
                m_cachedLimits = Hinge.limits;
                m_cachedUseSpring = Hinge.useSpring;
                m_cachedSpring = Hinge.spring;
                m_cachedUseMotor = Hinge.useMotor;
                m_cachedMotor = Hinge.motor;

                // Stored in gun-root space because WeldBarrel makes the gun root the barrel's
                // parent, so these match its later localPosition and localRotation.
                m_weldedLocalPos = transform.InverseTransformPoint(m_hingeGO.transform.position);
                m_weldedLocalRot = Quaternion.Inverse(transform.rotation) * m_hingeGO.transform.rotation;
            }
        }

        #endregion

        #region Welding & Reusable Hinge Logic (Standard FVR Runtime Destruction)

        /// <summary>
        /// Welds the barrel shut: stops it, destroys the joint and Rigidbody, resets its pose and
        /// parents it to the gun so it moves rigidly with the frame. Unity defers Destroy to the
        /// end of the frame, so the exact pose is applied again in the next FVRUpdate through
        /// m_needsPreciseSnap.
        /// </summary>
        private void WeldBarrel()
        {
            if (m_hingeGO == null) return;

            if (m_hingeRB != null)
            {
                m_hingeRB.velocity = Vector3.zero;
                m_hingeRB.angularVelocity = Vector3.zero;
            }

            if (Hinge != null)
            {
                Destroy(Hinge);
                // Cleared at once so later checks treat the gun as welded even before the deferred
                // Destroy runs.
                Hinge = null;
            }

            // Set while still under the original parent; the reparent below keeps the world pose.
            m_hingeGO.transform.localPosition = m_foreStartPos; 
            m_hingeGO.transform.localEulerAngles = Vector3.zero;

            if (m_hingeRB != null)
            {
                Destroy(m_hingeRB);
                m_hingeRB = null;
            }

            m_hingeGO.transform.SetParent(transform, true);
            m_needsPreciseSnap = true; 
        }

        /// <summary>
        /// Unwelds the barrel by restoring its parent and rebuilding the Rigidbody and HingeJoint
        /// from the cached settings, starting at rest.
        /// </summary>
        private void SeparateBarrel()
        {
            if (m_hingeGO == null) return;

            m_hingeGO.transform.SetParent(m_hingeOriginalParent, true);

            m_hingeRB = m_hingeGO.AddComponent<Rigidbody>();
            m_hingeRB.mass = m_cachedMass;
            m_hingeRB.drag = m_cachedDrag;
            m_hingeRB.angularDrag = m_cachedAngularDrag;
            m_hingeRB.useGravity = m_cachedUseGravity;
            m_hingeRB.interpolation = m_cachedInterpolation;
            m_hingeRB.collisionDetectionMode = m_cachedCollisionDetection;
            m_hingeRB.constraints = m_cachedConstraints;
            m_hingeRB.velocity = Vector3.zero;
            m_hingeRB.angularVelocity = Vector3.zero;

            HingeJoint hj = m_hingeGO.AddComponent<HingeJoint>();
            hj.axis = m_cachedAxis;
            hj.anchor = m_cachedAnchor;
            // Automatic configuration would recompute the anchor from the current pose; the cached
            // one keeps the hinge on its original pivot.
            hj.autoConfigureConnectedAnchor = false; 
            hj.connectedAnchor = m_cachedConnectedAnchor;
            hj.connectedBody = m_cachedConnectedBody;
            
            hj.useLimits = true;
            JointLimits limits = m_cachedLimits;
            // The upper limit comes from HingeLimit rather than from the cached limits.
            limits.max = HingeLimit; 
            hj.limits = limits;

            hj.useSpring = m_cachedUseSpring;
            // Spring and motor values are copied only when they were enabled.
            if (m_cachedUseSpring) hj.spring = m_cachedSpring;
            hj.useMotor = m_cachedUseMotor;
            if (m_cachedUseMotor) hj.motor = m_cachedMotor;

            Hinge = hj;
            
            // Refresh foregrip joint reference if assigned
            if (ForegripRef != null) ForegripRef.RefreshHinge(hj);
        }

        #endregion

        #region Interactions

        /// <summary>
        /// Grabbing sets the release flags from the current input, so a trigger or latch button
        /// already held at grab time is ignored until released.
        /// </summary>
        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            
            if (hand != null)
            {
                hasTriggeredUpSinceBegin = hand.Input.TriggerFloat <= 0.45f;
                hasLatchButtonUpSinceBegin = !hand.Input.TouchpadPressed && !hand.Input.BYButtonPressed;
                
                // When foregripLatch is enabled, we require the latch button
                // to be released at least once before it can open via foregrip
                hasForegripUpSinceBegin = !foregripLatch; // If not using foregrip latch, treat as already satisfied
            }
            else
            {
                // Default to safe state when no hand is provided
                hasTriggeredUpSinceBegin = false;
                hasLatchButtonUpSinceBegin = false;
                hasForegripUpSinceBegin = false;
            }
        }

        public override Transform GetMuzzle() => RevolverMuzzle;

        /// <summary>
        /// Hammer fall: every path plays the hammer hit sound, but a round fires only when the gun
        /// is closed and the current chamber holds a full, unspent round whose Fire call succeeds.
        /// </summary>
        private void HandleRevolverFire()
        {
            if (m_isBreakOpen)
            {
                PlayAudioEvent(FirearmAudioEventType.HammerHit);
                return;
            }

            if (Cylinder == null || Cylinder.Chambers == null || Cylinder.NumChambers == 0)
            {
                PlayAudioEvent(FirearmAudioEventType.HammerHit);
                return;
            }

            FVRFireArmChamber chamber = Cylinder.Chambers[m_curChamber];
            if (chamber == null) { PlayAudioEvent(FirearmAudioEventType.HammerHit); return; }
            if (!chamber.IsFull || chamber.IsSpent || chamber.GetRound() == null) { PlayAudioEvent(FirearmAudioEventType.HammerHit); return; }

            PlayAudioEvent(FirearmAudioEventType.HammerHit);
            
            if (chamber.Fire())
            {
                Fire(chamber, GetMuzzle(), true);
                FireMuzzleSmoke();
                
                // Stabilization flags passed to Recoil: two-hand, any alternate grip, and
                // shoulder.
                bool isTwoHandStabilized = IsTwoHandStabilized();
                bool isForegripStabilized = AltGrip != null;
                bool isShoulderStabilized = IsShoulderStabilized();
                
                Recoil(isTwoHandStabilized, isForegripStabilized, isShoulderStabilized, null);
                PlayAudioGunShot(chamber.GetRound(), GM.CurrentPlayerBody.GetCurrentSoundEnvironment());

                // With infinite ammo the chamber is marked unspent again, so the same round can be
                // fired after the next cock.
                if (GM.CurrentSceneSettings.IsAmmoInfinite || GM.CurrentPlayerBody.IsInfiniteAmmo)
                {
                    chamber.IsSpent = false;
                    chamber.UpdateProxyDisplay();
                }
            }
        }

        /// <summary>
        /// Animates the trigger and fires when the pull passes TriggerThreshold with the hammer
        /// cocked. Cocking state is cleared before firing, so holding the trigger cannot fire again
        /// until the hammer is cocked anew.
        /// </summary>
        private void UpdateTriggerLogic()
        {
            float triggerFloat = m_hand == null ? 0.0f : m_hand.Input.TriggerFloat;
            
            if (Trigger != null) 
                Trigger.localEulerAngles = new Vector3(Mathf.Lerp(Trigger_Rot_Forward, Trigger_Rot_Rearward, triggerFloat), 0f, 0f);

            if (triggerFloat <= 0.45f) { hasTriggeredUpSinceBegin = true; TriggerReset = true; }

            // Pulls are ignored until the trigger has been released once since the grab.
            float effectiveTrig = !hasTriggeredUpSinceBegin ? 0.0f : triggerFloat;

            if (effectiveTrig > TriggerThreshold) 
            {
                if (m_isBreakOpen) { return; }

                if (!m_isBreakOpen && m_isHammerCocked)
                {
                    m_isHammerCocked = false;
                    m_isHammerCocking = false;
                    m_hammerCockLerp = 0.0f;
                    HandleRevolverFire();
                }
            }
        }

        /// <summary>
        /// With no transfer bar, a knock faster than 2 m/s against a collider with no Rigidbody
        /// fires a live round under a resting hammer.
        /// </summary>
        public override void OnCollisionEnter(Collision col)
        {
            base.OnCollisionEnter(col);
            if (!HasTransferBarSafety && col.collider.attachedRigidbody == null && Cylinder.Chambers[m_curChamber].IsFull && !Cylinder.Chambers[m_curChamber].IsSpent && !m_isHammerCocked && !m_isHammerCocking && !m_isStateToggled)
                if(col.relativeVelocity.magnitude > 2f) HandleRevolverFire();
        }

        #endregion

        #region Unity Updates

        /// <summary>
        /// Order matters: the hammer step runs before the trigger step, so a cock that completes
        /// this frame can fire in the same frame, and the cylinder is posed after the chamber index
        /// has advanced.
        /// </summary>
        public override void FVRUpdate()
        {
            // Applies the exact welded pose once, after the Destroy calls from WeldBarrel have
            // taken effect.
            if (m_needsPreciseSnap && m_hingeGO != null)
            {
                m_hingeGO.transform.localPosition = m_weldedLocalPos;
                m_hingeGO.transform.localRotation = m_weldedLocalRot;
                m_needsPreciseSnap = false;
            }

            base.FVRUpdate(); 

            UpdateHammerShared();
            UpdateFanning();
            UpdateSpinning();
            UpdateTriggerLogic();
            UpdateCylinderRot();
            UpdateEjector();

            if (m_latchClickLerp > 0f)
            {
                m_latchClickLerp -= Time.deltaTime * 10f;
                if (m_latchClickLerp < 0f) m_latchClickLerp = 0f;
                // Sine of the lerp peaks at 0.5, so the latch swings out to LatchClickRot and back
                // as the lerp runs down.
                float oscillation = Mathf.Sin(m_latchClickLerp * Mathf.PI) * LatchClickRot;
                SetAnimatedComponent(Latch, oscillation, FVRPhysicalObject.InterpStyle.Rotation, LatchAxis);
            }
        }

        /// <summary>
        /// Keeps physics in step with the weld: welds on the first tick, unwelds when the base
        /// latch reports open, and recloses an open barrel that returns near its closed angle.
        /// </summary>
        public override void FVRFixedUpdate()
        {
            if (!m_initialized)
            {
                m_initialized = true;
                if (!m_isBreakOpen) WeldBarrel();
            }

            // Welded but the base latch has rotated more than 5 degrees or been unlatched from
            // outside: rebuild the hinge and mark the gun open.
            if (m_isLatched && Hinge == null && (Mathf.Abs(m_latchRot) > 5f || m_isExternallyUnlatched))
            {
                SeparateBarrel();
                m_isBreakOpen = true;
            }

            if (m_isBreakOpen && Hinge != null)
            {
                // Within 5 degrees of closed while no latch is held, the barrel snaps shut and
                // welds.
                if (Mathf.Abs(Mathf.DeltaAngle(0f, Hinge.transform.localEulerAngles.x)) <= 5f && !m_isLatchHeldOpen && !IsLatchHeldOpen)
                {
                    ForceGunClosed();
                }
            }

            // While welded, the base latch state is forced to latched before base.FVRFixedUpdate
            // runs, so the base class sees a closed, locked gun on every welded tick.
            if (Hinge == null) 
            {
                m_isLatched = true;
                m_latchRot = 0f; 
                m_isExternallyUnlatched = false;
                IsLatchHeldOpen = false; // Reset when welded shut
            }

            base.FVRFixedUpdate(); 
        }
        
        private void ForceGunClosed()
        {
            if (!m_isBreakOpen) return;
            BreakClose();
        }

        #endregion

        #region Input Handling Update

        /// <summary>
        /// Converts held-hand input into latch, cocking and spin requests; the latch counts as open
        /// while a direct button press or the foregrip latch is active.
        /// </summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            if (hand == null) return;

            if (hand.Input.TriggerFloat <= 0.45f) hasTriggeredUpSinceBegin = true;
            if (!hand.Input.TouchpadPressed && !hand.Input.BYButtonPressed) hasLatchButtonUpSinceBegin = true;
            
            // Track foregrip button release
            if (!foregripLatch) hasForegripUpSinceBegin = true;

            // Latch opening logic with multiple methods
            // Method 1: Direct button press (North/Y or Touchpad+Up)
            // Method 2: Foregrip without button (if foregripLatch enabled)
            
            bool wasLatchOpen = m_isLatchHeldOpen;
            Vector2 touchpadAxes = hand.Input.TouchpadAxes;
            bool directButtonPress = false;
            
            // Streamlined controls open with B/Y; touchpad controls need a press on the upper half
            // (y above 0.1).
            if (hand.IsInStreamlinedMode) 
            {
                // Streamlined mode: Y button (North)
                directButtonPress = hand.Input.BYButtonPressed && hasLatchButtonUpSinceBegin;
            } 
            else 
            {
                // Normal mode: Touchpad press with up direction
                directButtonPress = hand.Input.TouchpadPressed && hasLatchButtonUpSinceBegin && touchpadAxes.y > 0.1f;
            }
            
            // Check if foregrip should also trigger opening (only if conditions are met)
            bool foregripOpen = foregripLatch && hasForegripUpSinceBegin;
            
            // Either direct button OR foregrip (when enabled) can open the latch
            bool shouldLatchBeOpen = directButtonPress || foregripOpen;
            
            // Update latch state if changed
            if (shouldLatchBeOpen != m_isLatchHeldOpen)
            {
                m_isLatchHeldOpen = shouldLatchBeOpen;
                SetIsExternallyUnlatched(shouldLatchBeOpen);
                SetAnimatedComponent(Latch, shouldLatchBeOpen ? MaxRotExtent : 0f, FVRPhysicalObject.InterpStyle.Rotation, LatchAxis);
            }
            
            // Handle the actual break action
            if (shouldLatchBeOpen != m_prevShouldLatchBeOpen)
            {
                if (shouldLatchBeOpen && !m_isBreakOpen)
                {
                    // Open the break action
                    BreakOpen();
                }
                else if (!shouldLatchBeOpen && m_isBreakOpen)
                {
                    if (Hinge != null && Mathf.DeltaAngle(0f, Hinge.transform.localEulerAngles.x) <= 1f)                    
                    {
                        BreakClose();
                        // Only trigger click effect when the latch button is released (not foregrip)
                        if (!shouldLatchBeOpen)
                        {
                            m_latchClickLerp = 1f;
                        }
                    }
                }
            }
            
            m_prevShouldLatchBeOpen = shouldLatchBeOpen;

            // Cocking: A/X in streamlined mode, or a fresh touchpad press on the lower half (y
            // below -0.1); both only when closed and with the hammer down.
            if (hand.IsInStreamlinedMode) 
            {
                if (hand.Input.AXButtonDown && !m_isBreakOpen) 
                {
                    if (!m_isHammerCocked && !m_isHammerCocking) CockHammer(NormalCockSpeed);
                }
            } 
            else 
            {
                if (hand.Input.TouchpadPressed && hasLatchButtonUpSinceBegin) 
                {
                    if (hand.Input.TouchpadDown && touchpadAxes.y < -0.1f && !m_isBreakOpen) 
                    {
                        if (!m_isHammerCocked && !m_isHammerCocking) CockHammer(NormalCockSpeed);
                    }
                }

                // A touchpad press within 45 degrees of straight up while closed requests
                // spinning; UpdateSpinning recomputes the flag each frame from the held touchpad.
                if (hand.Input.TouchpadDown)
                {
                    float touchAngle = Vector2.Angle(touchpadAxes, Vector2.up);
                    if (touchAngle < 45f && !m_isBreakOpen) 
                    {
                        m_isSpinning = true; 
                    }
                }
            }
        }

        /// <summary>
        /// Releasing drops the latch; if the gun was spinning, the spin rate becomes a torque
        /// impulse about its local X axis so it keeps turning.
        /// </summary>
        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            
            // Reset latch state when interaction ends
            m_isLatchHeldOpen = false;
            SetIsExternallyUnlatched(false);
            SetAnimatedComponent(Latch, 0f, FVRPhysicalObject.InterpStyle.Rotation, LatchAxis);

            if (m_isSpinning && PoseSpinHolder != null && hand != null)
                RootRigidbody.AddRelativeTorque(new Vector3(xSpinVel, 0, 0), ForceMode.Impulse);
            m_isSpinning = false;
        }

        #endregion

        #region Reusable Mechanics Logic
        
        /// <summary>
        /// Advances a cock in progress by speed times frame time. On completion the hammer is
        /// cocked and the chamber index advanced, with the cylinder lerps reset, so the cylinder
        /// that was sliding toward the next chamber now rests on it as the current one.
        /// </summary>
        private void UpdateHammerShared()
        {
            if (m_isHammerCocking)
            {
                if (m_hammerCockLerp < 1f)
                {
                    m_hammerCockLerp += Time.deltaTime * m_hammerCockSpeed;
                }
                else
                {
                    m_hammerCockLerp = 1f;
                    m_isHammerCocking = false;
                    m_isHammerCocked = true;
                    
                    if (Cylinder != null && Cylinder.Chambers != null)
                    {
                        m_curChamber++;
                        // Wraps after the last chamber: with 6 chambers, 5 goes to 0.
                        if (m_curChamber >= Cylinder.NumChambers) m_curChamber = 0;
                        
                        m_curChamberLerp = 0f;
                        m_tarChamberLerp = 0f;
                    }
                }
            }

            // Open with the hammer down: park at half-cock; the range check avoids dividing by
            // zero when the cocked and uncocked angles match.
            if (m_isBreakOpen && !m_isHammerCocking && !m_isHammerCocked)
            {
                float fullRange = Hammer_Rot_Cocked - Hammer_Rot_Uncocked;
                if (Mathf.Abs(fullRange) > 0.001f)
                {
                    float targetLerp = (Hammer_Rot_Halfcock - Hammer_Rot_Uncocked) / fullRange;
                    targetLerp = Mathf.Clamp01(targetLerp);
                    m_hammerCockLerp = targetLerp;
                }
            }

            if (Hammer != null)
            {
                float rot = Mathf.Lerp(Hammer_Rot_Uncocked, Hammer_Rot_Cocked, m_hammerCockLerp);
                Hammer.localEulerAngles = new Vector3(rot, 0f, 0f);
            }
        }

        /// <summary>
        /// Cocks at FanCockSpeed when the other hand swipes past HammerFanDir; only while held with
        /// the hammer down and the gun closed.
        /// </summary>
        private void UpdateFanning()
        {
            if (!CanFan || !IsHeld || m_hand == null || m_hand.OtherHand == null || HammerFanDir == null) return;
            if (m_isHammerCocked || m_isHammerCocking) return;
            if (m_isBreakOpen) return;

            Vector3 offhandVel = m_hand.OtherHand.Input.VelLinearWorld;
            float dist = Vector3.Distance(m_hand.OtherHand.PalmTransform.position, HammerFanDir.position);

            if (dist < FanDistance && Vector3.Angle(offhandVel, HammerFanDir.forward) < FanAngle && offhandVel.magnitude > FanVelocityThreshold)
            {
                CockHammer(FanCockSpeed);  
            }
        }

        /// <summary>
        /// Spins only while held, closed and with the hammer down, with the touchpad pressed within
        /// 45 degrees of up in non-streamlined mode; otherwise the pose eases back to rest.
        /// </summary>
        private void UpdateSpinning()
        {
            if (!CanSpin || !IsHeld || PoseSpinHolder == null) return;

            bool shouldSpin = false;

            if (!m_isBreakOpen && m_hand != null && !m_isHammerCocking && !m_isHammerCocked)
            {
                if (!m_hand.IsInStreamlinedMode && m_hand.Input.TouchpadPressed)
                {
                    Vector2 touchAxes = m_hand.Input.TouchpadAxes;
                    if (Vector2.Angle(touchAxes, Vector2.up) < 45f)
                        shouldSpin = true;
                }
            }

            m_isSpinning = shouldSpin;

            if (m_isSpinning)
            {
                Vector3 handVel = m_hand.Input.VelLinearLocal;
                // Dot of the unit hand velocity and the gun's up axis, so each frame adds at most
                // 600 per second of spin rate.
                float verticalVelocity = Vector3.Dot(handVel.normalized, transform.up);

                // Below 90 any vertical motion changes the rate; above it only motion in the same
                // direction adds, so pushing against the spin does not slow it and only damping
                // does.
                if (Mathf.Abs(xSpinVel) < 90f) 
                    xSpinVel += verticalVelocity * Time.deltaTime * 600f;
                else
                {
                    if (Mathf.Sign(verticalVelocity) == Mathf.Sign(xSpinVel))
                        xSpinVel += verticalVelocity * Time.deltaTime * 600f;
                }
                
                // Rate is capped at 500 either way; the angle advances at five times the rate.
                xSpinVel = Mathf.Clamp(xSpinVel, -500f, 500f);
                xSpinRot += xSpinVel * Time.deltaTime * 5f;
                PoseSpinHolder.localEulerAngles = new Vector3(xSpinRot, 0, 0);
            }
            else
            {
                xSpinRot = 0f;
                xSpinVel = 0f;
                // Rotates back toward identity at SpinRecoverySpeed degrees per second, then drops
                // any Y and Z from the result.
                PoseSpinHolder.localRotation = Quaternion.RotateTowards(PoseSpinHolder.localRotation, Quaternion.identity, Time.deltaTime * SpinRecoverySpeed);
                PoseSpinHolder.localEulerAngles = new Vector3(PoseSpinHolder.localEulerAngles.x, 0, 0);
            }
            
            xSpinVel = Mathf.Lerp(xSpinVel, 0, Time.deltaTime * SpinDampingSpeed);
        }
        
        /// <summary>
        /// Poses the cylinder and sets which chambers can be loaded: all when open, only the
        /// previous chamber when gated, none when closed.
        /// </summary>
        private void UpdateCylinderRot()
        {
            if (m_isBreakOpen)
            {
                for (int j = 0; j < Cylinder.Chambers.Length; j++) Cylinder.Chambers[j].IsAccessible = true;
                Cylinder.transform.localRotation = Cylinder.GetLocalRotationFromCylinder(CurChamber);
            }
            else if (m_isStateToggled) 
            {
                int prevChamber = PrevChamber;
                for (int k = 0; k < Cylinder.Chambers.Length; k++) Cylinder.Chambers[k].IsAccessible = (k == prevChamber);

                if (DoesHalfCockHalfRotCylinder)
                {
                    int nextChamber = (CurChamber + 1) % Cylinder.NumChambers;
                    Cylinder.transform.localRotation = Quaternion.Slerp(Cylinder.GetLocalRotationFromCylinder(CurChamber), Cylinder.GetLocalRotationFromCylinder(nextChamber), 0.5f);
                }
                else
                {
                    Cylinder.transform.localRotation = Cylinder.GetLocalRotationFromCylinder(CurChamber);
                }
            }
            else 
            {
                for (int i = 0; i < Cylinder.Chambers.Length; i++) Cylinder.Chambers[i].IsAccessible = false;

                // While cocking, the target follows hammer travel and the cylinder eases toward it
                // at CylinderRotSpeed, turning toward the next chamber; otherwise it eases back
                // onto the current one.
                m_tarChamberLerp = !m_isHammerCocking ? 0f : m_hammerCockLerp;
                m_curChamberLerp = Mathf.Lerp(m_curChamberLerp, m_tarChamberLerp, Time.deltaTime * CylinderRotSpeed);
                
                int nextChamber = (CurChamber + 1) % Cylinder.NumChambers;
                Cylinder.transform.localRotation = Quaternion.Slerp(Cylinder.GetLocalRotationFromCylinder(CurChamber), Cylinder.GetLocalRotationFromCylinder(nextChamber), m_curChamberLerp);
            }
        }

        /// <summary>
        /// Starts a cock at the given speed; ignored while the hammer is cocked or already cocking.
        /// </summary>
        private void CockHammer(float speed)
        {
            if (!m_isHammerCocked && !m_isHammerCocking)
            {
                m_hammerCockSpeed = speed;
                m_isHammerCocking = true;
                PlayAudioEvent(FirearmAudioEventType.Prefire);
            }
        }

        #endregion

        #region Break Action Ejector Logic

        /// <summary>
        /// Drives the ejector from the hinge angle while open: rises between EjectorStartAngle and
        /// HingeEjectLimit, ejects at the limit once per swing, and resets after the barrel swings
        /// back.
        /// </summary>
        private void UpdateEjector()
        {
            if (!m_isBreakOpen || !m_hasEjector || Ejector == null || Hinge == null) return;

            float hingeAngle = Mathf.Abs(Hinge.angle); 
            float barrelVelocity = Hinge.velocity;     
            // Positive hinge velocity is taken as swinging open.
            bool isMovingForward = barrelVelocity > 0f; 
            
            // Determine effective velocity (min of barrel and foregrip velocity if held)
            float effectiveVelocity = barrelVelocity;
            bool usingForegrip = false;
            // With the foregrip held, its hand speed divided by the distance to the hinge,
            // converted to degrees: 1 m/s at 0.2 m is 5 rad/s, about 286 degrees per second. The
            // slower of this and the hinge speed is used.
            if (ForegripRef != null && ForegripRef.m_hand != null && ForegripRef.IsHeld)
            {
                // Foregrip hand speed as degrees per second about the hinge, like Hinge.velocity
                float foregripVel = ForegripRef.m_hand.Input.VelLinearWorld.magnitude / Vector3.Distance(ForegripRef.m_hand.Input.Pos, Hinge.transform.position) * Mathf.Rad2Deg;
                // Use the minimum of the two velocities for more responsive snapping
                if (foregripVel < barrelVelocity)
                {
                    effectiveVelocity = foregripVel;
                    usingForegrip = true;
                }
            }
            
            // TRIGGER: Only while swinging open, snaps to maximum
            if (hingeAngle >= HingeEjectLimit && isMovingForward && !m_hasPassedSnapPoint)
            {
                // Every full chamber is ejected, spent or live, once the effective speed reaches
                // MinEjectVelocity; the ejector then snaps back to rest.
                PlayAudioEvent(FirearmAudioEventType.BreachOpen); 
                
                // Use effective velocity for force calculation
                if (effectiveVelocity >= MinEjectVelocity)
                {
                    float velocityFactor = Mathf.Clamp01((effectiveVelocity - MinEjectVelocity) / EjectForceRange);
                    float forceMultiplier = Mathf.Lerp(MinEjectForce, MaxEjectForce, velocityFactor);

                    if (Cylinder != null && Cylinder.Chambers != null)
                    {
                        foreach (FVRFireArmChamber chamber in Cylinder.Chambers)
                        {
                            if (chamber != null && chamber.IsFull)
                            {
                                PopOutRound(chamber, forceMultiplier);
                            }
                        }
                    }
                }

                m_ejectorLerp = 0f;
                SetAnimatedComponent(Ejector, EjectorRange.x, FVRPhysicalObject.InterpStyle.Translate, FVRPhysicalObject.Axis.Z);
                
                m_hasPassedSnapPoint = true; 
            }
            // Smoothly animate ejector as barrel moves between start angle and max angle
            else if (hingeAngle >= EjectorStartAngle && !m_hasPassedSnapPoint)
            {
                // Ejector travel follows the angle: with a start of 45 and a limit of 60, an angle
                // of 52.5 gives 0.5.
                float normalizedAngle = Mathf.InverseLerp(EjectorStartAngle, HingeEjectLimit, hingeAngle);
                m_ejectorLerp = normalizedAngle;
                
                SetAnimatedComponent(Ejector, Mathf.Lerp(EjectorRange.x, EjectorRange.y, m_ejectorLerp), FVRPhysicalObject.InterpStyle.Translate, FVRPhysicalObject.Axis.Z);
            }
            // RESET: Returns to normal
            else if (hingeAngle < (EjectorStartAngle - 5f))
            {
                // Re-arms ejection; the 5 degree gap below EjectorStartAngle keeps a barrel
                // hovering at the start angle from re-arming repeatedly.
                m_hasPassedSnapPoint = false; 
                m_ejectorLerp = 0f;
                SetAnimatedComponent(Ejector, EjectorRange.x, FVRPhysicalObject.InterpStyle.Translate, FVRPhysicalObject.Axis.Z);
            }
        }

        /// <summary>
        /// Ejects one round, throwing it back along the chamber, outward from the cylinder axis and
        /// slightly sideways and up, with a little random scatter.
        /// </summary>
        public void PopOutRound(FVRFireArmChamber chamber, float forceMultiplier = 1f)
        {
            // Play ejector audio event when round is ejected
            PlayAudioEvent(FirearmAudioEventType.HandleForward);
            
            Vector3 chamberPos = chamber.transform.position;
            Vector3 cylinderPos = Cylinder.transform.position;

            Vector3 dropOut = -chamber.transform.forward;
            Vector3 radialOut = (chamberPos - cylinderPos).normalized; 
            Vector3 cylinderAxis = Cylinder.transform.forward;
            // Projected onto the plane of the cylinder face so the outward push is purely radial.
            radialOut = Vector3.ProjectOnPlane(radialOut, cylinderAxis).normalized;

            Vector3 sideways = Vector3.Cross(cylinderAxis, radialOut).normalized;
            Vector3 direction = (dropOut + radialOut + (sideways * 0.2f)).normalized;
            
            direction = (direction + new Vector3(0, 0.05f, 0)).normalized; 

            Vector3 randomScatter = new Vector3(
                UnityEngine.Random.Range(-0.005f, 0.005f), 
                UnityEngine.Random.Range(-0.005f, 0.005f), 
                UnityEngine.Random.Range(-0.005f, 0.005f)
            );
            
            Vector3 ejectPos = chamberPos + (chamber.transform.forward * EjectOffset);
            
            // Use forceMultiplier to scale the ejection velocity
            float scaledEjectSpeed = EjectSpeed * forceMultiplier;
            // Speed is EjectSpeed scaled by the multiplier, plus 10 percent for spent cases:
            // EjectSpeed 2 and multiplier 0.425 give 0.85, or 0.935 when spent.
            float finalVelocity = !chamber.IsSpent ? scaledEjectSpeed : (scaledEjectSpeed * 1.1f);

            chamber.EjectRound(ejectPos + randomScatter, (direction + randomScatter).normalized * finalVelocity, Vector3.right);
        }
        
        #endregion
        
        #region Break Open / Close

        /// <summary>
        /// Opens the gun: rebuilds the hinge if welded, marks it open and externally unlatched,
        /// reapplies HingeLimit and makes every chamber accessible. Does nothing if already open.
        /// </summary>
        public void BreakOpen()
        {
            if (m_isBreakOpen) return;

            if (m_hingeGO != null && Hinge == null) SeparateBarrel();

            m_isBreakOpen = true;
            
            SetIsExternallyUnlatched(true);

            if (Hinge != null) { JointLimits limits = Hinge.limits; limits.max = HingeLimit; Hinge.limits = limits; }
            
            if (Cylinder != null && Cylinder.Chambers != null)
            {
                foreach (FVRFireArmChamber c in Cylinder.Chambers) if (c != null) c.IsAccessible = true;
            }
        }

        /// <summary>
        /// Closes and welds the gun. Latch tracking is cleared so reopening needs a fresh button
        /// release and press, and foregripLatch is turned off; a cocked hammer stays fully cocked
        /// and the base's first barrel record is marked cocked too.
        /// </summary>
        public void BreakClose()
        {
            if (!m_isBreakOpen) return;
            
            bool wasHammerCocked = m_isHammerCocked;
            float savedHammerLerp = m_hammerCockLerp;

            m_isBreakOpen = false;
            m_hasEjectedThisOpen = false; 
            
            SetIsExternallyUnlatched(false); 
            IsLatchHeldOpen = false;
            
            // Reset latch button tracking to require a fresh press to reopen
            m_isLatchHeldOpen = false;
            hasLatchButtonUpSinceBegin = false;
            hasForegripUpSinceBegin = false; // Reset foregrip tracking too
            
            // Disable foregripLatch when closing so the barrel returns to idle state
            foregripLatch = false;

            m_prevShouldLatchBeOpen = false;
            
            m_latchClickLerp = 1f; 

            if (Cylinder != null && Cylinder.Chambers != null)
            {
                foreach (FVRFireArmChamber c in Cylinder.Chambers) if (c != null) c.IsAccessible = false;
            }

            m_isLatched = true;
            m_latchRot = 0f; 

            if (wasHammerCocked)
            {
                m_isHammerCocked = true;
                m_hammerCockLerp = 1f; 

                if (Barrels != null && Barrels.Length > 0)
                {
                    Barrels[0].m_isHammerCocked = true; 
                }
            }

            // Welding comes after all state is reset; with the hinge gone, FVRFixedUpdate keeps
            // the base latch forced shut.
            WeldBarrel();

            PlayAudioEvent(FirearmAudioEventType.StockClosed);
        }

        #endregion
    }
}
