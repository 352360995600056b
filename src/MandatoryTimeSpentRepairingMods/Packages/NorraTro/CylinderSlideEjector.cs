using FistVR;
using System.Collections.Generic;
using UnityEngine;

namespace GarlaTro.Revolver
{
    /// <summary>
    /// Slide a fired case along its chamber axis out of a revolver cylinder, then hand it
    /// to the sim. A mesh-only proxy travels out of the chamber while the chamber is
    /// emptied; at the end of the stroke a real round is spawned and thrown along the
    /// ejection axis. Spawned rounds ignore the gun's colliders for GhostTime.
    /// One ejector per revolver; multiple rounds can travel at once.
    /// </summary>
    public class CylinderSlideEjector
    {
        const float MaxStroke = 0.15f;   // safety clamp on the measured distance
        const float GhostTime = 0.4f;    // spawned round ignores the gun's colliders
        const float GhostDepenSpeed = 1f; // depenetration speed cap for spawned rounds
        const float SlideTime = 0.1f;    // seconds for the creep
        const string ProxyName = "EjectingRoundProxy"; // in-flight proxies, left out of the measure
        public float Clearance = 0.003f; // extra travel beyond the measured stroke (m)
        public float ReleaseSpeed = 1f;  // m/s for the thrown (non-gravity) drop

        class EjectingRound
        {
            public FVRFireArmRound Prefab;
            public bool Spent;
            public Transform Proxy;
            public Vector3 StartLocal;   // in cylinder space
            public Vector3 DirLocal;
            public float Distance;
            public float Travelled;
            public FVRFireArmChamber Chamber; // for put-back
            public bool Gravity;
            public float Speed;              // gravity-accumulated along the ejection axis
            public Transform GunRoot;        // gun this round comes from
        }

        // One released round: ignore collisions between its own colliders and anything
        // under the gun's root transform, restored after GhostTime.
        class Ghost
        {
            public Rigidbody Body;
            public Collider[] RoundCols;
            public Collider[] GunCols;
            public float Until;
        }

        readonly List<EjectingRound> m_ejecting = new List<EjectingRound>();
        readonly List<Ghost> m_ghosts = new List<Ghost>();

        /// <summary>
        /// One round slides out of the cylinder at the timed rate. Returns false if the
        /// cylinder is missing or the chamber is empty.
        /// </summary>
        public bool Eject(SingleActionRevolverCylinder cylinder, FVRFireArmChamber chamber)
        {
            if (cylinder == null) return false;
            // forward is left at its default of false, so the round slides out along the chamber's
            // -forward axis.
            return Begin(cylinder.transform, cylinder.Chambers, chamber, false);
        }

        /// <summary>
        /// Timed slide for an arbitrary cylinder transform.
        /// </summary>
        /// <param name="cylinderRoot">Spinning parent.</param>
        /// <param name="chambers">The cylinder's FVRFireArmChamber children.</param>
        /// <param name="chamber">Chamber whose round slides out.</param>
        /// <param name="forward">True slides the round along the chamber's forward axis.</param>
        /// <returns>True if a slide was started.</returns>
        public bool Eject(Transform cylinderRoot, FVRFireArmChamber[] chambers,
            FVRFireArmChamber chamber, bool forward)
        {
            // This overload is always timed. It never uses the gravity mode, whatever the tilt.
            return Begin(cylinderRoot, chambers, chamber, false, forward);
        }

        /// <summary>
        /// Tilt-driven variant for a single-action cylinder.
        /// </summary>
        /// <param name="cylinder">Cylinder.</param>
        /// <param name="chamber">Fired chamber.</param>
        /// <param name="minTiltDegrees">Minimum tilt of the ejection axis towards gravity.</param>
        /// <returns>True if a slide was started.</returns>
        public bool TryGravityEject(SingleActionRevolverCylinder cylinder, FVRFireArmChamber chamber,
            float minTiltDegrees)
        {
            if (cylinder == null) return false;
            return TryGravityEject(cylinder.transform, cylinder.Chambers, chamber, minTiltDegrees, false);
        }

