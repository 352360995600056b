/*
 * Builds small GameObject trees holding particle systems, audio sources and effect components,
 * advances time with Seconds and Frames, and checks when emission or sound stops, when watchers
 * switch off, and when objects are parked, kept or destroyed. Other tests check what erosion
 * values, decal orientation, random activation, object names and a shot-count sound end up as.
 * Objects are mostly built inactive, configured, then activated, so each component's start-up sees
 * the test's fields. Particles and Clip give fixed timings, and the time checks are worked out
 * from them.
 */
using FistVR;
using UnityEngine;
using Xunit;

namespace NorraTro.Tests
{
    public class EffectTests : World
    {
        // A one-shot system: emits for `duration`, particles live 0.2 s.
        private static ParticleSystem Particles(GameObject go, float duration = 0.2f)
        {
            // Non-looping with 0.2 s particles, so a system with the default duration has nothing
            // left alive about 0.4 s after it starts; the tests treat it as done by about 0.5 s.
            var ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = duration;
            main.startLifetime = 0.2f;
            return ps;
        }

        /// <summary>
        /// 1000 samples per second on one channel makes the clip length equal to seconds; 1.9 gives
        /// 1900 samples. The cast to int drops any fraction of a millisecond.
        /// </summary>
        private static AudioClip Clip(float seconds) => AudioClip.Create("Clip", (int)(seconds * 1000f), 1, 1000, false);

        // An effect instance as spawned: a plain root holding a watched one-shot system.
        private static GameObject Instance(string name, float parkDelay = 2f, bool spawn = true)
        {
            // The watcher sits on a child under a root that has no particle system of its own,
            // which is the plain-root case that parking needs; spawn false leaves the root
            // inactive so a test can add parts before activating it.
            GameObject root = Make(name);
            root.SetActive(false);
            GameObject fx = Make("Fx", root.transform);
            Particles(fx);
            fx.AddComponent<StopDisableWhenDone>().ParkDelay = parkDelay;
            if (spawn) root.SetActive(true);
            return root;
        }

