/*
 * Drives a double-action loading-gate revolver with trigger pulls, touchpad presses and frame
 * steps, then checks hammer angle, cylinder turn, chamber state and logged events. Each test calls
 * Gun first. Gun builds the revolver inactive, applies an optional setup delegate, activates it,
 * puts it in Hand and stores it in m_gun and m_chambers. Pull, HammerAngle and CylinderOff all
 * read that shared state, so they only work after Gun. Later asserts expect 2 where earlier ones
 * expected 1, so Logged counts build up over a test.
 */
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using GarlaTro.Revolver.DoubleAction;
using UnityEngine;
using Xunit;

namespace NorraTro.Tests
{
    public class DoubleActionTests : World
    {
        /// <summary>
        /// Chamber type for the cylinder and for every loaded round; the hover test uses type 46 as
        /// a round that must not match it.
        /// </summary>
        private const FireArmRoundType Type = (FireArmRoundType)45;
        /// <summary>
        /// Touchpad directions as these tests use them: Left opens or closes the gate, Right
        /// advances the cylinder, Down cocks by hand, and Up pressed with hand speed spins the gun.
        /// </summary>
        private static readonly Vector2 Up = new Vector2(0f, 1f), Down = new Vector2(0f, -1f), Left = new Vector2(-1f, 0f), Right = new Vector2(1f, 0f);

        /// <summary>
        /// Set by each call to Gun; a second call in one test replaces both fields with the newer
        /// gun.
        /// </summary>
        private DoubleActionLoadingGateRevolver m_gun;
        private FVRFireArmChamber[] m_chambers;

