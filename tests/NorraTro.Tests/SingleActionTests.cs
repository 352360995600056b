/*
 * Builds a loaded six-shot single-action revolver of a chosen SingleActionRevolver type and checks
 * how rounds leave it once the gate is open: the trigger, the ejector rod or gravity slides the
 * chamber at the gate out over a measured stroke, then the round is released and kept from
 * colliding with the frame for a while. Other tests cover the barrel grip's input, the gate-open
 * cylinder offset and the cylinder axis variant. Saa must run before Ch or Released, and only the
 * modded type gets a barrel grip and ejector rod.
 */
using FistVR;
using GarlaTro.Revolver.SingleAction;
using UnityEngine;
using Xunit;

namespace NorraTro.Tests
{
    public class SingleActionTests : World
    {
        private SingleActionRevolverCylinder m_cyl;
        private FVRFireArmRound m_round;
        private BoxCollider m_frame;
        private SingleActionEjectorRodModded m_rod;
        private SingleActionRevolverBarrelGrip m_grip;

        /// <summary>A six-shot SAA as its prefab holds it (frame collider, cylinder, barrel grip, ejector rod), loaded.</summary>
        private T Saa<T>(bool spent = true, float shroudLength = 0f) where T : SingleActionRevolver
        {
            GameObject root = Make("SAA");
            // Inactive while wired, so the components start up with the cylinder and references in
            // place.
            root.SetActive(false);
            root.AddComponent<Rigidbody>();
            m_frame = root.AddComponent<BoxCollider>();
            m_frame.size = new Vector3(0.03f, 0.12f, 0.3f);
            m_cyl = Cylinder(root.transform, 6, FireArmRoundType.None);
            // An optional shroud mesh on the cylinder moves the rear edge that the stroke is
            // measured to.
            if (shroudLength > 0f) AddMesh(Make("Shroud", m_cyl.transform), new Vector3(0.04f, 0.04f, shroudLength));
            T gun = root.AddComponent<T>();
            gun.Cylinder = m_cyl;
            gun.PoseOverride = Part(root.transform, "PoseOverride");
            // Only modded revolvers get the grip and rod; for other types m_grip and m_rod stay
            // null.
            if (gun is SingleActionRevolverModded modded)
            {
                m_grip = Make("BarrelGrip", root.transform).AddComponent<SingleActionRevolverBarrelGrip>();
                m_grip.PoseOverride = Part(m_grip.transform, "GripPose");
                m_rod = Make("EjectorRod", root.transform).AddComponent<SingleActionEjectorRodModded>();
                m_rod.Revolver = modded;
            }
            root.SetActive(true);
            m_round = RoundPrefab(FireArmRoundType.None);
            // Every chamber gets the same round prefab, spent unless told otherwise.
            Load(m_cyl.Chambers, m_round, spent);
            return gun;
        }

        private FVRFireArmChamber Ch(int i) { return m_cyl.Chambers[i]; }

        /// <summary>
        /// Asserts that exactly one round was spawned and returns it.
        /// </summary>
        private static FVRFireArmRound Released() { return Assert.Single(Spawned.Rounds); }

        [Theory]
        [InlineData(false, 5)]
        [InlineData(true, 4)]
        public void GateOpenTriggerSlidesTheAccessibleRoundOut(bool twoBack, int accessible)
        {
            // With current chamber 0, the gate exposes the chamber one back, 5, or two back, 4,
            // when IsAccessTwoChambersBack is set.
            var gun = Saa<SingleActionRevolverModded>();
            gun.IsAccessTwoChambersBack = twoBack;
            Hand.Grab(gun);
            Trigger(Hand); // gate closed: nothing
            Assert.True(Ch(accessible).IsFull);

            gun.ToggleState(); // the game's own gate input
            Trigger(Hand);
            Frames(3);
            Assert.Equal(1, Logged("SAA PlayAudioEvent MagazineEjectRound"));
            for (int i = 0; i < 6; i++) Assert.Equal(i != accessible, Ch(i).IsFull);
            Assert.True(Released().IsSpent);

            // The log is not cleared, so the count staying at 1 shows the empty chamber gave no
            // second ejection.
            Trigger(Hand); // the chamber is empty now
            Assert.Equal(1, Logged("MagazineEjectRound"));
        }

