/*
 * Exercises a two-mode gun whose cylinder fires rounds of type R and whose hinged barrel holds one
 * chamber of type S. The tests cover cocking, firing, the loading gate, the mode toggle, breaking
 * open and re-welding the barrel, the foregrip, and quickbelt filtering of chambers. Build
 * assembles the gun inactive in its prefab layout, activates it, places it in Hand and runs two
 * frames, storing gun, grip, barrel, the original hinge, one round and one shell in fields that
 * every test reads. The barrel is turned by setting its local rotation directly rather than
 * through joint physics.
 */
using FistVR;
using GarlaTro.Revolver.Lemat;
using UnityEngine;
using Xunit;

namespace NorraTro.Tests
{
    public class LematTests : World
    {
        /// <summary>
        /// R is the gun's starting RoundType and the cylinder's chamber type; S is the shotgun
        /// chamber's type. The tests expect RoundType to swap between the two.
        /// </summary>
        const FireArmRoundType R = (FireArmRoundType)3;
        const FireArmRoundType S = (FireArmRoundType)21;

        Lemat gun;
        LematForegrip grip;
        GameObject barrel;
        /// <summary>
        /// Kept so tests can show that opening the break builds a new joint instead of reusing this
        /// one.
        /// </summary>
        HingeJoint prefabHinge;
        FVRFireArmRound round, shell;

        static readonly Vector2 Up = new Vector2(0f, 1f), Down = new Vector2(0f, -1f), Left = new Vector2(-1f, 0f), Right = new Vector2(1f, 0f);

        // The LeMat as its prefab holds it, held in Hand and let settle (the barrel is welded on the first FixedUpdate).
        void Build()
        {
            GameObject root = Make("Lemat");
            root.SetActive(false);
            Rigidbody rootRb = root.AddComponent<Rigidbody>();
            gun = root.AddComponent<Lemat>();
            gun.RoundType = R;
            gun.Cylinder = Cylinder(root.transform, 6, R);
            gun.Cylinder.transform.localPosition = new Vector3(0f, 0.02f, 0f);

            barrel = Make("ShotgunBarrel", root.transform);
            barrel.transform.localPosition = new Vector3(0f, -0.01f, 0.02f);
            barrel.AddComponent<Rigidbody>();
            prefabHinge = barrel.AddComponent<HingeJoint>();
            prefabHinge.connectedBody = rootRb;
            prefabHinge.useLimits = true;
            // Limits of 0..45 degrees and a spring of 2, damper 0.5; the foregrip test expects the
            // spring to return to 2 after its hand lets go.
            prefabHinge.limits = new JointLimits { min = 0f, max = 45f };
            prefabHinge.useSpring = true;
            prefabHinge.spring = new JointSpring { spring = 2f, damper = 0.5f };
            // Both fields start on the same joint; after opening, the tests expect gun.hinge,
            // gun.Hinge and grip.Hinge to share the new joint.
            gun.hinge = prefabHinge;
            gun.Hinge = prefabHinge;
            gun.ShotgunChamber = Chamber(barrel.transform, "ShotgunChamber", S, Vector3.zero);
            gun.ShotgunMuzzle = Part(barrel.transform, "ShotgunMuzzle");
            // Separate revolver and shotgun ejection values; the break test checks that a popped
            // shell uses the shotgun pair (-0.05, -3), not -0.06 and -2.5.
            gun.EjectOffset = -0.06f;
            gun.EjectSpeed = -2.5f;
            gun.ShotgunEjectOffset = -0.05f;
            gun.ShotgunEjectSpeed = -3f;
            // Naming the profile lets shotgun shots be told apart in the Recoil log from revolver
            // shots, which log profile=default.
            gun.ShotgunRecoilProfile = new FVRFireArmRecoilProfile { name = "ShotgunRecoil" };

            grip = Make("Foregrip", barrel.transform).AddComponent<LematForegrip>();
            grip.Hinge = prefabHinge;
            grip.BreakBase = Part(root.transform, "BreakBase");
            grip.PrimaryObject = gun;

            gun.RevolverMuzzle = Part(root.transform, "RevolverMuzzle");
            gun.FireSelectorPin = Part(root.transform, "FireSelectorPin");
            gun.LoadingGate = Part(root.transform, "LoadingGate");
            gun.Hammer = Part(root.transform, "Hammer");
            gun.Trigger = Part(root.transform, "Trigger");
            gun.PoseOverride = Part(root.transform, "PoseOverride");
            gun.Pose_Main = Part(root.transform, "Pose_Main");
            gun.Pose_Toggled = Part(root.transform, "Pose_Toggled");
            gun.Pose_Toggled.localPosition = new Vector3(0.03f, 0f, 0f);
            gun.PoseSpinHolder = Part(root.transform, "PoseSpinHolder");
            gun.HammerFanDir = Part(root.transform, "HammerFanDir");

            round = RoundPrefab(R);
            shell = RoundPrefab(S);

            root.SetActive(true);
            Hand.Grab(gun);
            Frames(2);
        }