        /// <summary>
        /// Tilt-driven variant: a spent round slides out only when the ejection axis points
        /// towards gravity by at least minTiltDegrees; it then accelerates under the gravity
        /// component along that axis.
        /// </summary>
        /// <param name="cylinderRoot">Cylinder root transform.</param>
        /// <param name="chambers">Array of FVRFireArmChambers.</param>
        /// <param name="chamber">Fired chamber.</param>
        /// <param name="minTiltDegrees">Minimum tilt in degrees (clamped to 1..89).</param>
        /// <param name="forward">True uses the chamber's forward axis as ejection direction.</param>
        /// <returns>True if a slide was started.</returns>
        public bool TryGravityEject(Transform cylinderRoot, FVRFireArmChamber[] chambers,
            FVRFireArmChamber chamber, float minTiltDegrees, bool forward)
        {
            // Unlike the timed path, only a spent round can fall out. A live round stays put.
            if (cylinderRoot == null || chamber == null || !chamber.IsFull || !chamber.IsSpent)
                return false;

            Vector3 grav = Physics.gravity.normalized;
            Vector3 chamberDir = forward ? chamber.transform.forward : -chamber.transform.forward;
            // This is the cosine of the angle between the axis and gravity. Comparing it with
            // sin(minTilt) requires the axis to be at least minTilt below horizontal. Example: 30
            // degrees gives 0.5, so the axis must be within 60 degrees of straight down.
            float planar = Vector3.Dot(chamberDir, grav);
            if (planar < Mathf.Sin(Mathf.Clamp(minTiltDegrees, 1f, 89f) * Mathf.Deg2Rad))
                return false;
            return Begin(cylinderRoot, chambers, chamber, true, forward);
        }

        /// <param name="cylinder">Cylinder transform.</param>
        /// <param name="chambers">Chambers array.</param>
        /// <param name="chamber">Chamber.</param>
        /// <param name="gravity">True for gravity.</param>
        /// <param name="forward">True to launch forward.</param>
        /// <returns>Bool.</returns>
        bool Begin(Transform cylinder, FVRFireArmChamber[] chambers,
            FVRFireArmChamber chamber, bool gravity, bool forward = false)
        {
            // Live rounds are accepted here. Their Spent flag is recorded and restored on put-back
            // or release.
            if (cylinder == null || chamber == null || !chamber.IsFull) return false;
            var prefab = chamber.GetRound();
            if (prefab == null) return false;

            Transform ct = chamber.transform;
            Vector3 dirW = forward ? ct.forward : -ct.forward;
            // Start and direction are kept in cylinder space so the proxy follows the cylinder as
            // it turns. DirLocal is left unnormalized so local offsets map back to world metres.
            // Example: with cylinder scale 2 its length is 0.5, so 0.1 m of travel is 0.05 local
            // units.
            var er = new EjectingRound
            {
                Prefab = prefab,
                Spent = chamber.IsSpent,
                StartLocal = cylinder.InverseTransformPoint(ct.position),
                DirLocal = cylinder.InverseTransformVector(dirW),
                Travelled = 0f,
                Chamber = chamber
            };

            // Gun this round comes from; the released round ignores its colliders for GhostTime.
            var selfGun = cylinder.GetComponentInParent<FVRPhysicalObject>();
            // With no FVRPhysicalObject above the cylinder, the whole scene root counts as the
            // gun.
            er.GunRoot = selfGun != null ? selfGun.transform : cylinder.root;
            er.Gravity = gravity;
            er.Speed = 0f;

            // Proxy mesh source: the chamber's own proxy display.
            Mesh mesh = chamber.ProxyMesh != null ? chamber.ProxyMesh.sharedMesh : null;
            Material mat = chamber.ProxyRenderer != null ? chamber.ProxyRenderer.sharedMaterial : null;
            // Without a chamber proxy, the round mesh is taken at unit world scale.
            Vector3 worldScale = chamber.ProxyRound != null ? chamber.ProxyRound.lossyScale : Vector3.one;
            // Fallbacks: the round's fired-state renderer, then any MeshFilter on the round.
            if (mesh == null)
            {
                MeshFilter mf = null;
                if (prefab.FiredRenderer != null)
                    mf = prefab.FiredRenderer.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                    mf = prefab.GetComponentInChildren<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    mesh = mf.sharedMesh;
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mr != null) mat = mr.sharedMaterial;
                }
                else
                {
                    // With no mesh there is no proxy, so the round is spawned straight at the end
                    // of the stroke.
                    Debug.LogWarning("CylinderSlideEjector: no mesh found for '" + prefab.name + "' in chamber '" + chamber.name + "'; it will drop without a slide.", chamber);
                }
            }
            // With no round mesh the stroke is measured from the chamber origin. The stroke is in
            // world metres.
            er.Distance = MeasureClearDistance(cylinder, chambers, ct, mesh, worldScale, dirW) + Clearance;
            if (er.Distance > MaxStroke)
            {
                Debug.LogWarning("CylinderSlideEjector: measured stroke " + er.Distance +
                    " m on '" + cylinder.name + "' exceeds " + MaxStroke +
                    " m; clamping. Check meshes/scale under the Cylinder.", cylinder);
                er.Distance = MaxStroke;
            }