        [Fact]
        public void SpawnDuration_TurnsEmissionBackOnAndStopsAfterDelayPlusDuration()
        {
            GameObject go = Make("Sparks");
            go.SetActive(false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>(); // looping
            ParticleSystem.EmissionModule emission = ps.emission;
            // Emission starts switched off, so emission being enabled at 1.4 s shows the component
            // turned it back on.
            emission.enabled = false; // left off by its last use
            SpawnDurationRuntime spawn = go.AddComponent<SpawnDurationRuntime>();
            spawn.Delay = 0.5f;
            spawn.Duration = 1f;
            go.SetActive(true);
            ps.Play();

            // Delay 0.5 plus Duration 1 puts the stop at 1.5 s, which falls between the checks at
            // 1.4 s and 1.6 s.
            Seconds(1.4f);
            Assert.True(ps.emission.enabled);
            Assert.True(ps.isEmitting);
            Seconds(0.2f);
            Assert.False(ps.isEmitting);
        }

        [Fact]
        public void AloneOrUnderAnotherSystemItSwitchesItselfOff_AndTheMainCameraGetsDepth()
        {
            GameObject camera = Make("Camera");
            camera.tag = "MainCamera";
            Camera cam = camera.AddComponent<Camera>();

            GameObject alone = Make("Alone");
            alone.SetActive(false);
            Particles(alone);
            var aloneWatcher = alone.AddComponent<StopDisableWhenDone>();
            GameObject outer = Make("Outer");
            outer.SetActive(false);
            // The outer system lasts 5 s, so the inner watcher sits under another system rather
            // than under a plain root.
            Particles(outer, 5f);
            GameObject inner = Make("Inner", outer.transform);
            Particles(inner);
            var innerWatcher = inner.AddComponent<StopDisableWhenDone>();
            alone.SetActive(true);
            outer.SetActive(true);

            // The depth mode is set as soon as the watchers become active, with no frame stepped.
            Assert.Equal(DepthTextureMode.Depth, cam.depthTextureMode);
            Seconds(0.3f);
            Assert.True(aloneWatcher.enabled && innerWatcher.enabled);
            Seconds(3f);
            // Both watchers disable themselves once their particles finish, but neither object is
            // deactivated, because neither sits under a plain root.
            Assert.False(aloneWatcher.enabled);
            Assert.False(innerWatcher.enabled);
            Assert.True(alone.activeSelf && outer.activeSelf);
        }

        [Fact]
        public void UnderAPlainRoot_ParksItParkDelayAfterDone_KeepingAtMostEight()
        {
            var roots = new GameObject[9];
            // Nine roots all spawn at once, so all finish and park together.
            for (int i = 0; i < roots.Length; i++) roots[i] = Instance("Burst" + i);

            Seconds(2.4f); // done at ~0.5 s, parked 2 s later
            Assert.All(roots, r => Assert.True(r.activeSelf));
            Seconds(0.6f);
            // Unity's overloaded == reports destroyed objects as null. Only the first root goes,
            // leaving eight parked.
            Assert.True(roots[0] == null); // the oldest of nine is destroyed
            for (int i = 1; i < roots.Length; i++) Assert.False(roots[i].activeSelf);
        }

        [Fact]
        public void ReenablingAParkedInstanceUntracksIt()
        {
            var roots = new GameObject[9];
            // The ninth root is built but left inactive, so only eight are spawned and parked by 3
            // s.
            for (int i = 0; i < roots.Length; i++) roots[i] = Instance("Burst" + i, 2f, i < 8);
            Seconds(3f);
            Assert.False(roots[0].activeSelf);

            // Reuse the oldest (a long one now), then park a ninth: only eight are parked, none destroyed.
            ParticleSystem.MainModule main = roots[0].GetComponentInChildren<ParticleSystem>(true).main;
            main.duration = 10f;
            roots[0].SetActive(true);
            // roots[0] now runs for 10 s and is no longer tracked once reactivated, so parking
            // roots[8] brings the count back to eight and nothing is destroyed.
            roots[8].SetActive(true);
            Seconds(3f);
            Assert.False(roots[8].activeSelf);
            Assert.True(roots[0] != null && roots[0].activeSelf);
            Assert.True(roots[1] != null);
        }

        // A busy ribbon, or a playing sound: either holds the parking back.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ABusyRibbonOrPlayingSoundHoldsTheRootUntilDone(bool ribbon)
        {
            // ParkDelay 0.5; the root stays inactive until the holder has its ribbon or sound.
            GameObject root = Instance("Slash", 0.5f, false);
            GameObject holder = Make("Holder", root.transform);
            if (ribbon)
            {
                holder.AddComponent<CryRibbon>().Lifetime = 1f;
            }
            else
            {
                var source = holder.AddComponent<AudioSource>();
                source.clip = Clip(1.9f);
            }
            root.SetActive(true);
            // The sound starts at activation and plays its 1.9 s clip; in that case the move at
            // 0.9 s affects nothing.
            if (!ribbon) holder.GetComponent<AudioSource>().Play();

            Seconds(0.9f); // the systems are done at ~0.5 s
            holder.transform.position = new Vector3(0f, 0f, 1f); // the ribbon moves: busy until ~1.9 s
            Seconds(1.3f);
            // At 2.2 s the root is still held; by 3.0 s, past the ~1.9 s busy end plus the 0.5 s
            // ParkDelay, it is parked.
            Assert.True(root.activeSelf);
            Seconds(0.8f);
            Assert.False(root.activeSelf);
        }

        [Fact]
        public void AutoDestruct_DestroysItsObjectOnceNoSystemLivesAndNoSourcePlays()
        {
            GameObject root = Make("Muzzle");
            root.SetActive(false);
            root.AddComponent<AutoDestructWhenDone>();
            // The flash has a 0.5 s duration and 0.2 s particles, so it is out well before the 2 s
            // sound ends.
            ParticleSystem ps = Particles(Make("Flash", root.transform), 0.5f);
            var source = Make("Bang", root.transform).AddComponent<AudioSource>();
            source.clip = Clip(2f);
            root.SetActive(true);
            ps.Play();
            source.Play();

            Seconds(1.9f); // the flash is out, the sound still plays
            Assert.True(root != null);
            // At 2.5 s the sound has finished too, and the root is destroyed; == null is Unity's
            // destroyed check.
            Seconds(0.6f);
            Assert.True(root == null);
        }

        [Fact]
        public void AudioStop_StartsTheLoopAndStopsItAfterDelayPlusDuration()
        {
            GameObject go = Make("Hum");
            go.SetActive(false);
            // The test never calls Play on this looping 0.3 s clip, so playing at 1.4 s shows the
            // component started it.
            var source = go.AddComponent<AudioSource>();
            source.clip = Clip(0.3f);
            source.loop = true;
            var stop = go.AddComponent<AudioStopWhenDone>();
            stop.Delay = 0.5f;
            stop.Duration = 1f;
            go.SetActive(true);

            Seconds(1.4f);
            Assert.True(source.isPlaying);
            Seconds(0.2f);
            // Delay 0.5 plus Duration 1 stops it at 1.5 s, between the two checks.
            Assert.False(source.isPlaying);
        }

        [Fact]
        public void Erosion_BurnsOverTimeHidesWhenGoneAndRestores()
        {
            GameObject go = Make("Husk");
            AddMesh(Make("Body", go.transform), Vector3.one);
            AddMesh(Make("Head", go.transform), Vector3.one);
            var driver = go.AddComponent<CryErosionDriver>();
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
            int id = Shader.PropertyToID("_ErosionValue");
            var block = new MaterialPropertyBlock();
            // Reads each renderer's _ErosionValue through a shared MaterialPropertyBlock, which
            // shows the value the driver set on that renderer.
            float Erosion(Renderer r) { r.GetPropertyBlock(block); return block.GetFloat(id); }

            Frames();
            Assert.Equal(1f, Erosion(renderers[1]));
            // Burning over 1 s moves the value from 1 toward 0: 0.5 at half time, 0 and hidden by
            // 1.1 s.
            driver.BurnOver(1f);
            Seconds(0.5f);
            Assert.Equal(0.5f, Erosion(renderers[1]), 2);
            Assert.True(renderers[1].enabled);
            Seconds(0.6f);
            Assert.All(renderers, r => Assert.Equal(0f, Erosion(r)));
            Assert.All(renderers, r => Assert.False(r.enabled));

            // Restore acts at once, without a frame, setting every renderer back to 1 and enabling
            // it again.
            driver.Restore();
            Assert.All(renderers, r => Assert.Equal(1f, Erosion(r)));
            Assert.All(renderers, r => Assert.True(r.enabled));
        }

        [Fact]
        public void DecalLayFlat_FacesStraightUpKeepingItsYaw()
        {
            GameObject go = Make("Decal");
            go.SetActive(false);
            // Starts with pitch 30, yaw 70 and roll 10; only the yaw should survive.
            go.transform.rotation = Quaternion.Euler(30f, 70f, 10f);
            go.AddComponent<DecalLayFlat>();
            go.SetActive(true);

            // Forward is turned to point down, and up becomes world forward turned by the 70
            // degree yaw.
            Vector3 expectedUp = Quaternion.Euler(0f, 70f, 0f) * Vector3.forward;
            Assert.True(Vector3.Distance(go.transform.forward, Vector3.down) < 1e-4f);
            Assert.True(Vector3.Distance(go.transform.up, expectedUp) < 1e-4f);
        }

        [Fact]
        public void RandomActivation_GroupSharesOneRollEachInItsWindow()
        {
            bool sawFirst = false, sawSecond = false;
            for (int seed = 1; seed <= 20; seed++)
            {
                // Fixed seeds make the 20 runs repeatable.
                Random.InitState(seed);
                GameObject root = Make("Skin" + seed);
                root.SetActive(false);
                GameObject first = Make("First", root.transform), second = Make("Second", root.transform), never = Make("Never", root.transform);
                var a = first.AddComponent<ComponentActivateRandomRuntime>();
                // Windows [0, 0.5) and [0.5, 1) in group 1 share one roll, so exactly one of the
                // two objects stays active.
                a.Group = 1; a.SelectionStart = 0f; a.Probability = 0.5f;
                var b = second.AddComponent<ComponentActivateRandomRuntime>();
                b.Group = 1; b.SelectionStart = 0.5f; b.Probability = 0.5f;
                // Probability 0 means this object never stays active whatever the roll.
                never.AddComponent<ComponentActivateRandomRuntime>().Probability = 0f;
                root.SetActive(true);

                Assert.NotEqual(first.activeSelf, second.activeSelf); // one shared roll, disjoint windows
                Assert.False(never.activeSelf);
                sawFirst |= first.activeSelf;
                sawSecond |= second.activeSelf;
            }
            // Across the 20 seeds each window must win at least once, which shows the roll is not
            // stuck on one side.
            Assert.True(sawFirst && sawSecond);
        }

        [Fact]
        public void BloodBond_RenamesItselfAndItsColliderObjects()
        {
            GameObject root = Make("CashStack");
            root.SetActive(false);
            GameObject bill = Make("Bill", root.transform);
            bill.AddComponent<BoxCollider>();
            GameObject art = Make("Art", root.transform);
            root.AddComponent<BloodBondSR>();
            root.SetActive(true);

            // The root and the child with a collider both take the given name; the child without a
            // collider keeps its own.
            Assert.Equal("Ammo_69_CashMoney_D100(Clone)", root.name);
            Assert.Equal("Ammo_69_CashMoney_D100(Clone)", bill.name);
            Assert.Equal("Art", art.name);
        }

        [Fact]
        public void CooldownSound_PlaysAfterTheThresholdOfShotsInARow()
        {
            GameObject root = Make("LAR");
            root.SetActive(false);
            root.AddComponent<Rigidbody>();
            FVRFireArmChamber chamber = Chamber(root.transform, "Chamber", (FireArmRoundType)0, Vector3.zero);
            var gun = root.AddComponent<ClosedBoltWeapon>();
            gun.Chamber = chamber;
            var cooldown = root.AddComponent<CooldownSound>();
            cooldown.audioClips = new[] { Clip(1f) };
            cooldown.minShots = cooldown.maxShots = 3;
            cooldown.minDelay = cooldown.maxDelay = 0.5f;
            root.SetActive(true);
            FVRFireArmRound round = RoundPrefab((FireArmRoundType)0);
            Frames();
            // The source is fetched only after activation and a frame.
            AudioSource source = root.GetComponent<AudioSource>();
            // Each shot loads the round, steps a frame, fires the chamber and lets five frames
            // pass.
            void Shot() { chamber.SetRound(round); Frames(); chamber.Fire(); Frames(5); }

            Shot();
            Seconds(2f); // past resetTime: the count starts again
            // Shots two, three and four make three in a row; the third of these reaches the
            // threshold of 3.
            Shot();
            Shot();
            Seconds(1.2f); // still within resetTime of the last shot
            Assert.False(source.isPlaying);
            Shot();
            // The 0.5 s delay keeps the sound off at 0.4 s; by 0.6 s it is playing.
            Seconds(0.4f);
            Assert.False(source.isPlaying);
            Seconds(0.2f);
            Assert.True(source.isPlaying);
        }
    }
}