        FVRFireArmChamber Ch(int i) { return gun.Cylinder.Chambers[i]; }

        /// <summary>
        /// Down with the hammer down cocks it; 0.3 s lets the cock finish.
        /// </summary>
        void Cock(FVRViveHand hand) { Touchpad(hand, Down); Seconds(0.3f); }

        /// <summary>
        /// Cocks, then presses Down again with the hammer back, which flips the mode. Each call
        /// flips it, so a second call returns to revolver mode.
        /// </summary>
        void ToShotgun() { Cock(Hand); Touchpad(Hand, Down); Frames(); }

        // The latch held (touchpad pressed up) on a hand while the barrel is turned as the physics engine would.
        void HoldLatch(FVRViveHand hand, bool held)
        {
            hand.Input.TouchpadAxes = Up;
            hand.Input.TouchpadPressed = held;
            Frames();
        }

        /// <summary>
        /// 20 degrees exposes the shotgun chamber, 35 passes the point where a spent shell pops,
        /// and 0 or -0.5 closes the barrel; two frames let the gun react.
        /// </summary>
        void TurnBarrel(float degrees) { barrel.transform.localRotation = Quaternion.Euler(degrees, 0f, 0f); Frames(2); }

        void OpenWithForegrip()
        {
            OtherHand.Grab(grip);
            HoldLatch(OtherHand, true);
        }

        [Fact]
        public void RevolverMode_CocksFiresOpensGateAdvancesAndEjects()
        {
            Build();
            Load(gun.Cylinder.Chambers, round);

            // Cocking turns the cylinder first, so the first shot is chamber 1, logged as a
            // one-hand shot with the default profile.
            Cock(Hand);
            Trigger(Hand);
            Assert.Equal(1, Logged("Lemat Fire Chamber1"));
            Assert.Equal(1, Logged("Recoil twoHand=False profile=default"));
            Assert.True(Ch(1).IsSpent);

            Touchpad(Hand, Left);
            // With the gate open this hammer rests at 15 degrees about local x.
            Assert.Equal(15f, gun.Hammer.localEulerAngles.x, 2);
            Assert.Equal(gun.Pose_Toggled.localPosition, gun.PoseOverride.localPosition);
            Assert.True(Ch(0).IsAccessible);

            // With the gate open the trigger ejects chamber 0's live round, so the single loose
            // round is not spent.
            Trigger(Hand);
            Seconds(0.2f);
            Assert.False(Ch(0).IsFull);
            Assert.False(Assert.Single(Spawned.Rounds).IsSpent);

            // Advanced to the fired chamber; muzzle up, its case slides out under gravity.
            Touchpad(Hand, Right);
            Assert.True(Ch(1).IsAccessible);
            gun.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            Seconds(0.5f);
            Assert.False(Ch(1).IsFull);
            Assert.Equal(2, Spawned.Rounds.Count);
            Assert.True(Spawned.Rounds[1].IsSpent);
        }

        [Fact]
        public void ShotgunMode_TogglesFiresWithItsProfileAndTogglesBack()
        {
            Build();
            gun.ShotgunChamber.SetRound(shell);

            // One second lets the mode change settle; afterwards RoundType is S and the selector
            // pin stands at 90.
            ToShotgun();
            Seconds(1f);
            Assert.Equal(Lemat.FireMode.Shotgun, gun.CurrentMode);
            Assert.Equal(S, gun.RoundType);
            Assert.Equal(90f, gun.FireSelectorPin.localEulerAngles.x, 0);

            Trigger(Hand);
            Assert.Equal(1, Logged("Lemat Fire ShotgunChamber"));
            Assert.Equal(1, Logged("profile=ShotgunRecoil"));

            // After the shot the hammer is down, so the helper recocks before flipping back to
            // revolver mode, R and a pin at 0.
            ToShotgun();
            Seconds(1f);
            Assert.Equal(Lemat.FireMode.Revolver, gun.CurrentMode);
            Assert.Equal(R, gun.RoundType);
            Assert.Equal(0f, gun.FireSelectorPin.localEulerAngles.x, 0);
        }

