using BepInEx;
using HarmonyLib;
using OtherLoader;
using System.Collections.Generic;
using UnityEngine;

namespace GarlaTro.Revolver.ConversionChain
{
    public class ChainCylinder : MonoBehaviour
    {
        public Transform[] ChamberModels;
        public FistVR.FVRFireArmChamber[] Chambers;

        [HideInInspector] public Vector3[] ChamberPositions;
        [HideInInspector] public Quaternion[] ChamberRotations;

        public int NumChambers = 17;
        public float LerpSpeed = 10f;

        private float[] m_lerpProgress;
        private int[] m_targetIndices;
        private int m_curChamber = 0;
        private float m_hammerLerp = 0f;
        public int CurrentChamberIndex = 0;

        public float CurrentLerpDuration = 0.1f;

        [Tooltip("The distance the particle is clamped to")]
        public float WaggleDistanceLimit = 0.15f;
        [Tooltip("Only used when 'Waggle Use Angle Limits' is on. A link's particle may not swing further than max(Left, Right) degrees from the straight line through the previous link. The cone is symmetric: separate left/right limits would need a hinge axis, which these links do not have.")]
        public float WaggleAngleLimitLeft = 25f;
        [Tooltip("See Waggle Angle Limit Left. The larger of the two is used.")]
        public float WaggleAngleLimitRight = 25f;
        [Tooltip("Turns the angle limits above on. Off by default so existing prefabs keep their current look.")]
        public bool WaggleUseAngleLimits = false;
        [Tooltip("Multiplier for physics gravity affecting the particles")]
        public float WaggleGravityScale = 0.7f;
        [Tooltip("Pulls moving particles back towards their slot. Off = only the settle pull at rest and the distance clamp hold them.")]
        public bool WaggleUseSpring = true;
        [Tooltip("Spring pull rate in 1/seconds: the remaining distance to the slot shrinks by a factor of e every 1/rate seconds (0.95 = about a 1 s time constant). Frame-rate independent.")]
        public float WaggleSpringApproachRate = 0.8f;
        [Tooltip("Velocity drag. Scaled by the same response factor as gravity (see MotionResponse), so 0.6 is a very light drag.")]
        public float WaggleDamping = 0.6f;
        [Tooltip("Seconds a link takes to blend into/out of the fixed (kinematic) window around the current chamber, so links do not snap when the window moves.")]
        public float AnchorBlendTime = 0.15f;

        private float m_movementAmount = 0f;

        private bool m_isAdvancing = false;

        [Header("Wobble mode")]
        [Tooltip("PerLinkParticles = the original independent per-link particle sim. SinglePendulum = Orvel's model: ONE inertial pendulum (see Pendulum below) whose swing is spread over the free links, which also rotate to follow the chain. The Waggle* values above are ignored in SinglePendulum mode, except AnchorBlendTime.")]
        public WaggleModeType WaggleMode = WaggleModeType.PerLinkParticles;
        [Header("Single Pendulum mode")]
        [Tooltip("Where the pendulum hangs from (its local axes define Aim / Plane Normal). Defaults to this object.")]
        public Transform PendulumPivot;
        public CryPendulum Pendulum = new CryPendulum();
        [Tooltip("How much of the bob's displacement (metres, root space) is applied to the middle of the free chain. The bob swings on a 0.5 m lever, a chain link only needs a few cm: 0.2 gives up to ~2.5 cm at the 15 degree limit.")]
        public float PendulumChainScale = 0.2f;
        [Tooltip("Rotate each free link to follow the new chain tangent (the 'articulated' look). Off = links only translate.")]
        public bool PendulumFollowTangent = true;
        [Tooltip("Draws the pendulum rest rod (white), bob (red), plane normal (yellow) when this object is selected, to check Aim / Plane Normal.")]
        public bool PendulumGizmos = true;
        [Tooltip("The chain droops towards gravity (the component of gravity perpendicular to the hanging direction), so a gun lying on its side lets the chain lay down, while an upright gun keeps it hanging straight. Orvel's chain has no gravity; this is an addition.")]
        public bool GravitySag = true;
        [Tooltip("Metres the middle of the free chain moves towards gravity when the gun lies with gravity perpendicular to the hanging direction. Scales with sin(tilt).")]
        public float GravitySagDistance = 0.04f;
        [Tooltip("Seconds the sag takes to follow a change of gun orientation (critically damped), so it never pops.")]
        public float GravitySagSmoothTime = 0.3f;

        [Tooltip("The link BoxColliders are solid and part of the gun's rigidbody. Moving the links moves them, which on a gun lying on the ground pushes the whole gun around, and the pendulum then reacts to that. With this on, each link's solid collider is shifted back so it stays at the rest slot while the visual moves.")]
        public bool FreezeLinkColliders = true;
        [Tooltip("While the gun is not held and nearly still, the pendulum's damping is multiplied by this so it settles instead of ringing on after spawn or a drop.")]
        public float RestDampingMultiplier = 6.0f;
        [Tooltip("Linear speed (m/s) below which an unheld gun counts as resting.")]
        public float RestLinearSpeed = 0.05f;
        [Tooltip("Angular speed (rad/s) below which an unheld gun counts as resting.")]
        public float RestAngularSpeed = 0.3f;

