/*
 * Drives a Schofield break-top revolver through cocking, firing, fanning, spinning, breaking open,
 * ejecting and closing. Build wires the gun as its prefab holds it, with the barrel on a
 * HingeJoint to the frame's Rigidbody and a foregrip sharing that hinge, then grabs it, so it must
 * run before every helper. Swing stands in for physics by writing the barrel's rotation directly,
 * one frame per increment, so the step size sets the swing speed the ejection code reads. Results
 * are read from logged events, spawned rounds, chamber state and the components left on the
 * barrel.
 */
using System.Collections.Generic;
using FistVR;
using GarlaTro.Revolver.Schofield;
using UnityEngine;
using Xunit;

namespace NorraTro.Tests
{
    public class SchofieldTests : World
    {
        // The barrel's prefab pose under the frame, yawed a little so a weld that only zeroes it shows.
        private static readonly Vector3 RestPos = new Vector3(0f, 0.03f, 0.02f);
        /// <summary>
        /// Swing builds every barrel pose as this rotation times a pitch about X, so the 4 degree
        /// yaw survives a swing, and only a weld that restores the cached rotation brings the pose
        /// back exactly.
        /// </summary>
        private static readonly Quaternion RestRot = Quaternion.Euler(0f, 4f, 0f);
        private static readonly Vector2 Up = new Vector2(0f, 1f);
        private static readonly Vector2 Down = new Vector2(0f, -1f);

        private Schofield m_gun;
        private GameObject m_barrel;
        private SchofieldForegrip m_grip;
        private SingleActionRevolverCylinder m_cylinder;
        private Rigidbody m_frameRb;

        /// <summary>The Schofield as its prefab holds it, spawned and held by Hand (the barrel welded on the first step).</summary>
        private void Build(bool transferBar = true)
        {
            GameObject root = Make("Schofield");
            // Kept inactive while components and references are assigned, so the components' Awake
            // runs only once the gun is activated fully wired.
            root.SetActive(false);
            m_frameRb = root.AddComponent<Rigidbody>();
            m_gun = root.AddComponent<Schofield>();

            m_barrel = Make("Barrel", root.transform);
            m_barrel.transform.localPosition = RestPos;
            m_barrel.transform.localRotation = RestRot;
            // These distinctive rigidbody values let RemadeJointKeepsCachedSettingsWithHingeLimit
            // check that the joint rebuilt on opening copies them.
            Rigidbody rb = m_barrel.AddComponent<Rigidbody>();
            rb.mass = 0.4f;
            rb.drag = 0.3f;
            rb.angularDrag = 0.2f;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.constraints = RigidbodyConstraints.FreezePosition;
            HingeJoint hinge = m_barrel.AddComponent<HingeJoint>();
            hinge.axis = Vector3.right;
            hinge.anchor = new Vector3(0f, -0.01f, -0.03f);
            hinge.autoConfigureConnectedAnchor = false;
            hinge.connectedAnchor = new Vector3(0f, 0.02f, -0.01f);
            hinge.connectedBody = m_frameRb;
            hinge.useLimits = true;
            // A remade joint is expected to carry HingeLimit, 70, as its max instead of this 10.
            hinge.limits = new JointLimits { min = -1f, max = 10f, bounciness = 0.2f };
            hinge.useSpring = true;
            hinge.spring = new JointSpring { spring = 2f, damper = 0.5f, targetPosition = 0f };
            hinge.useMotor = true;
            hinge.motor = new JointMotor { targetVelocity = 3f, force = 4f };

            // Parented to the barrel, so the cylinder swings with it.
            m_cylinder = Cylinder(m_barrel.transform, 6, FireArmRoundType.None);
            m_gun.Cylinder = m_cylinder;
            m_gun.Hinge = hinge;
            m_gun.HingeLimit = 70f;
            m_gun.HingeEjectLimit = 60f;
            m_gun.EjectorStartAngle = 45f;
            m_gun.Ejector = Part(m_cylinder.transform, "Ejector");
            m_gun.EjectorRange = new Vector2(0f, 0.01f);
            m_gun.EjectSpeed = 4f;
            // With these values the asserts expect no ejection below 100 deg/s, then a fraction of
            // EjectSpeed rising linearly from 0.2 to 0.6 over the next 200 deg/s: 300 deg/s gives
            // 0.6, a 2.4 m/s throw.
            m_gun.MinEjectVelocity = 100f;
            m_gun.EjectForceRange = 200f;
            m_gun.MinEjectForce = 0.2f;
            m_gun.MaxEjectForce = 0.6f;
            m_gun.Latch = Part(root.transform, "Latch");
            m_gun.RevolverMuzzle = Part(m_barrel.transform, "Muzzle");
            m_gun.Hammer = Part(root.transform, "Hammer");
            m_gun.Trigger = Part(root.transform, "Trigger");
            m_gun.PoseSpinHolder = Part(root.transform, "PoseSpinHolder");
            m_gun.PoseOverride = Part(m_gun.PoseSpinHolder, "Pose");
            m_gun.HammerFanDir = Part(root.transform, "HammerFanDir");
            m_gun.HammerFanDir.localPosition = new Vector3(0f, 0.05f, -0.06f);
            // Only the hard-hit test turns the transfer bar off; with it off, a hard knock is
            // expected to fire an uncocked chamber.
            m_gun.HasTransferBarSafety = transferBar;

            m_grip = m_barrel.AddComponent<SchofieldForegrip>();
            m_grip.BreakBase = Part(root.transform, "BreakBase");
            m_grip.Hinge = hinge;
            m_grip.PrimaryObject = m_gun;

            root.SetActive(true);
            Hand.Grab(m_gun);
            Frames();
        }