        [Fact]
        public void Break_LatchOpensOnFreshHinge_PopsSpentShellPastLimit_ClosingWelds()
        {
            Build();
            gun.ShotgunChamber.SetRound(shell);
            // The shell is fired before breaking open so that the shell popped at 35 degrees is
            // spent.
            gun.ShotgunChamber.Fire();
            ToShotgun();

            HoldLatch(Hand, true);
            Assert.True(gun.m_isShotgunOpen);
            Assert.NotNull(gun.hinge);
            Assert.NotSame(prefabHinge, gun.hinge);
            // The new joint sits on the barrel's rigidbody.
            Assert.Same(barrel.GetComponent<Rigidbody>(), gun.hinge.gameObject.GetComponent<Rigidbody>());

            TurnBarrel(20f);
            Assert.True(gun.ShotgunChamber.IsAccessible);
            Assert.True(gun.ShotgunChamber.IsFull);
            TurnBarrel(35f);
            Assert.False(gun.ShotgunChamber.IsFull);
            FVRFireArmRound popped = Assert.Single(Spawned.Rounds);
            Assert.True(popped.IsSpent);
            Transform ch = gun.ShotgunChamber.transform; // thrown by the Shotgun Ejection fields
            Assert.True(Vector3.Distance(ch.position + ch.forward * -0.05f, popped.transform.position) < 1e-5f);
            Assert.True(Vector3.Distance(ch.forward * -3f, popped.GetComponent<Rigidbody>().velocity) < 1e-4f);

            // Letting go of the latch at 35 degrees leaves the barrel open.
            HoldLatch(Hand, false);
            Assert.True(gun.m_isShotgunOpen);
            // Closing removes the joint and the barrel's rigidbody and puts the barrel back under
            // the gun's transform, which is the weld.
            TurnBarrel(0f);
            Assert.False(gun.m_isShotgunOpen);
            Assert.Null(gun.hinge);
            Assert.Null(barrel.GetComponent<Rigidbody>());
            Assert.Same(gun.transform, barrel.transform.parent);
            Assert.Equal(1, Logged("PlayAudioEvent StockClosed"));

            HoldLatch(Hand, true); // settling a little below zero closes it too
            TurnBarrel(20f);
            HoldLatch(Hand, false);
            TurnBarrel(-0.5f);
            Assert.False(gun.m_isShotgunOpen);
        }

        [Fact]
        public void QuickbeltFilter_NarrowsChambersToTheHoveredRoundAndBringsThemBack()
        {
            Build();
            // A slot in OtherHand holding a shell narrows the loadable chambers to the shotgun
            // chamber alone.
            OtherHand.CurrentHoveredQuickbeltSlot = Make("Slot").AddComponent<FVRQuickBeltSlot>();
            OtherHand.CurrentHoveredQuickbeltSlot.HeldObject = shell;
            Frames();
            Assert.Equal(new[] { gun.ShotgunChamber }, gun.FChambers);
            Assert.Equal(S, gun.RoundType);

            OtherHand.CurrentHoveredQuickbeltSlot = null;
            Frames();
            // Six cylinder chambers plus the shotgun chamber make seven.
            Assert.Equal(7, gun.FChambers.Count);
            Assert.Equal(R, gun.RoundType);
        }

        [Fact]
        public void Foregrip_RegistersReportsItsLatchAndFollowsTheRemadeHinge()
        {
            Build();
            Assert.Same(grip, gun.ForegripRef);

            OpenWithForegrip();
            Assert.True(gun.foregripLatch);
            Assert.True(gun.m_isShotgunOpen);
            Assert.NotNull(gun.hinge);
            Assert.NotSame(prefabHinge, gun.hinge);
            Assert.Same(gun.hinge, gun.Hinge);
            Assert.Same(gun.hinge, grip.Hinge);
            Assert.Same(barrel.GetComponent<Rigidbody>(), grip.RB);

            // Held, it springs the hinge towards the hand; let go, the latch clears and the spring is restored.
            OtherHand.Input.Pos = barrel.transform.position + new Vector3(0f, -0.5f, 0.866f);
            Frames();
            Assert.Equal(10f, grip.Hinge.spring.spring);
            Assert.Equal(30f, grip.Hinge.spring.targetPosition, 2);
            OtherHand.Release();
            Assert.False(gun.foregripLatch);
            Assert.Equal(2f, grip.Hinge.spring.spring);
        }

