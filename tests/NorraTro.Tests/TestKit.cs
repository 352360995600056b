using System;
using System.Collections.Generic;
using System.IO;
using FistVR;
using UnityEngine;
using Xunit;

// The engine stand-in is one global world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorraTro.Tests
{
    /// <summary>
    /// A fresh world for each test, as the game has it when a gun is spawned: the engine reset, GM's
    /// movement manager with two hands, a player body and scene settings; the console is captured so
    /// the game stand-in's "[FistVR] ..." lines can be read.
    /// </summary>
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Every engine step is 0.02 s, 50 frames per second.
        /// </summary>
        protected const float Dt = 0.02f;

        /// <summary>The hand that holds the gun; OtherHand is the left one.</summary>
        protected readonly FVRViveHand Hand;
        protected readonly FVRViveHand OtherHand;

        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_console = Console.Out;

        protected World()
        {
            // Reset comes first so nothing from a previous test is left in the engine.
            EngineLoop.Reset();
            Console.SetOut(m_log);
            OtherHand = new GameObject("LeftHand").AddComponent<FVRViveHand>();
            Hand = new GameObject("RightHand").AddComponent<FVRViveHand>();
            Hand.OtherHand = OtherHand;
            OtherHand.OtherHand = Hand;
            OtherHand.transform.position = new Vector3(0f, 5f, 0f); // out of reach of hammers
            // Hands are listed left first, then right.
            GM.CurrentMovementManager = new FVRMovementManager { Hands = new[] { OtherHand, Hand } };
            GM.CurrentPlayerBody = new FVRPlayerBody();
            GM.CurrentSceneSettings = new FVRSceneSettings();
            // The list is static and lives across tests, so it has to be emptied for each.
            Spawned.Rounds.Clear();
        }

        public void Dispose()
        {
            // The real console is restored before the reset so nothing more lands in this test's
            // log.
            Console.SetOut(m_console);
            EngineLoop.Reset();
        }

        protected string Log { get { return m_log.ToString(); } }

        /// <summary>How many times a text appears in the log since the last ClearLog.</summary>
        protected int Logged(string text)
        {
            int count = 0;
            // Matches are counted without overlap, using ordinal comparison; each search starts
            // after the previous match.
            for (int i = Log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = Log.IndexOf(text, i + text.Length, StringComparison.Ordinal)) count++;
            return count;
        }

        protected void ClearLog() { m_log.GetStringBuilder().Length = 0; }

        protected static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step(Dt);
        }

        /// <summary>
        /// The 1e-4 absorbs float error: 0.2 / 0.02 comes out a little over 10 and must give ten
        /// frames, not eleven.
        /// </summary>
        protected static void Seconds(float seconds) { Frames((int)System.Math.Ceiling(seconds / Dt - 1e-4)); }

        // ---- Hand input, each press held for one frame and let go (axes and the trigger stay) ----

        protected static void Touchpad(FVRViveHand hand, Vector2 axes)
        {
            hand.Input.TouchpadAxes = axes;
            hand.Input.TouchpadPressed = true;
            hand.Input.TouchpadDown = true;
            Frames();
            hand.Input.TouchpadDown = false;
            hand.Input.TouchpadPressed = false;
        }

        protected static void ButtonA(FVRViveHand hand)
        {
            hand.Input.AXButtonDown = true;
            Frames();
            hand.Input.AXButtonDown = false;
        }

        protected static void ButtonB(FVRViveHand hand)
        {
            hand.Input.BYButtonDown = true;
            hand.Input.BYButtonPressed = true;
            Frames();
            hand.Input.BYButtonDown = false;
            hand.Input.BYButtonPressed = false;
        }

        /// <summary>Pulls the trigger fully for one frame, then lets it go for one frame.</summary>
        protected static void Trigger(FVRViveHand hand)
        {
            hand.Input.TriggerFloat = 1f;
            hand.Input.TriggerDown = true;
            Frames();
            hand.Input.TriggerDown = false;
            hand.Input.TriggerFloat = 0f;
            Frames();
        }

        /// <summary>Added to a round prefab, records every copy of it that wakes: the loose rounds a gun lets go.</summary>
        protected sealed class Spawned : MonoBehaviour
        {
            public static readonly List<FVRFireArmRound> Rounds = new List<FVRFireArmRound>();

            /// <summary>
            /// Unity appends "(Clone)" to instantiated copies, so the prefab itself is never
            /// recorded.
            /// </summary>
            private void Awake() { if (name.EndsWith("(Clone)")) Rounds.Add(GetComponent<FVRFireArmRound>()); }
        }

        // ---- Prefab parts ----

        protected static GameObject Make(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A box mesh of the given size centred at its origin.</summary>
        protected static Mesh Box(Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var mesh = new Mesh();
            // Two corner vertices are enough for RecalculateBounds; the mesh is used only for its
            // bounds.
            mesh.vertices = new[] { -e, e };
            mesh.RecalculateBounds();
            return mesh;
        }

        protected static void AddMesh(GameObject go, Vector3 size)
        {
            go.AddComponent<MeshFilter>().sharedMesh = Box(size);
            go.AddComponent<MeshRenderer>();
        }

        /// <summary>A loose round, as the ammo prefabs are: mesh, collider and rigidbody, 4 cm long along Z; its copies are recorded in Spawned.</summary>
        protected static FVRFireArmRound RoundPrefab(FireArmRoundType type, FireArmRoundClass roundClass = (FireArmRoundClass)0)
        {
            GameObject go = Make("Round_" + (int)type);
            // The prefab is parked far below the scene, away from the gun.
            go.transform.position = new Vector3(0f, -50f, 0f);
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.01f, 0.01f, 0.04f);
            AddMesh(go, new Vector3(0.01f, 0.01f, 0.04f));
            var round = go.AddComponent<FVRFireArmRound>();
            round.RoundType = type;
            round.RoundClass = roundClass;
            go.AddComponent<Spawned>();
            return round;
        }

        /// <summary>
        /// A revolver cylinder under the parent: a 4 cm cylinder mesh, and its chambers around local Z,
        /// pointing forward (+Z), each with a trigger collider and a proxy mesh.
        /// </summary>
        protected static SingleActionRevolverCylinder Cylinder(Transform parent, int chambers, FireArmRoundType type)
        {
            GameObject go = Make("Cylinder", parent);
            AddMesh(go, new Vector3(0.04f, 0.04f, 0.04f));
            var cylinder = go.AddComponent<SingleActionRevolverCylinder>();
            cylinder.NumChambers = chambers;
            cylinder.Chambers = new FVRFireArmChamber[chambers];
            for (int i = 0; i < chambers; i++)
            {
                // Chambers sit 1.2 cm off the axis, chamber i turned -i × 360° / chambers about Z;
                // with six, 60° apart.
                cylinder.Chambers[i] = Chamber(go.transform, "Chamber" + i, type,
                    Quaternion.Euler(0f, 0f, -i * 360f / chambers) * new Vector3(0f, 0.012f, 0f));
            }
            return cylinder;
        }

        protected static FVRFireArmChamber Chamber(Transform parent, string name, FireArmRoundType type, Vector3 localPos)
        {
            GameObject go = Make(name, parent);
            go.transform.localPosition = localPos;
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            // The trigger collider matches the round's 4 cm length along Z.
            col.size = new Vector3(0.01f, 0.01f, 0.04f);
            GameObject proxy = Make("Proxy", go.transform);
            var chamber = go.AddComponent<FVRFireArmChamber>();
            chamber.RoundType = type;
            chamber.ProxyRound = proxy.transform;
            chamber.ProxyMesh = proxy.AddComponent<MeshFilter>();
            chamber.ProxyRenderer = proxy.AddComponent<MeshRenderer>();
            return chamber;
        }

        /// <summary>Loads every chamber with the round; spent ones as fired cases.</summary>
        protected static void Load(FVRFireArmChamber[] chambers, FVRFireArmRound round, bool spent = false)
        {
            foreach (FVRFireArmChamber chamber in chambers)
            {
                chamber.SetRound(round);
                // Fire leaves each chamber holding a spent case of the same prefab.
                if (spent) chamber.Fire();
            }
        }

        /// <summary>A transform under the parent, for poses, hammers, triggers and such.</summary>
        protected static Transform Part(Transform parent, string name)
        {
            return Make(name, parent).transform;
        }
    }
}