        /// <summary>
        /// Fills all six chambers with live rounds; with spentHalf, chambers 0 to 2 are live and 3
        /// to 5 spent, which EjectForceScalesWithSwingSpeed uses to check the 1.1 factor for spent
        /// cases.
        /// </summary>
        private void LoadAll(bool spentHalf = false)
        {
            FVRFireArmChamber[] ch = m_cylinder.Chambers;
            Load(spentHalf ? new[] { ch[0], ch[1], ch[2] } : ch, RoundPrefab(FireArmRoundType.None));
            if (spentHalf) Load(new[] { ch[3], ch[4], ch[5] }, RoundPrefab(FireArmRoundType.None), true);
        }

        /// <summary>
        /// Pulls the touchpad down and waits 0.4 s for the hammer; afterwards the tests expect it
        /// at Hammer_Rot_Cocked with the cylinder advanced one chamber.
        /// </summary>
        private void Cock()
        {
            Touchpad(Hand, Down);
            Seconds(0.4f);
        }

        /// <summary>Turns the barrel about its hinge, as the physics engine would, one fixed step per increment.</summary>
        private void Swing(float from, float to, float step)
        {
            // Steps of at most step degrees; the 1e-4 keeps float error from adding a step when
            // the span is an exact multiple. 0 to 65 at 5 gives 13 frames, 20 to -0.5 at 30 gives
            // 1, and equal from and to give none.
            int n = (int)System.Math.Ceiling(System.Math.Abs(to - from) / step - 1e-4);
            for (int i = 1; i <= n; i++)
            {
                // Interpolated from the start angle rather than accumulated, so the last step
                // lands exactly on to. Each step is one frame, so 2.5 degrees per step reads as
                // 125 deg/s in the ejection tests.
                m_barrel.transform.localRotation = RestRot * Quaternion.Euler(from + (to - from) * i / n, 0f, 0f);
                Frames();
            }
        }

        /// <summary>Latch held (touchpad up), barrel swung to the angle, latch let go.</summary>
        private void Open(float to, float step = 5f)
        {
            // The press edge (TouchpadDown) lasts one frame to trip the latch, while
            // TouchpadPressed stays on through the swing.
            Hand.Input.TouchpadAxes = Up;
            Hand.Input.TouchpadPressed = true;
            Hand.Input.TouchpadDown = true;
            Frames();
            Hand.Input.TouchpadDown = false;
            Swing(0f, to, step);
            Hand.Input.TouchpadPressed = false;
            Frames();
        }