        [Tooltip("Stops the displaced links from passing through the gun: each link is swept from its rest slot to where it wants to go and stops at the gun's own solid colliders (and any in Chain Blockers).")]
        public bool LinkGunCollision = true;
        [Tooltip("Half-thickness of a link for the sweep, metres.")]
        public float LinkCollisionRadius = 0.006f;
        [Tooltip("Gap kept between a stopped link and the surface, metres.")]
        public float LinkCollisionSkin = 0.001f;
        [Tooltip("How fast a blocked link is allowed to move back out (fraction of its wanted offset per second). Being pushed in is always instant.")]
        public float CollisionRelaxRate = 6f;
        [Tooltip("How far a blocked link's limit spreads to its neighbours: each link may move at most (its neighbour's allowed fraction + this) of its wanted offset. 0 = neighbours are pulled back as much as the blocked link; 1 = no spreading (the old behaviour, which let neighbours stretch away and clip).")]
        [Range(0f, 1f)]
        public float CollisionPropagation = 0.3f;
        [Tooltip("Extra colliders the links must not enter, e.g. simple boxes standing in for the receiver or cylinder if their meshes have no collider. These can be triggers.")]
        public Collider[] ChainBlockers;
        [Tooltip("Also stops the links at the environment (floor, tables, walls) while the gun lies against it.")]
        public bool LinkEnvironmentCollision = true;
        [Tooltip("Layers counted as environment for the links. Default: Default (0) and Environment (19). Add layers for props you want the chain to rest on; do not include the player or hands.")]
        public LayerMask EnvironmentMask = (1 << 0) | (1 << 19);
        private RaycastHit[] m_castHits;
        private Vector3[] m_swingOffset;   // each link's swing motion this frame, local to its own parent
        private float[] m_allowed;         // how much of that each link is allowed to move
        private float[] m_swingTarget;     // each link's share of the chain's tip displacement (0 to 1)
        private Vector3[] m_swingPos;      // where each link ended up, local to its own parent
        private Vector3 m_sag;             // gravity sag currently applied, root space
        private Vector3 m_sagVelocity;     // SmoothDamp state

        [Header("Audio Cue Settings")]
        [Tooltip("Velocity threshold for playing jingle sound")]
        public float JingleVelocityThreshold = 1.5f;
        [Tooltip("Minimum time between jingle sounds in seconds")]
        public float JingleCooldownTime = 0.7f;

        private float m_lastJingleTime = 0f;

        [Tooltip("Enable or disable the jingle sound when the chain moves")]
        public bool EnableJingleSound = true;

        private FistVR.FVRFireArm m_firearm;
        private Rigidbody m_firearmRb;
        private ChainLink[] m_chainLinks;
        private Vector3 m_lastPosition;
        private Quaternion m_lastRotation;

        private void Awake()
        {
            // Find all links if their referencing the cylinder properly
            if (ChamberModels == null || ChamberModels.Length != NumChambers) return;
            if (Chambers == null || Chambers.Length != NumChambers) return;

            ChamberPositions = new Vector3[NumChambers];
            ChamberRotations = new Quaternion[NumChambers];

            for (int i = 0; i < NumChambers; ++i)
            {
                ChamberPositions[i] = ChamberModels[i].localPosition;
                ChamberRotations[i] = ChamberModels[i].localRotation;
            }

            m_firearm = GetComponentInParent<FistVR.FVRFireArm>();
            if (m_firearm != null)
                m_firearmRb = m_firearm.GetComponent<Rigidbody>();

            m_lerpProgress = new float[NumChambers];
            m_targetIndices = new int[NumChambers];

            for (int i = 0; i < NumChambers; ++i)
            {
                m_targetIndices[i] = i;
                m_lerpProgress[i] = 1f;
            }

            m_chainLinks = new ChainLink[NumChambers];
            for (int i = 0; i < NumChambers; i++)
            {
                m_chainLinks[i] = new ChainLink();
                m_chainLinks[i].transform = ChamberModels[i];
                m_chainLinks[i].distanceLimit = WaggleDistanceLimit;
                m_chainLinks[i].gravityScale = WaggleGravityScale;
                m_chainLinks[i].springRate = WaggleSpringApproachRate;
                m_chainLinks[i].damping = WaggleDamping;
                m_chainLinks[i].useSpring = WaggleUseSpring;
                m_chainLinks[i].useAngleLimit = WaggleUseAngleLimits;
                m_chainLinks[i].angleLimitDegrees = Mathf.Max(WaggleAngleLimitLeft, WaggleAngleLimitRight);
                m_chainLinks[i].anchorBlendTime = AnchorBlendTime;
                m_chainLinks[i].motionResponse = MotionResponse;

                if (i == 4 || i == 14)
                {
                    m_chainLinks[i].damping *= 1.2f;
                    m_chainLinks[i].springRate *= 1.1f;
                }

                m_chainLinks[i].positionScale = 0.2f;
                m_chainLinks[i].Initialize();
                m_chainLinks[i].CacheColliders();
            }

            for (int i = 0; i < NumChambers; i++)
            {
                int prevIndex = (i - 1 + NumChambers) % NumChambers;
                int nextIndex = (i + 1) % NumChambers;
                m_chainLinks[i].prevLink = m_chainLinks[prevIndex];
                m_chainLinks[i].nextLink = m_chainLinks[nextIndex];
            }

            // Apply the cached chamber positions to models (overriding any interfering physics)
            for (int i = 0; i < NumChambers; ++i)
            {
                ChamberModels[i].localPosition = ChamberPositions[i];
                ChamberModels[i].localRotation = ChamberRotations[i];
            }

            // Disable collisions between each pair of chamber links
            DisableCollisionsBetweenLinks();

            m_lastPosition = transform.position;
            m_lastRotation = transform.rotation;
        }

        private void DisableCollisionsBetweenLinks()
        {
            List<Collider> allColliders = new List<Collider>();

            // Collider on the each cylinder transform or children
            foreach (Transform t in ChamberModels)
            {
                Collider[] cols = t.GetComponentsInChildren<Collider>(true);
                if (cols != null && cols.Length > 0)
                {
                    allColliders.AddRange(cols);
                }
            }

            if (allColliders.Count > 0)
            {
                // Ignore every pair (if not null)
                for (int i = 0; i < allColliders.Count; i++)
                {
                    if (allColliders[i] == null || !allColliders[i].enabled)
                    {
                        continue;
                    }

                    for (int j = i + 1; j < allColliders.Count; j++)
                    {
                        if (allColliders[j] == null || !allColliders[j].enabled)
                        {
                            continue;
                        }

                        Physics.IgnoreCollision(allColliders[i], allColliders[j], true);
                    }
                }
            }
        }