        [Fact]
        public void EjectorRodEjectsTheAccessibleRound()
        {
            var gun = Saa<SingleActionRevolverModded>();
            gun.ToggleState();
            // The rod ejects chamber 5 through the open gate with no hand holding the gun.
            m_rod.SimpleInteraction(OtherHand);
            Frames(5);
            Assert.False(Ch(5).IsFull);
            Assert.Equal(1, Logged("MagazineEjectRound"));
            Released();
        }

        [Fact]
        public void GravityDropsASpentCaseAndKeepsALiveRound()
        {
            var gun = Saa<SingleActionRevolverModded>();
            Ch(0).SetRound(m_round); // live
            gun.ToggleState();
            // With the muzzle up, the spent case in chamber 5 leaves within one frame and is
            // spawned free after 0.2 s.
            gun.transform.rotation = Quaternion.Euler(-90f, 0f, 0f); // muzzle up
            Frames();
            Assert.False(Ch(5).IsFull);
            Seconds(0.2f);
            Assert.True(Released().IsSpent);

            // Moving to chamber 1 brings chamber 0 to the gate; its live round is expected to stay
            // put over 20 frames.
            gun.AdvanceCylinder(); // the live round's chamber comes to the gate
            Frames(20);
            Assert.True(Ch(0).IsFull);
            Assert.Single(Spawned.Rounds);
        }