        [Fact]
        public void CockFireClickFanAndSpin()
        {
            Build();
            LoadAll();

            // Cocking turns the cylinder from chamber 0 to chamber 1, so chamber 1 is the one that
            // fires.
            Cock();
            Assert.Equal(1, Logged("PlayAudioEvent Prefire"));
            Assert.Equal(m_gun.Hammer_Rot_Cocked, m_gun.Hammer.localEulerAngles.x, 2);
            Assert.True(Quaternion.Angle(m_cylinder.GetLocalRotationFromCylinder(1), m_cylinder.transform.localRotation) < 0.1f);
            Trigger(Hand);
            Assert.Equal(1, Logged("Fire Chamber1"));
            Assert.Equal(1, Logged("Recoil twoHand=False"));
            Assert.Equal(1, Logged("PlayAudioGunShot"));
            Assert.True(m_cylinder.Chambers[1].IsSpent);

            // An empty chamber only clicks.
            m_cylinder.Chambers[2].SetRound(null);
            ClearLog();
            Cock();
            Trigger(Hand);
            Assert.Equal(1, Logged("PlayAudioEvent HammerHit"));
            Assert.Equal(0, Logged("Fire "));

            // Fanning: the other hand swept past the hammer along HammerFanDir.
            OtherHand.transform.position = m_gun.HammerFanDir.position;
            // A 2 m/s sweep along HammerFanDir over 0.3 s is expected to cock the hammer and bring
            // chamber 3 under it.
            OtherHand.Input.VelLinearWorld = m_gun.HammerFanDir.forward * 2f;
            Seconds(0.3f);
            OtherHand.Input.VelLinearWorld = Vector3.zero;
            Trigger(Hand);
            Assert.Equal(1, Logged("Fire Chamber3"));

            // Spinning: touchpad up while it can't unlatch (held since the grab).
            Hand.Release();
            Hand.Input.TouchpadAxes = Up;
            Hand.Input.TouchpadPressed = true;
            Hand.Grab(m_gun);
            Hand.Input.VelLinearLocal = Vector3.up;
            Frames(5);
            Assert.False(m_gun.IsBreakOpen);
            Assert.NotEqual(0f, m_gun.PoseSpinHolder.localEulerAngles.x);
        }

        [Fact]
        public void BreakOpenEjectsAndClosesWelded()
        {
            Build();
            LoadAll();
            Touchpad(Hand, Up);
            Assert.True(m_gun.IsBreakOpen);
            Assert.All(m_cylinder.Chambers, c => Assert.True(c.IsAccessible));
            Assert.NotNull(m_barrel.GetComponent<HingeJoint>());

            // The latch stays held through the swing; passing HingeEjectLimit at 5 degrees per
            // frame ejects all six rounds.
            Hand.Input.TouchpadPressed = true;
            Swing(0f, 65f, 5f);
            Hand.Input.TouchpadPressed = false;
            Assert.Equal(6, Spawned.Rounds.Count);
            Assert.All(m_cylinder.Chambers, c => Assert.False(c.IsFull));

            // Swinging back to 3 degrees plus one more frame closes and welds the barrel: joint
            // and rigidbody are removed and the chambers sealed.
            Swing(65f, 3f, 5f);
            Frames();
            Assert.False(m_gun.IsBreakOpen);
            Assert.Equal(1, Logged("PlayAudioEvent StockClosed"));
            Assert.Null(m_barrel.GetComponent<HingeJoint>());
            Assert.Null(m_barrel.GetComponent<Rigidbody>());
            Assert.All(m_cylinder.Chambers, c => Assert.False(c.IsAccessible));

            Open(20f); // shut in one step, settling a little below zero: it closes too
            // 20.5 degrees within a 30 degree step is a single frame, landing at -0.5, just under
            // the closed angle.
            Swing(20f, -0.5f, 30f);
            Frames();
            Assert.False(m_gun.IsBreakOpen);
        }