        [Fact]
        public void ModeToggles_OnlyWithTheHammerCockedAndTheGateShut()
        {
            Build();
            // From an uncocked hammer the first Down only cocks, so the mode does not change.
            Touchpad(Hand, Down); // uncocked: this cocks
            Seconds(0.3f);
            Assert.Equal(Lemat.FireMode.Revolver, gun.CurrentMode);

            // With the gate open, cocking followed by Down still leaves revolver mode and logs no
            // FireSelector.
            Touchpad(Hand, Left); // gate open, half-cock
            Cock(Hand);
            Touchpad(Hand, Down);
            Assert.Equal(Lemat.FireMode.Revolver, gun.CurrentMode);
            Assert.Equal(0, Logged("FireSelector"));
        }

        [Fact]
        public void RoundType_FollowsTheModeAndTheBreak()
        {
            Build();
            // Revolver mode, opened from the foregrip: shells go in; shut again, back to the revolver's round.
            OpenWithForegrip();
            Assert.Equal(S, gun.RoundType);
            TurnBarrel(35f);
            HoldLatch(OtherHand, false);
            Assert.True(gun.m_isShotgunOpen);
            TurnBarrel(0f);
            Assert.False(gun.m_isShotgunOpen);
            Assert.Equal(R, gun.RoundType);

            // Shotgun mode keeps shells through opening and closing.
            ToShotgun();
            HoldLatch(Hand, true);
            Assert.Equal(S, gun.RoundType);
            // The barrel is still at 0 from the earlier turn, so releasing the latch closes it at
            // once; in shotgun mode RoundType stays S.
            HoldLatch(Hand, false);
            Assert.False(gun.m_isShotgunOpen);
            Assert.Equal(S, gun.RoundType);
        }

        [Theory]
        [InlineData("gate")]
        [InlineData("revolverBarrel")]
        [InlineData("shotgunBarrel")]
        public void Firing_IsRefusedWithTheGateOrTheBarrelOpen(string open)
        {
            Build();
            Load(gun.Cylinder.Chambers, round);
            gun.ShotgunChamber.SetRound(shell);
            if (open == "gate") { Touchpad(Hand, Left); Cock(Hand); }
            if (open == "revolverBarrel") { OpenWithForegrip(); Cock(Hand); }
            // Each case leaves one part open: the gate with the hammer cocked, the barrel opened
            // from the foregrip in revolver mode, or the barrel latched open in shotgun mode.
            if (open == "shotgunBarrel") { ToShotgun(); HoldLatch(Hand, true); }

            Trigger(Hand);
            // A zero for " Fire " covers both the cylinder chambers and the shotgun chamber.
            Assert.Equal(0, Logged(" Fire "));
            Assert.False(gun.ShotgunChamber.IsSpent);
            Assert.DoesNotContain(gun.Cylinder.Chambers, c => c.IsSpent);
        }

        [Fact]
        public void QuickbeltFilter_RestoresTheGunsRoundTypeAfterTheHoverMovesBetweenSlots()
        {
            Build();
            FVRQuickBeltSlot shellSlot = Make("Slot1").AddComponent<FVRQuickBeltSlot>();
            FVRQuickBeltSlot roundSlot = Make("Slot2").AddComponent<FVRQuickBeltSlot>();
            shellSlot.HeldObject = shell;
            roundSlot.HeldObject = round;

            // Hovering moves from the shell slot straight to the round slot, without clearing in
            // between.
            OtherHand.CurrentHoveredQuickbeltSlot = shellSlot;
            Frames();
            OtherHand.CurrentHoveredQuickbeltSlot = roundSlot;
            Frames();
            // The round slot leaves only the six cylinder chambers; clearing the hover restores
            // all seven and the gun's own R rather than the S from the first hover.
            Assert.Equal(6, gun.FChambers.Count);
            OtherHand.CurrentHoveredQuickbeltSlot = null;
            Frames();
            Assert.Equal(7, gun.FChambers.Count);
            Assert.Equal(R, gun.RoundType);
        }
    }
}