        public enum WaggleModeType
        {
            PerLinkParticles,
            SinglePendulum
        }

        // This is multiplier for the chain waggle particle (chambers)
        private const float MotionResponse = 0.4f / 6f;

        // This is timestep cap for the particle
        private const float MaxPhysicsDelta = 1.0f / 30f;

        private const float STABILITY_THRESHOLD = 0.002f;

        public void Advance()
        {
            // Rotates the cylinder forward by one chamber
            m_isAdvancing = true;

            for (int i = 0; i < NumChambers; ++i)
            {
                m_targetIndices[i] = (m_targetIndices[i] + 1) % NumChambers;
                m_lerpProgress[i] = 0f;
            }
        }

        public void StartAdvanceLerp()
        {
            // For advancing without the hammer (for example CycleDrum and so on)
            m_isAdvancing = true;

            for (int i = 0; i < NumChambers; ++i)
            {
                m_targetIndices[i] = (m_targetIndices[i] + 1) % NumChambers;
                m_lerpProgress[i] = 0f;
            }
        }

        public void SetHammerLerp(float lerp)
        {
            // For the real hammer
            m_hammerLerp = lerp;
        }

        private float CalculateMovement()
        {
            // check for velocity of gun
            float velocity = 0f;
            if (m_firearmRb != null)
            {
                velocity = m_firearmRb.velocity.magnitude;
            }
            else if (m_firearm != null)
            {
                velocity = Vector3.Distance(m_firearm.transform.position, m_lastPosition) / Mathf.Max(Time.deltaTime, 0.0001f);
                m_lastPosition = m_firearm.transform.position;
            }
            else
            {
                velocity = Vector3.Distance(transform.position, m_lastPosition) / Mathf.Max(Time.deltaTime, 0.0001f);
                m_lastPosition = transform.position;
            }

            float angularVelocity = Quaternion.Angle(transform.rotation, m_lastRotation) / 90f;
            m_lastRotation = transform.rotation;

            float finalMovement = Mathf.Max(velocity, angularVelocity * 5f);

            m_movementAmount = Mathf.Lerp(m_movementAmount, finalMovement, Time.deltaTime * 10f);

            // Run the jingle sound replacement with velocity threshold
            CheckPlayJingleSound(m_movementAmount);

            return m_movementAmount;
        }