        [Fact]
        public void ForegripOpensSpringsAndRestores()
        {
            Build();
            Assert.Same(m_grip, m_gun.ForegripRef);
            OtherHand.Grab(m_grip);
            Assert.Same(m_grip, m_gun.AltGrip);

            // The hand sits 10 cm below and 10 cm along +Z from the barrel with its latch pressed;
            // two frames are enough to open the break.
            OtherHand.Input.Pos = m_barrel.transform.position + new Vector3(0f, -0.1f, 0.1f);
            OtherHand.Input.TouchpadAxes = Up;
            OtherHand.Input.TouchpadPressed = true;
            Frames(2);
            Assert.True(m_gun.IsBreakOpen);
            Assert.Same(m_gun.Hinge, m_grip.Hinge);
            Assert.Equal(45f, m_grip.Hinge.spring.targetPosition, 2);
            Assert.Equal(10f, m_grip.Hinge.spring.spring);

            // Release restores the spring, damper and target that Build gave the hinge.
            OtherHand.Release();
            Assert.Equal(2f, m_gun.Hinge.spring.spring);
            Assert.Equal(0.5f, m_gun.Hinge.spring.damper);
            Assert.Equal(0f, m_gun.Hinge.spring.targetPosition);

            // Let go with its latch still pressed: the break closes when swung shut.
            Swing(30f, 3f, 5f);
            Frames();
            Assert.False(m_gun.IsBreakOpen);
        }

        [Fact]
        public void HardHitFiresLoadedUncockedChamberWithoutTransferBar()
        {
            Build(transferBar: false);
            LoadAll();
            Collider ground = Make("Ground").AddComponent<BoxCollider>();

            // A vertical impact of 1 fires nothing; one of 3 fires chamber 0, the uncocked chamber
            // under the hammer, because the transfer bar is off.
            m_gun.OnCollisionEnter(new Collision(ground, new Vector3(0f, 1f, 0f)));
            Assert.Equal(0, Logged("Fire "));
            m_gun.OnCollisionEnter(new Collision(ground, new Vector3(0f, 3f, 0f)));
            Assert.Equal(1, Logged("Fire Chamber0"));
        }

        [Fact]
        public void WeldedBarrelSnapsBackToItsCachedPose()
        {
            Build();
            Frames();
            Assert.Null(m_barrel.GetComponent<Rigidbody>());
            Assert.Equal(RestPos, m_barrel.transform.localPosition);
            Assert.True(Quaternion.Angle(RestRot, m_barrel.transform.localRotation) < 0.01f);

            Open(20f);
            // Offsets the barrel while it is free, so the close has to restore the cached RestPos
            // rather than keep where the barrel ended.
            m_barrel.transform.localPosition += new Vector3(0.005f, -0.003f, 0f); // physics drift
            Swing(20f, 3f, 5f);
            Frames();
            Assert.False(m_gun.IsBreakOpen);
            Assert.Same(m_gun.transform, m_barrel.transform.parent);
            Assert.True(Vector3.Distance(RestPos, m_barrel.transform.localPosition) < 1e-5f);
            Assert.True(Quaternion.Angle(RestRot, m_barrel.transform.localRotation) < 0.01f);
        }

        [Fact]
        public void RemadeJointKeepsCachedSettingsWithHingeLimit()
        {
            Build();
            Touchpad(Hand, Up);

            // Opening rebuilds the rigidbody and joint on the barrel; every value Build set is
            // expected back except the limit max, which takes HingeLimit, and the joint starts at
            // 0 degrees.
            HingeJoint hj = m_barrel.GetComponent<HingeJoint>();
            Rigidbody rb = m_barrel.GetComponent<Rigidbody>();
            Assert.Same(m_gun.Hinge, hj);
            Assert.Equal(0.4f, rb.mass);
            Assert.Equal(0.3f, rb.drag);
            Assert.Equal(0.2f, rb.angularDrag);
            Assert.False(rb.useGravity);
            Assert.Equal(RigidbodyInterpolation.Interpolate, rb.interpolation);
            Assert.Equal(CollisionDetectionMode.ContinuousDynamic, rb.collisionDetectionMode);
            Assert.Equal(RigidbodyConstraints.FreezePosition, rb.constraints);

            Assert.Equal(Vector3.right, hj.axis);
            Assert.Equal(new Vector3(0f, -0.01f, -0.03f), hj.anchor);
            Assert.False(hj.autoConfigureConnectedAnchor);
            Assert.Equal(new Vector3(0f, 0.02f, -0.01f), hj.connectedAnchor);
            Assert.Same(m_frameRb, hj.connectedBody);
            Assert.True(hj.useLimits);
            Assert.Equal(-1f, hj.limits.min);
            Assert.Equal(70f, hj.limits.max);
            Assert.Equal(0.2f, hj.limits.bounciness);
            Assert.True(hj.useSpring);
            Assert.Equal(2f, hj.spring.spring);
            Assert.True(hj.useMotor);
            Assert.Equal(4f, hj.motor.force);
            Assert.Equal(0f, hj.angle, 3);
        }

