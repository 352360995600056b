/*
 * Tests the chain revolver's handling and rules, and the CryPendulum, using the scene helpers it
 * inherits from World. Each test calls Gun() for a fresh gun: a ten-link chain looped under the
 * cylinder, one chamber on each link, plus a barrel grip and an ejector rod, all wired while the
 * root is inactive. Tests then set the hands' touchpad, trigger and velocity, advance time by
 * frames or seconds, and check link positions against Slot, logged events, spawned rounds and
 * chamber state. Gun() stores what it builds in the fields, so calling it again repoints them at
 * the new gun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FistVR;
using GarlaTro.Revolver.ConversionChain;
using UnityEngine;
using Xunit;

namespace NorraTro.Tests
{
    public class ChainTests : World
    {
        /// <summary>
        /// Links, chambers and slots in the chain; each slot spans 360 / 10 = 36 degrees of the
        /// loop.
        /// </summary>
        private const int N = 10;
        /// <summary>
        /// Touchpad axes for the four directions the tests press.
        /// </summary>
        private static readonly Vector2 Down = new Vector2(0f, -1f), Left = new Vector2(-1f, 0f), Right = new Vector2(1f, 0f), Up = new Vector2(0f, 1f);

        /// <summary>
        /// Parts of the gun from the latest Gun() call; a later call replaces all four.
        /// </summary>
        private Chain m_gun;
        private ChainCylinder m_cyl;
        private ChainBarrelGrip m_grip;
        private ChainEjectorRod m_rod;

        public ChainTests()
        {
            // Fixed seed, so the random jitter and the thresholds that depend on it repeat on
            // every run.
            UnityEngine.Random.InitState(11); // the links' jitter
        }

        /// <summary>Slot i of the chain: a vertical loop in the cylinder's XY plane hanging under slot 0.</summary>
        private static Vector3 Slot(int i)
        {
            // Slot 0 is at the cylinder's origin, at the top of a loop of radius 0.05 centred 0.05
            // below it. Slot 5 (a = pi) is at (0, -0.1, 0), the bottom, and slot 1 (36 degrees) is
            // at about (0.029, -0.0095, 0).
            float a = i * 2f * Mathf.PI / N;
            return new Vector3(0.05f * Mathf.Sin(a), 0.05f * Mathf.Cos(a) - 0.05f, 0f);
        }

        private Chain Gun(Action<ChainCylinder> setup = null, Quaternion? rotation = null)
        {
            GameObject root = Make("Chain");
            // In Unity, AddComponent on an inactive object holds back Awake until it is activated,
            // so the components wake only after every reference below has been set.
            root.SetActive(false);
            // The gravity and blocker tests pass a roll here to tilt the loop against gravity.
            root.transform.rotation = rotation ?? Quaternion.identity;
            root.AddComponent<Rigidbody>();
            Chain gun = root.AddComponent<Chain>();
            Transform t = root.transform;
            gun.PoseSpinHolder = Part(t, "PoseSpinHolder");
            gun.PoseOverride = Part(gun.PoseSpinHolder, "PoseOverride");
            gun.Pose_Main = Part(t, "Pose_Main");
            gun.Pose_Toggled = Part(t, "Pose_Toggled");
            // Tilts the gate-open pose 30 degrees so it differs from Pose_Main; the gate test
            // tells the two poses apart by PoseOverride's rotation.
            gun.Pose_Toggled.localRotation = Quaternion.Euler(0f, 0f, 30f);
            gun.Hammer = Part(t, "Hammer");
            gun.Trigger = Part(t, "Trigger");
            gun.LoadingGate = Part(t, "LoadingGate");
            gun.ChainHolder = Part(t, "ChainHolder");
            gun.HammerFanDir = Part(t, "HammerFanDir");
            gun.HammerFanDir.localPosition = new Vector3(0f, 0.03f, -0.05f);
            // The fan direction is the unit vector (0, -0.6, -0.8), down and back; the fanning
            // test swipes along it.
            gun.HammerFanDir.localRotation = Quaternion.FromToRotation(Vector3.forward, new Vector3(0f, -0.6f, -0.8f));
            gun.AudioClipSet.BeltGrab.Clips.Add(AudioClip.Create("Jingle", 1, 1, 44100, false));

            GameObject cg = Make("ChainCylinder", t);
            m_cyl = cg.AddComponent<ChainCylinder>();
            m_cyl.NumChambers = N;
            m_cyl.ChamberModels = new Transform[N];
            m_cyl.Chambers = new FVRFireArmChamber[N];
            for (int i = 0; i < N; i++)
            {
                GameObject link = Make("Link" + i, cg.transform);
                link.transform.localPosition = Slot(i);
                // A 12 mm box per link; the pendulum test checks this collider stays at the rest
                // slot while the model swings.
                link.AddComponent<BoxCollider>().size = new Vector3(0.012f, 0.012f, 0.012f);
                m_cyl.ChamberModels[i] = link.transform;
                m_cyl.Chambers[i] = Chamber(link.transform, "Chamber" + i, FireArmRoundType.None, Vector3.zero);
            }
            // Runs before the cylinder is handed to the gun and before activation, so a setting
            // such as Pendulum's waggle mode is already in place when the parts wake.
            setup?.Invoke(m_cyl);
            gun.ChainCylinder = m_cyl;
            m_grip = Make("BarrelGrip", t).AddComponent<ChainBarrelGrip>();
            m_rod = Make("EjectorRod", t).AddComponent<ChainEjectorRod>();
            m_rod.ChainRevolver = gun;
            root.SetActive(true);
            return m_gun = gun;
        }

        private static FVRFireArmRound Round(bool spent = false)
        {
            FVRFireArmRound round = RoundPrefab(FireArmRoundType.None);
            // Firing the round marks it spent.
            if (spent) round.Fire();
            return round;
        }

        /// <summary>
        /// LinkPos is in the cylinder's local space and moves only with the wobble; RestWorld is
        /// where that slot sits in world space, so it follows the gun as it is carried.
        /// </summary>
        private Vector3 LinkPos(int i) { return m_cyl.ChamberModels[i].localPosition; }
        private Vector3 RestWorld(int i) { return m_cyl.transform.TransformPoint(Slot(i)); }

        /// <summary>Carries the gun along X at 1 m/s, as a player's hand would.</summary>
        private void Move(int frames)
        {
            for (int f = 0; f < frames; f++)
            {
                // The transform steps 0.02 m each frame while the Rigidbody reports 1 m/s along X.
                m_gun.GetComponent<Rigidbody>().velocity = new Vector3(1f, 0f, 0f);
                m_gun.transform.position += new Vector3(0.02f, 0f, 0f);
                Frames(1);
            }
        }

        private static void Pendulum(ChainCylinder c) { c.WaggleMode = ChainCylinder.WaggleModeType.SinglePendulum; }

        // ---- Handling ----

        [Fact]
        public void CockMovesTheChainOneLinkAndTheTriggerFiresTheCurrentChamber()
        {
            Gun();
            Load(m_cyl.Chambers, Round());
            Hand.Grab(m_gun);
            Seconds(0.5f);
            Assert.All(Enumerable.Range(0, N), i => Assert.True(Vector3.Distance(LinkPos(i), Slot(i)) < 1e-5f, "spawned in its slot"));

            // Cocks: after 0.06 s link 0 must be more than 5 mm from both slot 0 and slot 1, so it
            // is still on its way.
            Touchpad(Hand, Down);
            Seconds(0.06f);
            Assert.True(Vector3.Distance(LinkPos(0), Slot(0)) > 0.005f && Vector3.Distance(LinkPos(0), Slot(1)) > 0.005f, "eases, no snap");
            Seconds(0.5f);
            Assert.Equal(1, Logged("PlayAudioEvent Prefire"));
            Assert.True(Vector3.Distance(LinkPos(0), Slot(1)) < 1e-4f);
            // After the cock every link sits one slot on: link 0 at slot 1 and link 9 at slot 0.
            Assert.True(Vector3.Distance(LinkPos(N - 1), Slot(0)) < 1e-4f);
            // DeltaAngle maps the 0..360 Euler angle into -180..180, so 288 reads as -72; the
            // check holds to 2 decimal places.
            Assert.Equal(-72f, Mathf.DeltaAngle(0f, m_gun.ChainHolder.localEulerAngles.z), 2);

            Trigger(Hand);
            // The chamber on link 9, now at slot 0, is the one that fires.
            Assert.Equal(1, Logged("Fire Chamber" + (N - 1)));
            Assert.Equal(1, Logged("Recoil"));
            Assert.Equal(1, Logged("PlayAudioGunShot"));
            Assert.True(m_cyl.Chambers[N - 1].IsSpent);
        }

        [Fact]
        public void FanningCocksOnlyWithASwipeAlongTheFanDirection()
        {
            Gun();
            Hand.Grab(m_gun);
            Frames(5);
            OtherHand.transform.position = m_gun.HammerFanDir.position;

            // Against the fan direction: the dot product with (0, -0.6, -0.8) is 0.18 - 1.6 =
            // -1.42, so nothing cocks.
            OtherHand.Input.VelLinearWorld = new Vector3(0f, -0.3f, 2f); // a push forward past the hammer
            Frames(3);
            Assert.Equal(0, Logged("Prefire"));

            OtherHand.Input.VelLinearWorld = m_gun.HammerFanDir.forward * 2f;
            Frames(1);
            Assert.Equal(1, Logged("Prefire"));
        }

        [Fact]
        public void TouchpadUpSpinsTheGunUntilLetGo()
        {
            Gun();
            Hand.Grab(m_gun);
            Frames(2);
            Hand.Input.VelLinearLocal = Vector3.up * 2f;
            Hand.Input.TouchpadAxes = Up;
            Hand.Input.TouchpadPressed = true;
            Seconds(0.2f);
            // Upward hand speed with Up held must turn the spin holder more than 10 degrees in 0.2
            // s.
            Assert.True(Quaternion.Angle(m_gun.PoseSpinHolder.localRotation, Quaternion.identity) > 10f);

            Hand.Input.TouchpadPressed = false;
            Seconds(1f);
            // On release it settles back within 0.5 degrees in a second; with CanSpin off it never
            // leaves.
            Assert.True(Quaternion.Angle(m_gun.PoseSpinHolder.localRotation, Quaternion.identity) < 0.5f);

            m_gun.CanSpin = false;
            Hand.Input.TouchpadPressed = true;
            Seconds(0.2f);
            Assert.True(Quaternion.Angle(m_gun.PoseSpinHolder.localRotation, Quaternion.identity) < 0.5f);
        }

        [Fact]
        public void GateTogglesAdvancesAndEjectsByTriggerAndRod()
        {
            Gun();
            Load(m_cyl.Chambers, Round(spent: true));
            Hand.Grab(m_gun);
            Frames(2);

            // Left toggles the gate: the first press opens it and the second, at 794, closes it.
            Touchpad(Hand, Left);
            Assert.Equal(1, Logged("PlayAudioEvent BreachOpen"));
            Assert.True(m_gun.PoseOverride.localRotation == m_gun.Pose_Toggled.localRotation);

            // With the gate open the trigger advances and ejects chamber 1, the one accessible
            // under default settings.
            Trigger(Hand);
            Seconds(0.3f);
            Assert.False(m_cyl.Chambers[1].IsFull);
            Assert.True(Assert.Single(Spawned.Rounds).IsSpent);

            // Right brings chamber 0 to the gate, and the rod ejects it; that makes two spawned
            // cases and two eject sounds.
            Touchpad(Hand, Right);
            Assert.Equal(1, Logged("PlayAudioEvent FireSelector"));
            m_rod.SimpleInteraction(Hand);
            Seconds(0.3f);
            Assert.False(m_cyl.Chambers[0].IsFull);
            Assert.Equal(2, Spawned.Rounds.Count);
            Assert.Equal(2, Logged("PlayAudioEvent MagazineEjectRound"));

            Touchpad(Hand, Left);
            Assert.Equal(1, Logged("PlayAudioEvent BreachClose"));
            Assert.True(m_gun.PoseOverride.localRotation == m_gun.Pose_Main.localRotation);
        }

        [Fact]
        public void GravityEjectsASpentCaseAndKeepsALiveRound()
        {
            Gun();
            m_cyl.Chambers[0].SetRound(Round(spent: true));
            m_cyl.Chambers[1].SetRound(Round());
            Hand.Grab(m_gun);
            Frames(2);
            Touchpad(Hand, Left);
            // All chambers are full except the live round in 1 and the spent case in 0, which the
            // tilt alone must sort.
            m_gun.transform.rotation = Quaternion.Euler(-60f, 0f, 0f); // muzzle up: the chamber rears point down
            Seconds(0.5f);
            // The live round at the gate stays in.
            Assert.True(m_cyl.Chambers[1].IsFull);

            Touchpad(Hand, Right); // chamber 0 comes to the gate
            Seconds(0.5f);
            Assert.False(m_cyl.Chambers[0].IsFull);
            Assert.True(Assert.Single(Spawned.Rounds).IsSpent);
        }

        [Theory]
        [InlineData(false, false, 1, "1")]
        [InlineData(false, true, 2, "2")]
        [InlineData(true, false, 1, "1 2 3 4 5 6 7 8")]
        public void AccessibleChambersAndTheEjectedOneFollowTheSettings(bool all, bool twoBack, int ejected, string accessible)
        {
            Gun();
            m_gun.AllChambersAccessible = all;
            m_gun.IsAccessTwoChambersBack = twoBack;
            Load(m_cyl.Chambers, Round(spent: true));
            Hand.Grab(m_gun);
            Frames(2);
            Touchpad(Hand, Left);
            Assert.Equal(accessible, string.Join(" ", Enumerable.Range(0, N).Where(i => m_cyl.Chambers[i].IsAccessible)));

            Trigger(Hand);
            Seconds(0.3f);
            Assert.Equal(new[] { ejected }, Enumerable.Range(0, N).Where(i => !m_cyl.Chambers[i].IsFull));
        }

        [Fact]
        public void BarrelGripPassesItsHandsControlsOn()
        {
            Gun();
            Load(m_cyl.Chambers, Round(spent: true));
            Hand.Grab(m_gun);
            // OtherHand grabs the grip while Hand already holds the gun.
            OtherHand.Grab(m_grip);
            // Gun() never sets PrimaryObject, so the grip must have found the gun itself.
            Assert.Same(m_gun, m_grip.PrimaryObject);
            Frames(2);

            // The grip hand's touchpad and trigger do what the main hand's do: open, shift chamber
            // 0 to the gate, then eject it.
            Touchpad(OtherHand, Left);
            Assert.Equal(1, Logged("PlayAudioEvent BreachOpen"));
            Touchpad(OtherHand, Right);
            Assert.Equal(1, Logged("PlayAudioEvent FireSelector"));
            Trigger(OtherHand);
            Seconds(0.3f);
            Assert.False(m_cyl.Chambers[0].IsFull);
        }

        [Fact]
        public void MovingTheGunSwingsTheFreeLinksAsOnePendulumWithCollidersAtRest()
        {
            Gun(Pendulum);
            Hand.Grab(m_gun);
            // The chain settles for a second before the carry starts.
            Seconds(1f);
            Move(10);
            // The middle free link lags behind the move; the anchors stay at their slots.
            Assert.True(Vector3.Dot(m_cyl.ChamberModels[5].position - RestWorld(5), Vector3.right) < -0.002f);
            Assert.True(Vector3.Distance(LinkPos(0), Slot(0)) < 1e-5f);
            // The collider stays at the slot's rest position while the link's model swings.
            Assert.True(Vector3.Distance(m_cyl.ChamberModels[5].GetComponent<BoxCollider>().bounds.center, RestWorld(5)) < 1e-5f);
        }

        [Fact]
        public void ChamberRoundsAreSavedAndRestored()
        {
            Gun();
            // With every chamber empty the list is null rather than empty.
            Assert.Null(m_gun.GetChamberRoundList());
            FVRFireArmRound a = Round(), b = Round();
            // Two distinct values tell the rounds apart after the round trip.
            a.RoundClass = (FireArmRoundClass)3;
            b.RoundClass = (FireArmRoundClass)7;
            m_cyl.Chambers[2].SetRound(a);
            m_cyl.Chambers[5].SetRound(b);
            List<FireArmRoundClass> saved = m_gun.GetChamberRoundList();
            // Empty chambers are skipped, so the list holds just the classes in chambers 2 and 5,
            // in that order.
            Assert.Equal(new[] { a.RoundClass, b.RoundClass }, saved);

            Chain copy = Gun();
            copy.SetLoadedChambers(saved);
            // m_cyl now belongs to the copy; restoring fills chambers from 0 on, so 2 and 5 come
            // back as 0 and 1, and no other chamber is filled.
            Assert.Equal(a.RoundClass, m_cyl.Chambers[0].GetRound().RoundClass);
            Assert.Equal(b.RoundClass, m_cyl.Chambers[1].GetRound().RoundClass);
            Assert.Equal(2, m_cyl.Chambers.Count(c => c.IsFull));
        }

        // ---- Rules ----

        [Fact]
        public void KinematicWindowHoldsSixLinksAroundTheCurrentChamberWhileTheRestWobble()
        {
            Gun();
            Hand.Grab(m_gun);
            Seconds(0.3f);
            Touchpad(Hand, Down); // current chamber becomes N-1
            Seconds(0.6f);
            Move(40);
            for (int i = 0; i < N; i++)
            {
                // Around link 9 the window is links 7, 8, 9, 0, 1 and 2. These must stay within
                // 1e-6 of their new slot; the other four must drift more than 1e-5 after 40 frames
                // of carry.
                bool anchored = i >= N - 3 || i <= 2;
                // The cock moved each link one slot on, so link i is measured against slot i + 1,
                // wrapping 9 to 0.
                float off = Vector3.Distance(LinkPos(i), Slot((i + 1) % N));
                Assert.True(anchored ? off < 1e-6f : off > 1e-5f, "link " + i + " off " + off);
            }
        }

        [Fact]
        public void CryPendulum_ConeLimitAndTeleportReset()
        {
            Transform root = Make("Root").transform;
            var p = new CryPendulum();
            // The first step sets the bob at rest under the root; the 0.5 m move then swings it.
            p.Step(root, root, Dt);
            root.position += new Vector3(0.5f, 0f, 0f);
            p.Step(root, root, Dt);
            float angle = Vector3.Angle(p.PosGlobal - root.position, Vector3.down);
            // The swing stops at the cone limit, with up to 0.5 degrees below it allowed.
            Assert.InRange(angle, p.LimitAngle - 0.5f, p.LimitAngle + 0.01f);

            // A 5 m jump counts as a teleport: the swing is dropped and the bob rests Length
            // straight below the root.
            root.position += new Vector3(5f, 0f, 0f);
            p.Step(root, root, Dt);
            Assert.True(p.TipDisplacement.magnitude < 1e-5f);
            Assert.True(Vector3.Distance(p.PosGlobal, root.position + Vector3.down * p.Length) < 1e-5f);
        }

        [Theory]
        [InlineData(true, true, 0.3f, 0)]
        [InlineData(true, true, -0.3f, 0)]
        [InlineData(true, false, 0.3f, 0)]
        [InlineData(true, false, -0.3f, 1)]
        [InlineData(false, true, 0.3f, -1)]
        [InlineData(false, true, -0.3f, 0)]
        public void CryPendulum_PlaneLimitsKeepTheBobOnTheirSide(bool plane0, bool plane1, float move, int side)
        {
            Transform root = Make("Root").transform;
            var p = new CryPendulum { LimitPlane0 = plane0, LimitPlane1 = plane1 };
            p.Step(root, root, Dt);
            root.position += new Vector3(0f, 0f, move); // across the plane (normal Z)
            p.Step(root, root, Dt);
            // The root has no rotation, so its local Z equals the world offset along Z.
            float z = root.InverseTransformPoint(p.PosGlobal).z;
            if (side == 0) Assert.True(Mathf.Abs(z) < 1e-5f, "z " + z);
            else Assert.True(z * side > 0.01f, "z " + z);
        }

        [Theory]
        [InlineData(0f, false)]
        [InlineData(90f, true)]
        public void GravitySagIsZeroWhenTheChainHangsAlongGravity(float roll, bool sags)
        {
            Gun(Pendulum, Quaternion.Euler(0f, 0f, roll));
            Seconds(2f);
            float towardsGravity = Vector3.Dot(m_cyl.ChamberModels[5].position - RestWorld(5), Physics.gravity.normalized);
            if (sags) Assert.True(towardsGravity > 0.03f, "sag " + towardsGravity);
            else Assert.True(Mathf.Abs(towardsGravity) < 1e-5f && Vector3.Distance(LinkPos(5), Slot(5)) < 1e-5f);
        }

        [Theory]
        [InlineData(false)] // the gun's own solid collider
        [InlineData(true)]  // the environment
        public void LinkStopsShortOfABlockerCollider(bool environment)
        {
            Gun(Pendulum, Quaternion.Euler(0f, 0f, 90f)); // on its side: the sag pulls link 7 straight down
            // Parented to the gun in one case and left at the scene root in the other.
            GameObject block = Make("Blocker", environment ? null : m_gun.transform);
            // The slab is 2 cm thick, so with its centre 1 cm under top its upper face lies 15 mm
            // below link 7's rest.
            block.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.02f, 0.2f);
            float top = RestWorld(7).y - 0.015f;
            // The gun is rolled 90 degrees, so a child slab would be tilted; setting world
            // rotation lays it flat.
            block.transform.rotation = Quaternion.identity;
            block.transform.position = new Vector3(RestWorld(7).x, top - 0.01f, 0f);
            Seconds(2f);
            float y = m_cyl.ChamberModels[7].position.y;
            Assert.True(y < RestWorld(7).y - 0.005f, "moved towards it");
            // The link must drop at least 5 mm, yet stop LinkCollisionRadius above the slab's face
            // or higher.
            Assert.True(y >= top + m_cyl.LinkCollisionRadius, "stopped short");
        }

        [Fact]
        public void JingleNeedsTheThresholdWhileHeldAndKeepsItsCooldown()
        {
            Gun();
            Hand.Grab(m_gun);
            Rigidbody rb = m_gun.GetComponent<Rigidbody>();
            rb.velocity = new Vector3(1f, 0f, 0f);
            Seconds(2f);
            // At 1 m/s the gun stays silent for 2 s; at 3 m/s a jingle is expected within 20
            // frames.
            Assert.Equal(0, Logged("PlayAudioEvent BeltGrab"));

            rb.velocity = new Vector3(3f, 0f, 0f);
            for (int f = 0; f < 20 && Logged("BeltGrab") == 0; f++) Frames(1);
            Assert.Equal(1, Logged("PlayAudioEvent BeltGrab"));
            Seconds(0.6f);
            // No second jingle within 0.6 s of the first, but one by 0.8 s; after release none
            // follows in 2 s.
            Assert.Equal(1, Logged("BeltGrab"));
            Seconds(0.2f);
            Assert.Equal(2, Logged("BeltGrab"));

            Hand.Release();
            Seconds(2f);
            Assert.Equal(2, Logged("BeltGrab"));
        }
    }
}