        [Fact]
        public void GateOpenOffsetTurnsTheCylinderOnlyWhileOpen()
        {
            var gun = Saa<SingleActionRevolverModded>();
            gun.UseGateOpenOffset = true;
            gun.GateOpenCylinderOffset = 10f;
            gun.m_curChamber = 2;
            Hand.Grab(gun);
            Frames(2);
            // Chamber 2 sits at 2 x 60 = 120 degrees about Z; opening adds the 10 degree offset
            // and closing takes it back.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, 120f), m_cyl.transform.localRotation) < 0.01f);

            gun.ToggleState();
            Frames(5);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, 130f), m_cyl.transform.localRotation) < 0.01f);

            gun.ToggleState();
            Frames();
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, 120f), m_cyl.transform.localRotation) < 0.01f);
        }

        [Fact]
        public void BarrelGripHoldsTheRevolverAndWorksTheGate()
        {
            var gun = Saa<SingleActionRevolverModded>();
            Hand.Grab(m_grip);
            Assert.Same(gun, m_grip.PrimaryObject);
            Assert.Same(gun, Hand.CurrentInteractable);
            Assert.True(gun.IsAltHeld);

            // Held by the grip, touchpad left toggles the gate and right advances the cylinder, so
            // chamber 0 is one back from chamber 1 and the trigger ejects it.
            Touchpad(Hand, Vector2.left);
            Assert.True(gun.m_isStateToggled);
            Assert.Equal(1, Logged("SAA PlayAudioEvent BreachOpen"));
            Touchpad(Hand, Vector2.right);
            Assert.Equal(1, gun.CurChamber);
            Trigger(Hand);
            Frames(3);
            Assert.False(Ch(0).IsFull);
            Released();
            Touchpad(Hand, Vector2.left);
            Assert.False(gun.m_isStateToggled);
            Assert.Equal(1, Logged("SAA PlayAudioEvent BreachClose"));

            // In streamlined mode, B toggles the gate and A advances.
            Hand.IsInStreamlinedMode = true;
            ButtonB(Hand);
            Assert.True(gun.m_isStateToggled);
            ButtonA(Hand);
            Assert.Equal(2, gun.CurChamber);
        }

        [Theory]
        [InlineData(SingleActionCylinderAxis.RotationAxis.X, 1f, 0f, 0f)]
        [InlineData(SingleActionCylinderAxis.RotationAxis.Y, 0f, 1f, 0f)]
        [InlineData(SingleActionCylinderAxis.RotationAxis.Z, 0f, 0f, 1f)]
        public void CylinderAxisTurnsTheCylinderAboutTheChosenAxis(SingleActionCylinderAxis.RotationAxis axis, float x, float y, float z)
        {
            var gun = Saa<SingleActionCylinderAxis>();
            gun.cylinderRotationAxis = axis;
            Vector3 about = new Vector3(x, y, z);
            Hand.Grab(gun);

            // A full cock advances to chamber 1 at 60 degrees, and chamber 4 sits at 240, each
            // about the chosen axis.
            gun.CustomCockHammer(1f);
            Frames(); // held: the base writes the cylinder each frame
            Assert.Equal(1, gun.CurChamber);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(60f, about), m_cyl.transform.localRotation) < 0.01f);

            gun.SetChamberAndRotate(4);
            Frames();
            Assert.Equal(4, gun.CurChamber);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(240f, about), m_cyl.transform.localRotation) < 0.01f);
        }

        // Stroke: from the round's near edge (2 cm behind the chamber) to the far rear edge of the
        // cylinder's meshes (the chambers' proxies ignored), plus the clearance; at most MaxStroke.
        [Theory]
        [InlineData(0.1f, 0.02f + 0.05f + 0.003f)]
        [InlineData(1f, 0.15f)]
        public void Stroke_IsMeasuredFromTheCylinderMeshesAndClampedAtMaxStroke(float shroudLength, float stroke)
        {
            // With a 0.1 m shroud, the rear edge lies half its length behind: 0.02 + 0.05 + 0.003
            // = 0.073 m. A 1 m shroud would measure 0.523 m, clamped to 0.15 with a warning.
            var gun = Saa<SingleActionRevolverModded>(shroudLength: shroudLength);
            gun.ToggleState();
            Hand.Grab(gun);
            Trigger(Hand);
            Frames(4);
            // Thrown at ReleaseSpeed (1 m/s) from the end of the stroke, one frame ahead.
            Assert.Equal(-(stroke + 0.02f), Released().transform.position.z, 4);
            Assert.Equal(stroke == 0.15f ? 1 : 0, Logged("Warning: CylinderSlideEjector: measured stroke"));
        }

        [Fact]
        public void Stroke_LeavesOutAnEarlierRoundStillSlidingOut()
        {
            var gun = Saa<SingleActionRevolverModded>();
            gun.ToggleState();
            Hand.Grab(gun);
            Trigger(Hand); // the first round is part way out
            // Advancing while the first round is still sliding puts chamber 0 at the gate for the
            // second trigger pull.
            gun.AdvanceCylinder();
            Trigger(Hand);
            Frames(5);
            // Both travel the cylinder mesh's stroke: 2 cm round + 2 cm to its rear edge + clearance.
            Assert.Equal(2, Spawned.Rounds.Count);
            Assert.All(Spawned.Rounds, r => Assert.Equal(-(0.043f + 0.02f), r.transform.position.z, 4));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Release_FiresASpentRoundAndGhostsItFromTheGunForGhostTime(bool spent)
        {
            var gun = Saa<SingleActionRevolverModded>(spent);
            gun.ToggleState();
            Hand.Grab(gun);
            Trigger(Hand);
            Frames(3); // released this frame
            FVRFireArmRound round = Released();
            Collider col = round.GetComponent<Collider>();
            // The round keeps its spent state, counts kills exactly when spent, and has its
            // depenetration speed capped at 1.
            Assert.Equal(spent, round.IsSpent);
            Assert.Equal(spent, round.IsKillCounting);
            Assert.Equal(1f, round.RootRigidbody.maxDepenetrationVelocity);
            Assert.True(Physics.GetIgnoreCollision(col, m_frame));

            // The ignore against the frame collider still holds 0.38 s after release and is gone
            // two frames later, bracketing the ghost time.
            Seconds(0.38f);
            Assert.True(Physics.GetIgnoreCollision(col, m_frame));
            Frames(2);
            Assert.False(Physics.GetIgnoreCollision(col, m_frame));
        }

        [Theory]
        [InlineData(25f, false)]
        [InlineData(35f, true)]
        public void Gravity_SlidesOnlyPastTheMinimumTilt(float tilt, bool slides)
        {
            var gun = Saa<SingleActionRevolverModded>();
            gun.ToggleState();
            // Pitching the muzzle up 25 degrees leaves the case in, while 35 lets it slide, so the
            // minimum tilt lies between them.
            gun.transform.rotation = Quaternion.Euler(-tilt, 0f, 0f);
            Frames();
            Assert.Equal(slides, !Ch(5).IsFull);
        }

        [Fact]
        public void Gravity_StalledSlideGoesBackIntoTheEmptyChamber()
        {
            var gun = Saa<SingleActionRevolverModded>();
            gun.ToggleState();
            gun.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            Frames(2);
            Assert.False(Ch(5).IsFull);

            // Tilting rear up mid-slide sends the case back: the same round object returns spent
            // with its proxy mesh, and nothing is spawned.
            gun.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // rear up: the case stalls
            Frames(3);
            Assert.True(Ch(5).IsFull);
            Assert.True(Ch(5).IsSpent);
            Assert.Same(m_round, Ch(5).GetRound());
            Assert.NotNull(Ch(5).ProxyMesh.sharedMesh);
            Assert.Empty(Spawned.Rounds);
        }
    }
}