        private void CheckPlayJingleSound(float movement)
        {
            if (!EnableJingleSound) return;

            // See if the gun is held by the player
            bool isHeld = m_firearm != null && m_firearm.IsHeld;

            // Do velocity / cooldown check for jingle sound 
            if (isHeld && movement > JingleVelocityThreshold && Time.time > m_lastJingleTime + JingleCooldownTime)
            {
                // Play the beltgrab jingle with direct FVR system
                try
                {
                    // Confirm all props in place
                    if (m_firearm != null && m_firearm.AudioClipSet != null &&
                        m_firearm.AudioClipSet.BeltGrab != null &&
                        m_firearm.AudioClipSet.BeltGrab.Clips != null && m_firearm.AudioClipSet.BeltGrab.Clips.Count > 0)
                    {
                        m_firearm.PlayAudioEvent((FistVR.FirearmAudioEventType)50, 1f);
                        m_lastJingleTime = Time.time;
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        private void UpdateKinematicLinks()
        {
            // Window of chambers that stay anchored at their slots until hammer lerp
            int windowOffset = -2;
            int windowSize = 6;

            // Clear and set all links first
            for (int i = 0; i < NumChambers; ++i)
            {
                m_chainLinks[i].isKinematic = false;
            }

            // Apply Kinematic window
            for (int i = 0; i < windowSize; ++i)
            {
                int chamberIndex = (CurrentChamberIndex + windowOffset + i + NumChambers) % NumChambers;
                if (chamberIndex >= 0 && chamberIndex < NumChambers)
                {
                    m_chainLinks[chamberIndex].isKinematic = true;
                }
            }
        }

        private void Update()
        {
            if (m_chainLinks == null) return;

            float movement = CalculateMovement();

            bool allArrived = true;
            for (int i = 0; i < NumChambers; ++i)
            {
                if (m_lerpProgress[i] < 1f)
                {
                    allArrived = false;
                    break;
                }
            }

            if (allArrived)
            {
                m_isAdvancing = false;
            }

            // Step hammer lerp
            if (m_hammerLerp > 0f && m_hammerLerp < 1f)
            {
                for (int i = 0; i < NumChambers; ++i)
                {
                    int prevTarget = m_targetIndices[i];
                    int nextTarget = (m_targetIndices[i] + 1) % NumChambers;

                    Vector3 lerpedPos = Vector3.Lerp(ChamberPositions[prevTarget], ChamberPositions[nextTarget], m_hammerLerp);
                    Quaternion lerpedRot = Quaternion.Slerp(ChamberRotations[prevTarget], ChamberRotations[nextTarget], m_hammerLerp);

                    ChamberModels[i].localPosition = lerpedPos;
                    ChamberModels[i].localRotation = lerpedRot;

                    m_chainLinks[i].SetBasePosition(lerpedPos, lerpedRot);
                }
            }
            else
            {
                // Step automatic advancement
                for (int i = 0; i < NumChambers; ++i)
                {
                    if (m_lerpProgress[i] < 1f)
                    {
                        m_lerpProgress[i] += Time.deltaTime / (CurrentLerpDuration > 0f ? CurrentLerpDuration : 0.1f);
                        if (m_lerpProgress[i] > 1f) m_lerpProgress[i] = 1f;
                    }

                    int targetA = (m_targetIndices[i] + NumChambers - 1) % NumChambers;
                    int targetB = m_targetIndices[i];

                    Vector3 lerpedPos = Vector3.Lerp(ChamberPositions[targetA], ChamberPositions[targetB], m_lerpProgress[i]);
                    Quaternion lerpedRot = Quaternion.Slerp(ChamberRotations[targetA], ChamberRotations[targetB], m_lerpProgress[i]);

                    m_chainLinks[i].SetBasePosition(lerpedPos, lerpedRot);
                }
            }

            // Update kinematic links
            UpdateKinematicLinks();

            // Apply the wobble physics either as the single pendulum (spread over the free links) or the per-link particles
            if (WaggleMode == WaggleModeType.SinglePendulum)
            {
                UpdatePendulumChain(Time.deltaTime);
            }
            else
            {
                for (int i = 0; i < NumChambers; ++i)
                {
                    m_chainLinks[i].UpdatePhysics(Mathf.Min(Time.deltaTime, MaxPhysicsDelta), movement, m_isAdvancing);
                }
            }

            if (FreezeLinkColliders)
            {
                for (int i = 0; i < NumChambers; ++i) m_chainLinks[i].HoldCollidersAtRest();
            }
        }

        private void OnEnable()
        {
            Pendulum.Reset();
            m_sag = Vector3.zero;
            m_sagVelocity = Vector3.zero;
        }

        /// <summary>
        /// Advances the single pendulum on the physics timestep, so it does not depend on the render frame rate.
        /// </summary>
        private void FixedUpdate()
        {
            if (m_chainLinks == null || WaggleMode != WaggleModeType.SinglePendulum) return;

            Transform pivot = PendulumPivot != null ? PendulumPivot : transform;
            Transform root = m_firearm != null ? m_firearm.transform : transform;

            // Raise the pendulum's damping while the gun is unheld and at rest, so the chain settles on its own
            // after spawn or a drop instead of slowly swinging on.
            bool resting = m_firearm != null && m_firearmRb != null && !m_firearm.IsHeld
                && m_firearmRb.velocity.sqrMagnitude < RestLinearSpeed * RestLinearSpeed
                && m_firearmRb.angularVelocity.sqrMagnitude < RestAngularSpeed * RestAngularSpeed;
            Pendulum.Step(root, pivot, Time.fixedDeltaTime, resting ? RestDampingMultiplier : 1f);
        }

        /// <summary>
        /// Things the links must not pass through: any collider entered in Chain Blockers, and the gun's own
        /// solid colliders outside the cylinder.
        /// </summary>
        private bool IsChainBlocker(Collider c)
        {
            if (ChainBlockers != null)
            {
                for (int i = 0; i < ChainBlockers.Length; i++) if (ChainBlockers[i] == c) return true;
            }
            if (c.isTrigger) return false;

            // Colliders under the cylinder (the links themselves) never block; otherwise the gun's own
            // solid colliders do.
            if (ChamberModels != null && ChamberModels.Length > 0 && ChamberModels[0] != null)
            {
                Transform cylinderRoot = ChamberModels[0].parent;
                if (cylinderRoot != null && c.transform.IsChildOf(cylinderRoot)) return false;
            }
            if (m_firearmRb != null) return c.attachedRigidbody == m_firearmRb;
            return m_firearm != null && c.transform.IsChildOf(m_firearm.transform);
        }

        /// <summary>
        /// How far along its wanted offset a link may go before it would enter a surface, 0 to 1. A sphere
        /// (radius LinkCollisionRadius) is swept along the motion and stops, less the skin, at the first chain
        /// blocker it hits; a ray against EnvironmentMask does the same for the environment.
        /// </summary>
        private float AllowedFraction(Vector3 restWorld, Vector3 worldOffset)
        {
            float distance = worldOffset.magnitude;
            if (distance < 0.0005f) return 1f;                           // not moving: nothing to check

            if (m_castHits == null) m_castHits = new RaycastHit[16];
            Vector3 dir = worldOffset / distance;

            // Triggers are included, since Chain Blockers may be triggers.
            int found = Physics.SphereCastNonAlloc(restWorld, LinkCollisionRadius, dir, m_castHits,
                distance, ~0, QueryTriggerInteraction.Collide);

            float stopAt = distance;
            for (int i = 0; i < found; i++)
            {
                RaycastHit h = m_castHits[i];
                if (h.collider == null || h.distance <= 0.00001f) continue;      // skip hits at the start of the sweep
                if (!IsChainBlocker(h.collider)) continue;
                if (h.distance < stopAt) stopAt = h.distance;
            }

            float blockedAt = stopAt >= distance ? distance : Mathf.Max(0f, stopAt - LinkCollisionSkin);

            if (LinkEnvironmentCollision && EnvironmentMask.value != 0)
            {
                int envFound = Physics.RaycastNonAlloc(restWorld, dir, m_castHits, distance + LinkCollisionRadius,
                    EnvironmentMask.value, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < envFound; i++)
                {
                    RaycastHit h = m_castHits[i];
                    Collider c = h.collider;
                    if (c == null || c.isTrigger || IsPartOfThisGun(c)) continue;
                    float d = Mathf.Max(0f, h.distance - LinkCollisionRadius - LinkCollisionSkin);
                    if (d < blockedAt) blockedAt = d;
                }
            }

            if (blockedAt >= distance) return 1f;
            return Mathf.Clamp01(blockedAt / distance);
        }

        private bool IsPartOfThisGun(Collider c)
        {
            if (m_firearmRb != null && c.attachedRigidbody == m_firearmRb) return true;
            if (m_firearm != null && c.transform.IsChildOf(m_firearm.transform)) return true;
            return c.transform.IsChildOf(transform);
        }

        /// <summary>
        /// Gravity's share of the chain sag, expressed in the root's local space so it can be added to the
        /// pendulum's own displacement. Zero when gravity points along the hanging direction (upright gun),
        /// full strength when the gun lies on its side.
        /// </summary>
        private Vector3 ComputeGravitySag(Transform pivot, Transform root)
        {
            if (!GravitySag || GravitySagDistance <= 0f) return Vector3.zero;

            Vector3 gravity = Physics.gravity;
            if (gravity.sqrMagnitude < 1e-6f) return Vector3.zero;

            // Pivot space -> root space.
            Quaternion pivotToRoot = Quaternion.Inverse(root.rotation) * pivot.rotation;

            Vector3 gravityInRoot = root.InverseTransformDirection(gravity.normalized);

            // Hanging direction = Aim. Fall back to pivot -down if Aim is unset.
            Vector3 hang = Pendulum.Aim.sqrMagnitude > 1e-8f ? Pendulum.Aim.normalized : Vector3.down;

            Vector3 hangInRoot = pivotToRoot * hang;                  // hang expressed in root space

            // Keep only the component perpendicular to the hanging direction, so at rest along Aim this is ~0.
            Vector3 sag = gravityInRoot - hangInRoot * Vector3.Dot(gravityInRoot, hangInRoot);

            // Respect the pendulum's own swing-plane limit; the sag should not escape it.
            if (Pendulum.LimitPlane0 || Pendulum.LimitPlane1)
            {
                if (Pendulum.PlaneNormal.sqrMagnitude > 1e-8f)
                {
                    Vector3 planeN = pivotToRoot * Pendulum.PlaneNormal.normalized;
                    sag -= planeN * Vector3.Dot(sag, planeN);
                }
            }

            return sag * GravitySagDistance;
        }

        private void UpdatePendulumChain(float deltaTime)
        {
            Transform pivot = PendulumPivot != null ? PendulumPivot : transform;
            Transform root = m_firearm != null ? m_firearm.transform : transform;

            if (m_swingTarget == null || m_swingTarget.Length != NumChambers)
            {
                m_swingTarget = new float[NumChambers];
                m_swingPos = new Vector3[NumChambers];
            }

            // Spread the bob's swing over the chain that is between anchors.
            for (int i = 0; i < NumChambers; i++)
            {
                m_swingTarget[i] = 0f;
                m_chainLinks[i].UpdateAnchor(deltaTime);
            }

            // Find where the free run starts: the chain is a ring, so it is the first free link after a kinematic one
            int firstFree = -1;
            for (int i = 0; i < NumChambers; i++)
            {
                if (m_chainLinks[i].isKinematic && !m_chainLinks[(i + 1) % NumChambers].isKinematic)
                {
                    firstFree = (i + 1) % NumChambers;
                    break;
                }
            }

            if (firstFree >= 0)
            {
                int freeCount = 0;
                while (freeCount < NumChambers && !m_chainLinks[(firstFree + freeCount) % NumChambers].isKinematic)
                    freeCount++;

                for (int k = 0; k < freeCount; k++)
                {
                    // Sine-shaped share: small next to the anchors, full in the middle of the free run.
                    float f = (k + 1f) / (freeCount + 1f);
                    m_swingTarget[(firstFree + k) % NumChambers] = Mathf.Sin(Mathf.PI * f);
                }
            }

            Vector3 gravitySag = ComputeGravitySag(pivot, root);
            if (deltaTime > 0f)
                m_sag = Vector3.SmoothDamp(m_sag, gravitySag, ref m_sagVelocity,
                    Mathf.Max(GravitySagSmoothTime, 0.0001f), float.PositiveInfinity, deltaTime);

            Vector3 rootOffset = m_sag;
            if (Pendulum.Initialized) rootOffset += Pendulum.TipDisplacement * PendulumChainScale;

            Vector3 swingOffset = root.TransformDirection(rootOffset);

            // How quickly each link's share of the swing moves towards its target
            float blendRate = deltaTime / Mathf.Max(AnchorBlendTime, 0.0001f);

            // Where the chain wants each link to go, not yet capped by the gun. Collected first so the limits can
            // spread from a blocked link to the rest of the chain.
            if (m_swingOffset == null || m_swingOffset.Length != NumChambers)
            {
                m_swingOffset = new Vector3[NumChambers];
                m_allowed = new float[NumChambers];
            }

            for (int i = 0; i < NumChambers; i++)
            {
                ChainLink link = m_chainLinks[i];
                link.swingWeight = Mathf.MoveTowards(link.swingWeight, m_swingTarget[i], blendRate);

                Transform linkParent = link.transform.parent;
                Vector3 moved = linkParent != null ? linkParent.InverseTransformVector(swingOffset) * link.swingWeight
                    : swingOffset * link.swingWeight;
                m_swingOffset[i] = moved;

                m_allowed[i] = 1f;
                if (LinkGunCollision)
                {
                    Vector3 restWorld = linkParent != null ? linkParent.TransformPoint(link.baseLocalPos) : link.baseLocalPos;
                    Vector3 worldOffset = linkParent != null ? linkParent.TransformVector(moved) : moved;
                    m_allowed[i] = AllowedFraction(restWorld, worldOffset);
                }
            }

            // Spread a blocked link's limit to its neighbours, so the links pack up against the surface instead of
            // the rest of the chain standing off and stretching across the gap this one cannot fill. Two passes
            // each way (by link number, anchors included).
            if (LinkGunCollision)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 0; i < NumChambers; i++)
                    {
                        int prev = (i - 1 + NumChambers) % NumChambers;
                        m_allowed[i] = Mathf.Min(m_allowed[i], m_allowed[prev] + CollisionPropagation);
                    }
                    for (int i = NumChambers - 1; i >= 0; i--)
                    {
                        int next = (i + 1) % NumChambers;
                        m_allowed[i] = Mathf.Min(m_allowed[i], m_allowed[next] + CollisionPropagation);
                    }
                }
            }

            for (int i = 0; i < NumChambers; i++)
            {
                ChainLink link = m_chainLinks[i];
                Vector3 offset = m_swingOffset[i];

                if (LinkGunCollision)
                {
                    // Being stopped is immediate; moving back out relaxes at CollisionRelaxRate.
                    float wanted = m_allowed[i];
                    if (wanted < link.collisionFraction) link.collisionFraction = wanted;
                    else link.collisionFraction = Mathf.MoveTowards(link.collisionFraction, wanted, deltaTime * CollisionRelaxRate);
                    offset *= link.collisionFraction;
                }

                m_swingPos[i] = link.baseLocalPos + offset;
                link.transform.localPosition = m_swingPos[i];
                link.transform.localRotation = link.baseLocalRot;
            }

            if (!PendulumFollowTangent) return;

            // Rotate each free link to follow the new chain: its neighbours' separation now versus at rest then
            // gives the swing direction, which is applied around the link's own rest orientation.
            for (int i = 0; i < NumChambers; i++)
            {
                ChainLink link = m_chainLinks[i];
                if (link.swingWeight < 0.001f) continue;                // unswung (anchors): keep the rest orientation

                int prev = (i - 1 + NumChambers) % NumChambers;
                int next = (i + 1) % NumChambers;

                Vector3 restBetween = m_chainLinks[next].baseLocalPos - m_chainLinks[prev].baseLocalPos;
                Vector3 swungBetween = m_swingPos[next] - m_swingPos[prev];

                if (restBetween.sqrMagnitude < 1e-10f || swungBetween.sqrMagnitude < 1e-10f) continue;

                Quaternion swingDelta = Quaternion.FromToRotation(restBetween, swungBetween);
                link.transform.localRotation = swingDelta * link.baseLocalRot;
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (!PendulumGizmos || WaggleMode != WaggleModeType.SinglePendulum) return;

            Transform pivot = PendulumPivot != null ? PendulumPivot : transform;
            float len = Mathf.Max(Pendulum.Length, 0.1f);

            Vector3 aim = Pendulum.Aim.sqrMagnitude > 1e-8f ? Pendulum.Aim.normalized : Vector3.down;

            Gizmos.color = Color.white;
            Gizmos.DrawLine(pivot.position, pivot.position + pivot.TransformDirection(aim) * len);

            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(pivot.position, pivot.position + pivot.TransformDirection(Pendulum.PlaneNormal.normalized) * 0.1f);

            if (Application.isPlaying && Pendulum.Initialized)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawLine(pivot.position, Pendulum.PosGlobal);
                Gizmos.DrawSphere(Pendulum.PosGlobal, 0.01f);
            }
        }

        private class ChainLink
        {
            public Transform transform;
            public Vector3 baseLocalPos;
            public Quaternion baseLocalRot;

            public Vector3 particlePos;
            private Vector3 particleVel;

            public ChainLink prevLink;
            public ChainLink nextLink;

            private float uniqueOffset1;
            private float uniqueOffset2;
            private float uniqueOffset3;
            private float moveScale;

            private float noiseFrequency1;
            private float noiseFrequency2;
            private float noiseFrequency3;

            private Collider[] m_solidColliders;
            private Vector3[] m_restCenters;
            private Vector3[] m_lastCenters;

            private float restVelocityThreshold = 0.003f;

            public float distanceLimit = 0.12f;
            public float gravityScale = 0.8f;
            public float springRate = 0.85f;
            public float damping = 0.6f;
            public float positionScale = 0.2f;

            public bool isKinematic = false;

            public bool useSpring = true;
            public bool useAngleLimit = false;
            public float angleLimitDegrees = 25f;
            public float anchorBlendTime = 0.15f;
            public float motionResponse = 1f;

            // 1 = fully fixed, 0 = free. Lets links ease in and out of the window.
            private float anchorWeight = 0f;

            // Randomized per link in Initialize() so the free links do not move in phase.
            private float dampingJitter = 1f;
            private float springJitter = 1f;

            // How much of the pendulum's displacement this link carries, 0 (rests) to 1 (carries all of it).
            // 0 for the anchors. Only written and read while the chain is running as a pendulum.
            public float swingWeight = 0f;

            public float collisionFraction = 1f;

            public void Initialize()
            {
                baseLocalPos = transform.localPosition;
                baseLocalRot = transform.localRotation;
                ResetParticle();

                uniqueOffset1 = Random.Range(0f, 100f);
                uniqueOffset2 = Random.Range(0f, 100f);
                uniqueOffset3 = Random.Range(0f, 100f);

                noiseFrequency1 = Random.Range(0.6f, 1.2f);
                noiseFrequency2 = Random.Range(0.6f, 1.2f);
                noiseFrequency3 = Random.Range(0.6f, 1.2f);

                moveScale = Random.Range(0.7f, 1f);

                dampingJitter = Random.Range(0.9f, 1.1f);
                springJitter = Random.Range(0.85f, 1.15f);
            }

            // Checks for kinematic
            private bool FullyAnchored
            {
                get { return isKinematic && anchorWeight >= 1f; }
            }

            /// Rest distance to another link, following whichever parent transform
            /// the chamber models are parented under. Falls back to the local
            /// distance if the link has no parent.
            private float IdealDistanceTo(ChainLink other)
            {
                Transform parent = transform.parent;
                if (parent == null)
                    return Vector3.Distance(this.baseLocalPos, other.baseLocalPos);

                return Vector3.Distance(parent.TransformPoint(this.baseLocalPos),
                                        parent.TransformPoint(other.baseLocalPos));
            }

            /// <summary>
            /// Records the link's solid box, sphere and capsule colliders (triggers are left alone) and their
            /// current centres.
            /// </summary>
            public void CacheColliders()
            {
                List<Collider> cols = new List<Collider>();
                List<Vector3> centers = new List<Vector3>();

                foreach (Collider c in transform.GetComponents<Collider>())
                {
                    if (c.isTrigger) continue;
                    BoxCollider box = c as BoxCollider;
                    SphereCollider sphere = c as SphereCollider;
                    CapsuleCollider capsule = c as CapsuleCollider;
                    if (box != null) centers.Add(box.center);
                    else if (sphere != null) centers.Add(sphere.center);
                    else if (capsule != null) centers.Add(capsule.center);
                    else continue;
                    cols.Add(c);
                }

                m_solidColliders = cols.ToArray();
                m_restCenters = centers.ToArray();
                m_lastCenters = centers.ToArray();
            }

            /// <summary>
            /// Stops the link's solid colliders moving with the link. The visual still goes wherever the simulation
            /// wants; only the collider centre is moved back so the collider stays at the rest slot.
            /// </summary>
            public void HoldCollidersAtRest()
            {
                if (m_solidColliders == null || m_solidColliders.Length == 0) return;

                Transform parent = transform.parent;

                for (int i = 0; i < m_solidColliders.Length; i++)
                {
                    Collider c = m_solidColliders[i];
                    if (c == null) continue;

                    // The collider's centre were the link sits with no motion, in local space.
                    Vector3 restLocal = baseLocalPos + baseLocalRot * Vector3.Scale(transform.localScale, m_restCenters[i]);
                    Vector3 restWorld = parent != null ? parent.TransformPoint(restLocal) : restLocal;
                    Vector3 wanted = transform.InverseTransformPoint(restWorld);

                    // Left alone when it is already there, so the gun does not chatter against its own colliders.
                    if ((wanted - m_lastCenters[i]).sqrMagnitude < 1e-12f) continue;

                    m_lastCenters[i] = wanted;

                    BoxCollider box = c as BoxCollider;
                    SphereCollider sphere = c as SphereCollider;
                    CapsuleCollider capsule = c as CapsuleCollider;
                    if (box != null) box.center = wanted;
                    else if (sphere != null) sphere.center = wanted;
                    else if (capsule != null) capsule.center = wanted;
                }
            }

            /// <summary>
            /// Where the link is blended to: 0 swung like every other link, 1 held at its slot (kinematic).
            /// Moved towards that target over AnchorBlendTime instead of changing at once.
            /// </summary>
            public void UpdateAnchor(float deltaTime)
            {
                float target = isKinematic ? 1f : 0f;
                anchorWeight = Mathf.MoveTowards(anchorWeight, target, deltaTime / Mathf.Max(anchorBlendTime, 0.0001f));
            }

            public void ResetParticle()
            {
                particlePos = transform.position;
                particleVel = Vector3.zero;
            }

            public void SetToBasePosition()
            {
                transform.localPosition = baseLocalPos;
                transform.localRotation = baseLocalRot;
                ResetParticle();
            }

            public void SetBasePosition(Vector3 pos, Quaternion rot)
            {
                this.baseLocalPos = pos;
                this.baseLocalRot = rot;

                if (FullyAnchored)
                {
                    this.transform.localPosition = this.baseLocalPos;
                    this.transform.localRotation = this.baseLocalRot;
                    ResetParticle();
                }
            }

            /// <summary>
            /// Performs wiggle simulation for the chambers
            /// </summary>
            /// <param name="deltaTime">Amount of time passed since last call</param>
            /// <param name="movementAmount">Smoothed movement speed of the gun</param>
            /// <param name="advancing">Weather or not the gun is in the process of 'advancing' (one chamber per call)</param>
            public void UpdatePhysics(float deltaTime, float movementAmount, bool advancing)
            {
                if (deltaTime <= 0f) return;

                // Blend between kinematic stuff
                anchorWeight = Mathf.MoveTowards(anchorWeight, isKinematic ? 1f : 0f, deltaTime / Mathf.Max(anchorBlendTime, 0.0001f));

                if (FullyAnchored)
                {
                    transform.localPosition = baseLocalPos;
                    transform.localRotation = baseLocalRot;
                    ResetParticle();
                    return;
                }

                Vector3 currentPos = transform.position;

                // Freeze condition
                bool isStable = movementAmount < 0.001f && !advancing;

                if (isStable && particleVel.magnitude < restVelocityThreshold)
                {
                    transform.localPosition = Vector3.Lerp(transform.localPosition, baseLocalPos, deltaTime * 3f);
                    transform.localRotation = baseLocalRot;
                    particleVel = Vector3.zero;
                    particlePos = transform.position;
                    return;
                }

                Vector3 baseGravity = Physics.gravity * gravityScale;

                Vector3 waggleWind = Vector3.zero;
                if (movementAmount > 0.005f && !advancing)
                {
                    float t = Time.time;
                    float wx = Mathf.PerlinNoise(t * noiseFrequency1 + uniqueOffset1, uniqueOffset2) * 2f - 1f;
                    float wy = Mathf.PerlinNoise(uniqueOffset2, t * noiseFrequency2 + uniqueOffset3) * 2f - 1f;
                    float wz = Mathf.PerlinNoise(uniqueOffset3 + t * noiseFrequency3, t * noiseFrequency1) * 2f - 1f;
                    waggleWind = new Vector3(wx * 0.05f, wy * 0.05f, wz * 0.05f) * moveScale * Mathf.Min(1f, movementAmount * 6f);
                }

                if (!advancing && waggleWind.magnitude < 0.001f)
                {
                    float t = Time.time * 0.3f;
                    waggleWind += new Vector3(
                        Mathf.Sin(t * 1.2f + uniqueOffset1) * 0.006f,
                        Mathf.Cos(t * 0.9f + uniqueOffset2) * 0.006f,
                        Mathf.Sin(t * 0.7f + uniqueOffset3) * 0.006f) * moveScale * 0.1f;
                }

                Vector3 prevPos = particlePos;

                // Motion response rate factored in (to prevent motion stuff at low time scale)
                float effectiveDamping = !advancing ? (damping * dampingJitter) : 0.85f;
                Vector3 acceleration = baseGravity + waggleWind - particleVel * effectiveDamping;

                Vector3 nextVel = particleVel + acceleration * (motionResponse * deltaTime);
                Vector3 nextPos = prevPos + nextVel * deltaTime;

                float effectiveSpringRate = advancing ? 0.95f : ((!isStable) ? (springRate * springJitter) : 0.98f);

                // Spring force starts here
                if (useSpring || advancing || isStable)
                {
                    Vector3 targetPos = this.transform.parent.TransformPoint(this.baseLocalPos);
                    nextPos = Vector3.Lerp(nextPos, targetPos, 1f - Mathf.Exp(-effectiveSpringRate * deltaTime));
                }

                if (useAngleLimit && prevLink != null) nextPos = ClampToAngleCone(nextPos);

                float effectiveLimit = (advancing ? distanceLimit * 0.3f : distanceLimit * moveScale);
                float currentDist = Vector3.Distance(nextPos, currentPos);
                if (currentDist > effectiveLimit)
                {
                    nextPos = currentPos + (nextPos - currentPos).normalized * effectiveLimit;
                }

                particlePos = nextPos;
                particleVel = (particlePos - prevPos) / deltaTime;

                // Settles slight movement when stable
                if (isStable)
                {
                    particleVel *= 0.8f;
                }

                if ((prevLink != null && prevLink.isKinematic) || (nextLink != null && nextLink.isKinematic))
                {
                    EnforceKinematicConnectivity(ref nextPos);
                }
                else
                {
                    EnforceLooseConnectivity(ref nextPos);
                }

                Vector3 relativePos = particlePos - currentPos;
                Vector3 localRelativePos = this.transform.parent.InverseTransformDirection(relativePos);

                float effectiveScale = !advancing ? positionScale * moveScale : positionScale * 0.3f;
                localRelativePos *= effectiveScale;

                Vector3 desiredLocalPos = this.baseLocalPos + localRelativePos;

                // Eases towards the slot while blending into the anchored window
                transform.localPosition = anchorWeight > 0f
                    ? Vector3.Lerp(desiredLocalPos, baseLocalPos, anchorWeight)
                    : desiredLocalPos;
                transform.localRotation = baseLocalRot;
            }

            /// <summary>
            /// Pulls the particle back inside a cone around the straight line from the previous link,
            /// so the links read as segments of one chain instead of scattering like popcorn.
            /// Runs after the spring, so a spring that pulls it towards the wrong direction is caught.
            /// </summary>
            private Vector3 ClampToAngleCone(Vector3 pos)
            {
                Transform parent = transform.parent;
                Vector3 prev = prevLink.transform.position;
                Vector3 restB = parent != null ? parent.TransformPoint(baseLocalPos) : transform.position;

                Vector3 restDir = restB - prev;
                Vector3 posDir = pos - prev;
                float restLen = restDir.magnitude;
                float posLen = posDir.magnitude;
                if (restLen < 0.0001f || posLen < 0.0001f) return pos;

                restDir /= restLen;
                Vector3 wantedDir = posDir / posLen;

                float angle = Vector3.Angle(restDir, wantedDir);
                if (angle <= angleLimitDegrees) return pos;

                Vector3 axis = Vector3.Cross(restDir, wantedDir);
                if (axis.sqrMagnitude < 1e-10f) return pos;

                Vector3 clampedDir = Quaternion.AngleAxis(angleLimitDegrees, axis.normalized) * restDir;
                return prev + clampedDir * posLen;
            }
            private void EnforceLooseConnectivity(ref Vector3 newPos)
            {
                if (prevLink != null && !prevLink.isKinematic)
                {
                    float ideal = IdealDistanceTo(prevLink);
                    Vector3 prevPos = prevLink.transform.position;
                    float currentDist = Vector3.Distance(newPos, prevPos);
                    if (Mathf.Abs(currentDist - ideal) > ideal * 0.6f)
                    {
                        Vector3 dir = (newPos - prevPos).normalized;
                        Vector3 idealPos = prevPos + dir * ideal;
                        newPos = Vector3.Lerp(newPos, idealPos, 0.3f);
                    }
                }

                if (nextLink != null && !nextLink.isKinematic)
                {
                    float ideal = IdealDistanceTo(nextLink);
                    Vector3 nextPos = nextLink.transform.position;
                    float currentDist = Vector3.Distance(newPos, nextPos);
                    if (Mathf.Abs(currentDist - ideal) > ideal * 0.6f)
                    {
                        Vector3 dir = (newPos - nextPos).normalized;
                        Vector3 idealPos = nextPos + dir * ideal;
                        newPos = Vector3.Lerp(newPos, idealPos, 0.3f);
                    }
                }

                particlePos = newPos;
            }

            private void EnforceKinematicConnectivity(ref Vector3 newPos)
            {
                if (prevLink != null && prevLink.isKinematic)
                {
                    float ideal = IdealDistanceTo(prevLink);
                    Vector3 prevPos = prevLink.transform.position;
                    float currentDist = Vector3.Distance(newPos, prevPos);
                    if (Mathf.Abs(currentDist - ideal) > 0.005f)
                    {
                        Vector3 dir = (newPos - prevPos).normalized;
                        Vector3 idealPos = prevPos + dir * ideal;
                        newPos = Vector3.Lerp(newPos, idealPos, 0.95f);
                    }
                }

                if (nextLink != null && nextLink.isKinematic)
                {
                    float ideal = IdealDistanceTo(nextLink);
                    Vector3 nextPos = nextLink.transform.position;
                    float currentDist = Vector3.Distance(newPos, nextPos);
                    if (Mathf.Abs(currentDist - ideal) > 0.005f)
                    {
                        Vector3 dir = (newPos - nextPos).normalized;
                        Vector3 idealPos = nextPos + dir * ideal;
                        newPos = Vector3.Lerp(newPos, idealPos, 0.95f);
                    }
                }

                particlePos = newPos;
            }
        }
    }
}