        // MinEjectVelocity 100 deg/s over a range of 200, force 0.2..0.6 of EjectSpeed 4; spent cases 1.1 times.
        [Theory]
        [InlineData(2.5f, 0.25f)]   // 125 deg/s
        [InlineData(10f, 0.6f)]     // 500 deg/s: clamped to MaxEjectForce
        [InlineData(1.5f, 0f)]      // 75 deg/s: below MinEjectVelocity, nothing pops
        public void EjectForceScalesWithSwingSpeed(float degPerStep, float force)
        {
            Build();
            LoadAll(spentHalf: true);
            // The first 10 degrees go slowly; clearing the log afterwards means the one BreachOpen
            // counted comes from the measured swing.
            Open(10f);
            ClearLog();
            Swing(10f, 65f, degPerStep);
            Assert.Equal(1, Logged("PlayAudioEvent BreachOpen"));

            List<FVRFireArmRound> rounds = Spawned.Rounds;
            Assert.Equal(force > 0f ? 6 : 0, rounds.Count);
            Assert.All(m_cylinder.Chambers, c => Assert.Equal(force == 0f, c.IsFull));
            foreach (FVRFireArmRound round in rounds)
            {
                // At 2.5 degrees per step, live rounds leave at 4 x 0.25 = 1 m/s and spent cases
                // at 1.1 m/s.
                float expected = 4f * force * (round.IsSpent ? 1.1f : 1f);
                Assert.Equal(expected, round.GetComponent<Rigidbody>().velocity.magnitude, 3);
            }
        }

        // Swung at 250 deg/s with the foregrip's hand 10 cm from the hinge at 0.3 m/s: 172 deg/s counts.
        [Fact]
        public void ForegripHandSpeedCountsInDegreesPerSecondAboutTheHinge()
        {
            Build();
            LoadAll();
            OtherHand.Grab(m_grip);
            OtherHand.Input.Pos = m_barrel.transform.position + new Vector3(0f, -0.1f, 0f);
            OtherHand.Input.VelLinearWorld = new Vector3(0f, 0f, 0.3f);
            OtherHand.Input.TouchpadAxes = Up;
            OtherHand.Input.TouchpadPressed = true;
            Frames(2);
            Swing(0f, 65f, 5f);

            Assert.Equal(6, Spawned.Rounds.Count);
            // 0.3 / 0.1 = 3 rad/s, about 171.9 deg/s, giving 0.2 + 0.4 x 71.9 / 200 ≈ 0.344 and
            // 1.375 m/s; the barrel's own 250 deg/s would have given 2 m/s.
            float force = 0.2f + 0.4f * (0.3f / 0.1f * Mathf.Rad2Deg - 100f) / 200f;
            Assert.All(Spawned.Rounds, r => Assert.Equal(4f * force, r.GetComponent<Rigidbody>().velocity.magnitude, 3));
        }

        [Fact]
        public void CockedHammerStaysCockedThroughABreak()
        {
            Build();
            LoadAll();
            Cock();
            Open(30f);
            // Closing the break is expected to leave the hammer cocked and chamber 1 still under
            // it.
            Swing(30f, 3f, 5f);
            Frames();
            Assert.False(m_gun.IsBreakOpen);
            Assert.Equal(m_gun.Hammer_Rot_Cocked, m_gun.Hammer.localEulerAngles.x, 2);

            Trigger(Hand);
            Assert.Equal(1, Logged("Fire Chamber1"));
        }
    }
}