            // Measurement happens before the proxy exists. Other proxies are skipped by name.
            if (mesh != null)
                er.Proxy = CreateProxy(cylinder, ct, mesh, mat, worldScale);

            // Empty the chamber; the proxy stands in for the round while it travels.
            chamber.SetRound(null);

            // A gravity round released here starts at rest; a timed one gets ReleaseSpeed.
            if (er.Proxy == null)
            {
                // Nothing to animate: release the round at the end of the stroke.
                ReleaseRound(er, ct.position + dirW * er.Distance, ct.rotation, dirW,
                    gravity ? 0f : ReleaseSpeed);
                return true;
            }

            // Places the proxy before the first Tick so it never shows at the cylinder origin.
            ApplyProxyPose(er);
            m_ejecting.Add(er);
            return true;
        }

        /// <summary>
        /// Advance ghosts and in-flight slides; call once per frame.
        /// </summary>
        public void Tick()
        {
            // Restore collisions for ghosts whose GhostTime elapsed; drop destroyed ones.
            for (int i = m_ghosts.Count - 1; i >= 0; i--)
            {
                // The round is gone. Its collision pairs are not restored, and the entry is just
                // dropped.
                if (m_ghosts[i].Body == null)
                {
                    m_ghosts.RemoveAt(i);
                    continue;
                }
                // Uses scaled Time.time, so GhostTime stretches with slow motion.
                if (Time.time >= m_ghosts[i].Until)
                {
                    SetGhostIgnore(m_ghosts[i], false);
                    m_ghosts.RemoveAt(i);
                }
            }

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = m_ejecting.Count - 1; i >= 0; i--)
            {
                var er = m_ejecting[i];
                // If the proxy was destroyed elsewhere, the entry is dropped and no round is
                // spawned.
                if (er.Proxy == null) { m_ejecting.RemoveAt(i); continue; }

                // The direction is recomputed each frame because the cylinder may have turned
                // since the slide began.
                Vector3 dirW = er.Proxy.parent.TransformVector(er.DirLocal).normalized;
                if (er.Gravity)
                {
                    // Only the gravity component along the ejection axis moves the case,
                    // and it never moves backwards.
                    float g = Vector3.Dot(dirW, Physics.gravity);
                    // Example: with the axis straight down at 90 fps, speed grows by about 0.109
                    // m/s per frame. Speed is clamped so it never goes negative.
                    er.Speed = Mathf.Max(0f, er.Speed + g * Time.deltaTime);
                    er.Travelled = Mathf.Min(er.Distance, er.Travelled + er.Speed * Time.deltaTime);
                    // A case that is still moving coasts on until its speed reaches 0. Travelled
                    // never decreases, so a stalled case snaps back from wherever it stopped.
                    if (er.Speed <= 0f && g <= 0f)
                    {
                        // At rest with no push left: put it back into the chamber.
                        PutBack(er);
                        m_ejecting.RemoveAt(i);
                        continue;
                    }
                }
                else
                {
                    // Constant speed covers the whole stroke in SlideTime. Example: a 0.05 m
                    // stroke moves at 0.5 m/s, about 0.0056 m per frame at 90 fps.
                    float step = er.Distance / SlideTime * Time.deltaTime;
                    er.Travelled = Mathf.MoveTowards(er.Travelled, er.Distance, step);
                }
                ApplyProxyPose(er);

                if (er.Travelled >= er.Distance)
                {
                    // A gravity round leaves with the speed it built up; a timed one leaves with
                    // ReleaseSpeed.
                    ReleaseRound(er, er.Proxy.position, er.Proxy.rotation, dirW,
                        er.Gravity ? er.Speed : ReleaseSpeed);
                    m_ejecting.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Destroy any in-flight proxies and ghost collider links (scene teardown).
        /// </summary>
        public void Clear()
        {
            // Rounds still sliding are destroyed. They are neither spawned nor put back.
            for (int i = 0; i < m_ejecting.Count; i++)
                if (m_ejecting[i].Proxy != null)
                    Object.Destroy(m_ejecting[i].Proxy.gameObject);
            m_ejecting.Clear();
            for (int i = 0; i < m_ghosts.Count; i++)
                SetGhostIgnore(m_ghosts[i], false);
            m_ghosts.Clear();
        }

        /// <summary>
        /// Ignore collision pairs between the round's own colliders and colliders attached to the gun.
        /// </summary>
        /// <param name="gh">Gh.</param>
        /// <param name="ignore">True to ignore collisions.</param>
        static void SetGhostIgnore(Ghost gh, bool ignore)
        {
            for (int r = 0; r < gh.RoundCols.Length; r++)
            {
                if (gh.RoundCols[r] == null) continue;
                // This makes one IgnoreCollision call per round/gun collider pair, so the cost
                // grows with both counts.
                for (int g = 0; g < gh.GunCols.Length; g++)
                {
                    // Skips a collider paired with itself, which can occur when the round already
                    // sits under the gun root.
                    if (gh.GunCols[g] != null && gh.GunCols[g] != gh.RoundCols[r])
                        Physics.IgnoreCollision(gh.RoundCols[r], gh.GunCols[g], ignore);
                }
            }
        }

        /// <summary>
        /// Create a mesh-only proxy under the cylinder with the chamber's rotation, scaled to
        /// world size. The proxy has no colliders and no round script.
        /// </summary>
        /// <param name="cyl">Cylinder root (proxy parent).</param>
        /// <param name="chamberT">Chamber transform (rotation source).</param>
        /// <param name="mesh">Display mesh.</param>
        /// <param name="mat">Material.</param>
        /// <param name="worldScale">World scale of the live proxy.</param>
        /// <returns>Transform of the new proxy.</returns>
        static Transform CreateProxy(Transform cyl, Transform chamberT, Mesh mesh,
            Material mat, Vector3 worldScale)
        {
            var go = new GameObject(ProxyName);
            var t = go.transform;
            // The local transform is kept as identity under the cylinder. The position comes later
            // from ApplyProxyPose.
            t.SetParent(cyl, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // Same orientation as the chamber; child scale undoes the cylinder's scale.
            t.rotation = chamberT.rotation;
            Vector3 cs = cyl.lossyScale;
            // Divides out the cylinder's scale so the proxy keeps the chamber proxy's world size.
            // Example: world scale 1 under a 0.5 cylinder gives local scale 2. A zero axis falls
            // back to 1 to avoid dividing by zero.
            t.localScale = new Vector3(
                cs.x == 0f ? 1f : worldScale.x / cs.x,
                cs.y == 0f ? 1f : worldScale.y / cs.y,
                cs.z == 0f ? 1f : worldScale.z / cs.z);
            return t;
        }

        /// <summary>
        /// Place the proxy at its travelled distance along the ejection axis.
        /// </summary>
        /// <param name="er">Ejecting round.</param>
        static void ApplyProxyPose(EjectingRound er)
        {
            er.Proxy.localPosition = er.StartLocal + er.DirLocal * er.Travelled;
        }

        /// <summary>
        /// Return a stalled round to its chamber if the chamber is still empty, otherwise
        /// drop it where it stands.
        /// </summary>
        /// <param name="er">Ejecting round.</param>
        void PutBack(EjectingRound er)
        {
            // These fallbacks only apply when the proxy is already gone.
            Vector3 pos = er.Proxy != null ? er.Proxy.position : Vector3.zero;
            Quaternion rot = er.Proxy != null ? er.Proxy.rotation : Quaternion.identity;
            Vector3 dirW = er.Proxy != null
                ? er.Proxy.parent.TransformVector(er.DirLocal).normalized
                : Vector3.down;
            // If the chamber was refilled during the slide, the case is dropped at rest instead.
            if (er.Chamber != null && !er.Chamber.IsFull && er.Prefab != null)
            {
                if (er.Proxy != null)
                    Object.Destroy(er.Proxy.gameObject);
                er.Chamber.SetRound(er.Prefab, false);
                // Puts back the spent state recorded when the slide began.
                er.Chamber.IsSpent = er.Spent;
                er.Chamber.UpdateProxyDisplay();
            }
            else
            {
                ReleaseRound(er, pos, rot, dirW, 0f);
            }
        }

        /// <summary>
        /// Cap the round's depenetration speed and let it ignore the gun's colliders for GhostTime.
        /// </summary>
        /// <param name="round">Released round.</param>
        /// <param name="gunRoot">Root of the gun it left.</param>
        public void GhostFromGun(FVRFireArmRound round, Transform gunRoot)
        {
            if (round == null || round.RootRigidbody == null) return;
            // The cap is applied even when there is no gun root to ignore.
            round.RootRigidbody.maxDepenetrationVelocity = GhostDepenSpeed;
            if (gunRoot == null) return;
            var gh = new Ghost
            {
                Body = round.RootRigidbody,
                RoundCols = round.GetComponentsInChildren<Collider>(true),
                GunCols = gunRoot.GetComponentsInChildren<Collider>(true),
                Until = Time.time + GhostTime
            };
            SetGhostIgnore(gh, true);
            m_ghosts.Add(gh);
        }

        /// <summary>
        /// Destroy the proxy and spawn a real round thrown along the ejection axis.
        /// </summary>
        /// <param name="er">Ejecting round.</param>
        /// <param name="pos">Spawn position.</param>
        /// <param name="rot">Spawn rotation.</param>
        /// <param name="worldDir">Ejection direction.</param>
        /// <param name="speed">Release speed (m/s).</param>
        void ReleaseRound(EjectingRound er, Vector3 pos, Quaternion rot, Vector3 worldDir, float speed)
        {
            if (er.Proxy != null)
                Object.Destroy(er.Proxy.gameObject);
            // The proxy is always destroyed. Caseless rounds spawn nothing after that.
            if (er.Prefab == null || er.Prefab.IsCaseless) return;

            Vector3 vel = worldDir * speed;
            // Scales the speed randomly between 70% and 100% of the given value, then adds the
            // player's movement velocity. Example: 1 m/s becomes 0.7 to 1.0 m/s relative to the
            // player.
            vel = Vector3.Lerp(vel * 0.7f, vel, Random.value) + GM.CurrentMovementManager.GetFilteredVel();
            var go = Object.Instantiate<GameObject>(er.Prefab.gameObject,
                pos + worldDir * speed * Time.deltaTime, rot);
            var round = go.GetComponent<FVRFireArmRound>();
            if (round == null) return;

            round.SetIFF(GM.CurrentPlayerBody.GetPlayerIFF());
            round.RootRigidbody.velocity = vel;
            round.RootRigidbody.maxAngularVelocity = 200f;
            // Drops any angular velocity so the spawned case starts without spin.
            round.RootRigidbody.angularVelocity = Vector3.zero;
            GhostFromGun(round, er.GunRoot);
            // Only spent cases go through Fire; live rounds are spawned as-is.
            if (er.Spent)
            {
                round.SetKillCounting(true);
                round.Fire();
            }
        }

        /// <summary>
        /// Distance along the ejection axis the round must travel to clear the cylinder:
        /// the far edge of the visible meshes under the cylinder (mesh filters, skinned
        /// meshes and vertices of bones under the cylinder), minus the near edge of the
        /// round's own bounds. Meshes under the chambers are ignored.
        /// </summary>
        /// <param name="cylinder">Cylinder transform.</param>
        /// <param name="chambers">Chambers array.</param>
        /// <param name="ct">Chamber transform.</param>
        /// <param name="roundMesh">Round mesh.</param>
        /// <param name="worldScale">World scale.</param>
        /// <param name="dir">Direction.</param>
        /// <returns>Float.</returns>
        static float MeasureClearDistance(Transform cylinder, FVRFireArmChamber[] chambers,
            Transform ct, Mesh roundMesh, Vector3 worldScale, Vector3 dir)
        {
            Vector3 origin = ct.position;
            // Without a round mesh, min stays 0, so the stroke runs from the chamber origin.
            float min = 0, max = 0;
            if (roundMesh != null)
            {
                // The round's own footprint along the axis.
                var m = Matrix4x4.TRS(ct.position, ct.rotation, worldScale);
                // Seeded so ProjectBounds can only widen the range.
                min = float.MaxValue; max = float.MinValue;
                ProjectBounds(roundMesh.bounds, m, origin, dir, ref min, ref max);
            }

            float gMin = float.MaxValue, gMax = float.MinValue;
            bool any = false;
            // Inactive objects are left out. Disabled renderers are filtered just below.
            var filters = cylinder.GetComponentsInChildren<MeshFilter>(false);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i].sharedMesh == null) continue;
                if (!IsVisible(filters[i].GetComponent<Renderer>())) continue;
                if (IsUnderChamber(chambers, filters[i].transform)) continue;
                if (filters[i].name == ProxyName) continue; // a round still sliding out
                ProjectBounds(filters[i].sharedMesh.bounds, filters[i].transform.localToWorldMatrix,
                    origin, dir, ref gMin, ref gMax);
                any = true;
            }
            var skinned = cylinder.GetComponentsInChildren<SkinnedMeshRenderer>(false);
            for (int i = 0; i < skinned.Length; i++)
            {
                if (skinned[i].sharedMesh == null || !skinned[i].enabled) continue;
                if (IsUnderChamber(chambers, skinned[i].transform)) continue;
                ProjectBounds(skinned[i].sharedMesh.bounds, skinned[i].transform.localToWorldMatrix,
                    origin, dir, ref gMin, ref gMax);
                any = true;
            }
            if (MeasureBoneVertices(cylinder, chambers, origin, dir, ref gMin, ref gMax)) any = true;
            // If nothing was measured, the far edge is the chamber origin, and the stroke is just
            // the round's near-edge offset.
            if (!any) { gMin = 0; gMax = 0; }

            // From the round's near edge to the far edge of the cylinder.
            return Mathf.Max(0f, gMax - min);
        }

        /// <summary>
        /// Projects vertices of skinned meshes anywhere on the gun whose dominant bone lies
        /// under the cylinder (and not under a chamber), using the bones' current poses.
        /// </summary>
        /// <param name="cylinder">Cylinder transform.</param>
        /// <param name="chambers">Chambers array.</param>
        /// <param name="origin">Starting point.</param>
        /// <param name="dir">Direction.</param>
        /// <param name="min">Min.</param>
        /// <param name="max">Max.</param>
        /// <returns>Bool.</returns>
        static bool MeasureBoneVertices(Transform cylinder, FVRFireArmChamber[] chambers,
            Vector3 origin, Vector3 dir, ref float min, ref float max)
        {
            // Search the whole gun, not only the cylinder's hierarchy.
            Transform root = cylinder.root;
            var phys = cylinder.GetComponentInParent<FVRPhysicalObject>();
            // Covers skinned meshes placed outside the cylinder but driven by cylinder bones.
            if (phys != null) root = phys.transform;

            bool any = false;
            var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(false);
            for (int s = 0; s < skinned.Length; s++)
            {
                var smr = skinned[s];
                var mesh = smr.sharedMesh;
                if (mesh == null || !smr.enabled) continue;

                // Only meshes with at least one bone under the cylinder.
                var bones = smr.bones;
                // Bones under a chamber are excluded, matching the mesh filters and skinned
                // renderers above.
                var underCyl = new bool[bones.Length];
                bool has = false;
                for (int b = 0; b < bones.Length; b++)
                {
                    if (bones[b] != null && bones[b].IsChildOf(cylinder) &&
                        !IsUnderChamber(chambers, bones[b]))
                    { underCyl[b] = true; has = true; }
                }
                if (!has) continue;

                // These getters return copied arrays, so each ejection allocates per skinned mesh.
                var verts = mesh.vertices;
                var weights = mesh.boneWeights;
                var bindposes = mesh.bindposes;
                // Meshes without one weight per vertex cannot be mapped to bones and are skipped.
                if (verts.Length == 0 || weights.Length != verts.Length) continue;

                for (int i = 0; i < verts.Length; i++)
                {
                    var bw = weights[i];
                    // The heaviest bone wins. On a tie the lower slot is kept.
                    int idx = bw.boneIndex0; float ww = bw.weight0;
                    if (bw.weight1 > ww) { ww = bw.weight1; idx = bw.boneIndex1; }
                    if (bw.weight2 > ww) { ww = bw.weight2; idx = bw.boneIndex2; }
                    if (bw.weight3 > ww) { ww = bw.weight3; idx = bw.boneIndex3; }
                    // Dominant influence only.
                    if (idx < 0 || idx >= bones.Length || !underCyl[idx]) continue;

                    // The current bone matrix times the bindpose places the vertex as if it were
                    // fully bound to that one bone.
                    Vector3 wp = (bones[idx].localToWorldMatrix * bindposes[idx]).MultiplyPoint3x4(verts[i]);
                    float p = Vector3.Dot(wp - origin, dir);
                    if (p < min) min = p;
                    if (p > max) max = p;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Whether a renderer exists and is enabled.
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        static bool IsVisible(Renderer r) { return r != null && r.enabled; }

        /// <summary>
        /// Whether the transform lives under one of the gun's chamber objects.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        static bool IsUnderChamber(FVRFireArmChamber[] chambers, Transform t)
        {
            for (int i = 0; i < chambers.Length; i++)
                if (chambers[i] != null && t.IsChildOf(chambers[i].transform)) return true;
            return false;
        }

        /// <summary>
        /// Min/max of a local-space bounds' 8 corners transformed to world, projected on dir.
        /// </summary>
        /// <param name="b">Bounds.</param>
        /// <param name="m">Matrix 4x4.</param>
        /// <param name="origin">Starting point.</param>
        /// <param name="dir">Direction.</param>
        /// <param name="min">Min.</param>
        /// <param name="max">Max.</param>
        static void ProjectBounds(Bounds b, Matrix4x4 m, Vector3 origin, Vector3 dir,
            ref float min, ref float max)
        {
            Vector3 c = b.center, e = b.extents;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight corners.
                Vector3 corner = new Vector3(
                    c.x + ((i & 1) != 0 ? e.x : -e.x),
                    c.y + ((i & 2) != 0 ? e.y : -e.y),
                    c.z + ((i & 4) != 0 ? e.z : -e.z));
                float p = Vector3.Dot(m.MultiplyPoint3x4(corner) - origin, dir);
                if (p < min) min = p;
                if (p > max) max = p;
            }
        }
    }
}