        /// <summary>The revolver as its prefab holds it, spawned and held by Hand.</summary>
        private DoubleActionLoadingGateRevolver Gun(System.Action<DoubleActionLoadingGateRevolver> setup = null, bool firingRecock = false)
        {
            // The root stays inactive while parts and fields are filled in, so the revolver's
            // Unity start-up callbacks only run at SetActive(true) and see the finished setup.
            GameObject root = Make("DARevolver");
            root.SetActive(false);
            root.AddComponent<Rigidbody>();
            var gun = root.AddComponent<DoubleActionLoadingGateRevolver>();
            Transform t = root.transform;
            // Six chambers of Type; the axis cases rely on 60 degrees per chamber, so chamber 2
            // sits at 120.
            gun.Cylinder = Cylinder(t, 6, Type);
            gun.Hammer = Part(t, "Hammer");
            gun.Trigger = Part(t, "Trigger");
            gun.LoadingGate = Part(t, "LoadingGate");
            gun.PoseOverride = Part(t, "PoseOverride");
            gun.Pose_Main = Part(t, "Pose_Main");
            gun.Pose_Toggled = Part(t, "Pose_Toggled");
            // Offset so the toggled pose differs from Pose_Main, which lets the gate test tell
            // which pose PoseOverride copied.
            gun.Pose_Toggled.localPosition = new Vector3(0f, 0.02f, 0f);
            gun.PoseSpinHolder = Part(t, "PoseSpinHolder");
            gun.HammerFanDir = Part(t, "HammerFanDir");
            // HammerAngle later reads these back: 0 at rest, -20 with the gate open, and about -40
            // once cocked.
            gun.Hammer_Rot_Uncocked = 0f;
            gun.Hammer_Rot_Halfcocked = -20f;
            gun.Hammer_Rot_Cocked = -40f;
            gun.LoadingGate_Rot_Open = 80f;
            gun.Trigger_Rot_Rearward = 20f;
            if (firingRecock)
            {
                gun.RecockingPiece = Part(t, "RecockingPiece");
                gun.RecockingPoint_Forward = Part(t, "RecockingForward");
                gun.RecockingPoint_Rearward = Part(t, "RecockingRearward");
                // Puts the rearward point 0.03 behind the forward one; the recock test expects the
                // piece below -0.01 while driven and back at zero afterwards.
                gun.RecockingPoint_Rearward.localPosition = new Vector3(0f, 0f, -0.03f);
                // DoesFiringRecock is a private instance field and can only be set by reflection;
                // if the name no longer matches, GetField returns null and SetValue throws.
                typeof(DoubleActionLoadingGateRevolver).GetField("DoesFiringRecock", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(gun, true);
            }
            // Runs before activation, so fields such as CanSpin or CylinderAxis already hold the
            // test's values when the revolver starts.
            if (setup != null) setup(gun);
            root.SetActive(true);
            Hand.Grab(gun);
            m_gun = gun;
            m_chambers = gun.Cylinder.Chambers;
            return gun;
        }

        /// <summary>Holds the trigger at the given pull for some frames.</summary>
        private void Pull(float amount, int frames = 6)
        {
            // The trigger value stays set after Pull returns, so later Frames or Seconds calls
            // keep the same pull.
            Hand.Input.TriggerFloat = amount;
            Frames(frames);
        }

        /// <summary>
        /// localEulerAngles.x lies in 0..360; DeltaAngle maps it to -180..180, so a cocked reading
        /// of 320 becomes -40.
        /// </summary>
        private float HammerAngle { get { return Mathf.DeltaAngle(0f, m_gun.Hammer.localEulerAngles.x); } }

        /// <summary>Degrees between the cylinder and its authored turn for a chamber.</summary>
        private float CylinderOff(int chamber)
        {
            // Quaternion.Angle gives 0..180. Halfway between chamber 0 and chamber 1 (60 apart) it
            // reads about 30, inside the 20..60 range the pull tests accept.
            return Quaternion.Angle(m_gun.Cylinder.transform.localRotation, m_gun.Cylinder.GetLocalRotationFromCylinder(chamber));
        }

        /// <summary>Spent loose rounds the gun has let go.</summary>
        private static int LooseSpentRounds()
        {
            // Counts only loose rounds marked spent, so an ejected live round does not raise the
            // total.
            return Spawned.Rounds.FindAll(round => round.IsSpent).Count;
        }

        /// <summary>
        /// Each full double-action pull turns the cylinder on before the hammer falls. The first
        /// shot therefore comes from chamber 1, not 0, and the next one from chamber 2 after the
        /// trigger is released.
        /// </summary>
        [Fact]
        public void PullingThroughTurnsFiresAndAdvancesThenResets()
        {
            Gun();
            Load(m_chambers, RoundPrefab(Type));
            Frames(2);

            // A half pull moves the cylinder part of the way from chamber 0 and lifts the hammer
            // part of the way back, without firing.
            Pull(0.5f);
            Assert.InRange(CylinderOff(0), 20f, 60f); // the cylinder turns with the pull
            Assert.InRange(HammerAngle, -35f, -5f);
            Pull(1f);
            Assert.Equal(1, Logged("Fire Chamber1"));
            Assert.Equal(1, Logged("PlayAudioGunShot"));
            Assert.Equal(1, Logged("Recoil"));
            Assert.True(m_chambers[1].IsSpent);
            Assert.True(CylinderOff(1) < 1f);
            Assert.Equal(1, m_gun.CurChamber);

            // Releasing to zero logs TriggerReset; without it the next full pull would not fire.
            Pull(0f);
            Assert.Equal(1, Logged("PlayAudioEvent TriggerReset"));
            Pull(1f);
            Assert.Equal(1, Logged("Fire Chamber2"));
        }

        [Fact]
        public void GateOpensAdvancesAndEjectsByTriggerRodAndGravity()
        {
            Gun();
            Load(m_chambers, RoundPrefab(Type), spent: true);
            Frames(2);

            // Opening the gate drops the hammer to half-cock (-20) and exposes chamber 5 while the
            // cylinder is still on chamber 0.
            Touchpad(Hand, Left);
            Frames();
            Assert.Equal(1, Logged("PlayAudioEvent BreachOpen"));
            Assert.Equal(m_gun.Pose_Toggled.localPosition, m_gun.PoseOverride.localPosition);
            Assert.Equal(-20f, HammerAngle, 2);
            Assert.True(m_chambers[5].IsAccessible);

            // One Right press moves the open chamber from 5 to 0 and closes off 5.
            Touchpad(Hand, Right);
            Frames();
            Assert.Equal(1, Logged("PlayAudioEvent FireSelector"));
            Assert.True(m_chambers[0].IsAccessible);
            Assert.False(m_chambers[5].IsAccessible);

            // With the gate open the trigger ejects the round in the exposed chamber; these rounds
            // were loaded spent, so LooseSpentRounds counts it.
            Trigger(Hand);
            Seconds(0.2f);
            Assert.False(m_chambers[0].IsFull);
            Assert.Equal(1, LooseSpentRounds());
            Assert.Equal(1, Logged("PlayAudioEvent MagazineEjectRound"));

            // The ejector rod is added at runtime and only needs its Revolver reference; the Right
            // press before the interaction brings chamber 1 to the gate.
            var rod = Make("EjectorRod", m_gun.transform).AddComponent<DoubleActionLoadingGateEjectorRod>();
            rod.Revolver = m_gun;
            Touchpad(Hand, Right);
            rod.SimpleInteraction(OtherHand);
            Seconds(0.2f);
            Assert.False(m_chambers[1].IsFull);
            Assert.Equal(2, LooseSpentRounds());

            Touchpad(Hand, Right);
            // No trigger or rod here: tilting the gun lets chamber 2's case fall out, which makes
            // the third eject sound across the three methods.
            m_gun.transform.rotation = Quaternion.Euler(-90f, 0f, 0f); // rear down
            Seconds(0.5f);
            Assert.False(m_chambers[2].IsFull);
            Assert.Equal(3, Logged("PlayAudioEvent MagazineEjectRound"));
            Assert.Equal(3, LooseSpentRounds());

            Touchpad(Hand, Left);
            Frames();
            Assert.Equal(1, Logged("PlayAudioEvent BreachClose"));
            Assert.Equal(m_gun.Pose_Main.localPosition, m_gun.PoseOverride.localPosition);
        }

        [Fact]
        public void ChambersAreSavedAndRestored()
        {
            Gun();
            m_chambers[0].SetRound(RoundPrefab(Type, (FireArmRoundClass)3));
            m_chambers[1].SetRound(RoundPrefab(Type, (FireArmRoundClass)5));
            // Only the two full chambers produce entries, in chamber order, so six chambers give a
            // list of two.
            List<FireArmRoundClass> saved = m_gun.GetChamberRoundList();
            Assert.Equal(new[] { (FireArmRoundClass)3, (FireArmRoundClass)5 }, saved);

            // A second Gun replaces m_chambers. Restoring fills chambers 0 and 1 in list order
            // with the gun's own round type and leaves chamber 2 empty.
            Gun().SetLoadedChambers(saved);
            Assert.Equal((FireArmRoundClass)3, m_chambers[0].GetRound().RoundClass);
            Assert.Equal((FireArmRoundClass)5, m_chambers[1].GetRound().RoundClass);
            Assert.Equal(Type, m_chambers[1].GetRound().RoundType);
            Assert.False(m_chambers[2].IsFull);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TouchpadUpSpinsOnlyWhenItCanSpin(bool canSpin)
        {
            // Hand speed upward (2 along Y) together with a pressed Up touchpad for 0.2 s should
            // turn PoseSpinHolder more than 10 degrees, but only when CanSpin is set.
            Gun(g => g.CanSpin = canSpin);
            Hand.Input.VelLinearLocal = Vector3.up * 2f;
            Hand.Input.TouchpadAxes = Up;
            Hand.Input.TouchpadPressed = true;
            Seconds(0.2f);
            Assert.Equal(canSpin, Quaternion.Angle(m_gun.PoseSpinHolder.localRotation, Quaternion.identity) > 10f);
        }

        [Fact]
        public void FiringRecockRunsTheRecockingPieceAndTheCylinderTranslatesWithTheTrigger()
        {
            Gun(g =>
            {
                // Front position z 0.01; a half pull should slide the cylinder about halfway,
                // which the 0.004..0.006 check at the next pull expects.
                g.DoesCylinderTranslateForward = true;
                g.CylinderFrontPos = new Vector3(0f, 0f, 0.01f);
            }, firingRecock: true);
            Load(m_chambers, RoundPrefab(Type));
            Frames(2);
            Assert.Equal(Vector3.zero, m_gun.Cylinder.transform.localPosition);

            Pull(0.5f);
            Assert.InRange(m_gun.Cylinder.transform.localPosition.z, 0.004f, 0.006f);
            Pull(1f, 2);
            Assert.Equal(1, Logged("Fire Chamber1"));
            // The trigger stays at 1 through these frames, so the recocking piece runs while the
            // trigger is held.
            Frames(4);
            Assert.True(m_gun.RecockingPiece.position.z < -0.01f); // driven rearward
            // After the cycle the piece is back at the origin and the hammer is cocked near -40,
            // yet chamber 2 has not fired because the trigger never reset.
            Pull(1f, 20);
            Assert.Equal(Vector3.zero, m_gun.RecockingPiece.position);
            Assert.InRange(HammerAngle, -40f, -38f); // recocked
            Assert.Equal(0, Logged("Fire Chamber2"));

            // A release of three frames resets the trigger; a 0.2 pull is then enough because the
            // hammer is already back.
            Pull(0f, 3);
            Pull(0.2f, 3); // a cocked hammer needs only a light pull
            Assert.Equal(1, Logged("Fire Chamber2"));
        }

        [Fact]
        public void TriggerMustResetBelowTheThresholdBeforeTheNextShot()
        {
            Gun();
            Load(m_chambers, RoundPrefab(Type));
            Frames(2);
            Pull(1f);
            Assert.Equal(1, Logged("Fire Chamber1"));

            // 0.4 is not low enough to reset the trigger, so the full pull that follows does
            // nothing; 0.25 does reset it. The default reset point therefore lies between 0.25 and
            // 0.4.
            Pull(0.4f);
            Pull(1f);
            Assert.Equal(0, Logged("TriggerReset"));
            Assert.Equal(0, Logged("Fire Chamber2"));

            Pull(0.25f);
            Assert.Equal(1, Logged("TriggerReset"));
            Pull(1f);
            Assert.Equal(1, Logged("Fire Chamber2"));

            // A short pull that fired moves the reset point below its peak.
            m_gun.TriggerResetThreshold = 0.6f;
            // After the earlier peak of 1, raising the threshold to 0.6 lets a release to 0.55
            // count as the second reset.
            Pull(0.55f);
            Assert.Equal(2, Logged("TriggerReset"));
        }

        [Fact]
        public void ManualCockRunsTheCamToTheEndAndTheNextDoubleActionPullStartsItAgain()
        {
            Gun(g => g.CanManuallyCockHammer = true);
            Load(m_chambers, RoundPrefab(Type));
            Frames(2);

            // The hand cock takes 20 frames to run the cylinder onto chamber 1 and bring the
            // hammer to about -40, logging Prefire. The zero for "Fire " covers every chamber, not
            // only chamber 1.
            Touchpad(Hand, Down);
            Frames(20);
            Assert.Equal(1, Logged("PlayAudioEvent Prefire"));
            Assert.InRange(HammerAngle, -40f, -38f);
            Assert.True(CylinderOff(1) < 1f);
            Assert.Equal(0, Logged("Fire "));

            // The cocked hammer fires chamber 1 on a light pull. Releasing returns the hammer to 0
            // and leaves the cylinder on chamber 1.
            Pull(0.2f, 2);
            Assert.Equal(1, Logged("Fire Chamber1"));
            Pull(0f);
            Assert.Equal(1, Logged("TriggerReset"));
            Assert.Equal(0f, HammerAngle, 1);
            Assert.True(CylinderOff(1) < 1f);

            // The next half pull starts a fresh turn from chamber 1 toward chamber 2, 20..60
            // degrees along, which shows the cam began again.
            Pull(0.5f);
            Assert.InRange(HammerAngle, -30f, -10f);
            Assert.InRange(CylinderOff(1), 20f, 60f);
            Pull(1f);
            Assert.Equal(1, Logged("Fire Chamber2"));
        }

        /// <summary>
        /// Each row gives axis, invert flag and expected local rotation at chamber 2. Authored
        /// ignores the invert flag. Z uses the same 120 degrees and inverts it when asked. X and Y
        /// apply 120 degrees about their own axis, negated in the inverted Y case.
        /// </summary>
        public static IEnumerable<object[]> AxisCases()
        {
            Quaternion authored = Quaternion.Euler(0f, 0f, 120f); // chamber 2 of 6
            yield return new object[] { DoubleActionLoadingGateRevolver.CylinderRotAxis.Authored, false, authored };
            yield return new object[] { DoubleActionLoadingGateRevolver.CylinderRotAxis.Authored, true, authored };
            yield return new object[] { DoubleActionLoadingGateRevolver.CylinderRotAxis.Z, false, authored };
            yield return new object[] { DoubleActionLoadingGateRevolver.CylinderRotAxis.Z, true, Quaternion.Inverse(authored) };
            yield return new object[] { DoubleActionLoadingGateRevolver.CylinderRotAxis.X, false, Quaternion.AngleAxis(120f, Vector3.right) };
            yield return new object[] { DoubleActionLoadingGateRevolver.CylinderRotAxis.Y, true, Quaternion.AngleAxis(-120f, Vector3.up) };
        }

        [Theory]
        [MemberData(nameof(AxisCases))]
        public void CylinderTurnsAboutTheChosenAxisFromTheAuthoredRotation(DoubleActionLoadingGateRevolver.CylinderRotAxis axis, bool invert, Quaternion expected)
        {
            Gun(g => { g.CylinderAxis = axis; g.InvertCylinderSpin = invert; });
            // The gate must be open for Right to advance; two presses leave CurChamber at 2.
            Touchpad(Hand, Left);
            Touchpad(Hand, Right);
            Touchpad(Hand, Right);
            Frames();
            Assert.Equal(2, m_gun.CurChamber);
            Assert.True(Quaternion.Angle(expected, m_gun.Cylinder.transform.localRotation) < 0.5f);
        }

        [Fact]
        public void HoverMarkIsSetOverTheOpenChamberAndClearedOnlyForThisCylinder()
        {
            Gun();
            Touchpad(Hand, Left);
            Frames();
            FVRFireArmChamber open = m_chambers[5];
            Assert.True(open.IsAccessible);

            // Both rounds sit exactly at the open chamber, but only the one of matching Type gets
            // marked.
            FVRFireArmRound round = RoundPrefab(Type), other = RoundPrefab((FireArmRoundType)46);
            round.transform.position = open.transform.position;
            other.transform.position = open.transform.position;
            Frames();
            Assert.Same(open, round.HoveredOverChamber);
            Assert.Null(other.HoveredOverChamber);

            round.transform.position = new Vector3(0f, 1f, 0f);
            Frames();
            Assert.Null(round.HoveredOverChamber);

            // Marked by us, then claimed by another gun's chamber: once it leaves, that mark stays.
            round.transform.position = open.transform.position;
            Frames();
            Assert.Same(open, round.HoveredOverChamber);
            // A chamber on a separate object, assigned directly to the round, plays the part of
            // another gun's claim.
            FVRFireArmChamber foreign = Chamber(Make("OtherGun").transform, "Foreign", Type, Vector3.zero);
            round.HoveredOverChamber = foreign;
            round.transform.position = new Vector3(0f, 1f, 0f);
            Frames();
            Assert.Same(foreign, round.HoveredOverChamber);
        }
    }
}
