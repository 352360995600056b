// Stand-in for H3VR's game code (FistVR, the game's Assembly-CSharp), written from this
// project's callers. It is not the game.
using UnityEngine;

namespace FistVR
{
    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public bool IsCaseless;
        public bool IsHighPressure = true;
        public bool isManuallyChamberable = true;
        public Renderer FiredRenderer;
        public FVRFireArmChamber HoveredOverChamber;
        public MonoBehaviour m_hoverOverReloadTrigger;
        public int IFF;
        public bool IsKillCounting;

        public void SetIFF(int iff)
        {
            IFF = iff;
        }

        public void SetKillCounting(bool b)
        {
            IsKillCounting = b;
        }

        public void Fire()
        {
            IsSpent = true;
        }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public FVRFireArm Firearm;
        public bool IsAccessible;
        public bool IsFull;
        public bool IsSpent;
        public bool SuppressCaselessDeletion;
        public Transform ProxyRound;
        public MeshFilter ProxyMesh;
        public MeshRenderer ProxyRenderer;
        public FVRFireArmRound m_round;

        public FVRFireArmRound GetRound()
        {
            return m_round;
        }

        // Stores the round given (not a copy).
        public void SetRound(FVRFireArmRound round, bool animate = false)
        {
            m_round = round;
            IsFull = round != null;
            IsSpent = round != null && round.IsSpent;
            UpdateProxyDisplay();
        }

        // True once for a full, unspent chamber, which becomes spent.
        public bool Fire()
        {
            if (IsFull && m_round != null && !IsSpent)
            {
                IsSpent = true;
                UpdateProxyDisplay();
                return true;
            }
            return false;
        }

        public void UpdateProxyDisplay()
        {
            if (IsFull && m_round != null)
            {
                Mesh mesh = null;
                if (IsSpent && m_round.FiredRenderer != null)
                {
                    MeshFilter fired = m_round.FiredRenderer.GetComponent<MeshFilter>();
                    if (fired != null)
                    {
                        mesh = fired.sharedMesh;
                    }
                }
                if (mesh == null)
                {
                    MeshFilter mf = m_round.GetComponentInChildren<MeshFilter>(true);
                    if (mf != null)
                    {
                        mesh = mf.sharedMesh;
                    }
                }
                if (ProxyMesh != null)
                {
                    ProxyMesh.sharedMesh = mesh;
                }
                if (ProxyRenderer != null)
                {
                    ProxyRenderer.enabled = true;
                }
            }
            else
            {
                if (ProxyMesh != null)
                {
                    ProxyMesh.sharedMesh = null;
                }
                if (ProxyRenderer != null)
                {
                    ProxyRenderer.enabled = false;
                }
            }
        }

        // A copy of the round is made at position, moving at velocity; the chamber is emptied.
        public FVRFireArmRound EjectRound(Vector3 EjectionPosition, Vector3 EjectionVelocity, Vector3 EjectionAngularVelocity, bool ignoreSpent = false)
        {
            if (!IsFull || m_round == null)
            {
                return null;
            }
            bool wasSpent = IsSpent;
            GameObject copy = Object.Instantiate<GameObject>(m_round.gameObject, EjectionPosition, transform.rotation);
            copy.SetActive(true);
            FVRFireArmRound round = copy.GetComponent<FVRFireArmRound>();
            if (round != null)
            {
                Rigidbody rb = round.RootRigidbody != null ? round.RootRigidbody : copy.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    round.RootRigidbody = rb;
                    rb.velocity = EjectionVelocity;
                    rb.angularVelocity = EjectionAngularVelocity;
                }
                if (wasSpent)
                {
                    round.Fire();
                }
            }
            SetRound(null);
            return round;
        }

        // A fresh round of this chamber's RoundType and the given class goes in.
        public void Autochamber(FireArmRoundClass roundClass)
        {
            // The round made here is a bare object with a Rigidbody and no mesh, so the proxy
            // shows nothing. The game's Autochamber takes the round from the prefab registered for
            // this round type and class.
            GameObject go = new GameObject("Round");
            go.SetActive(true);
            go.AddComponent<Rigidbody>();
            FVRFireArmRound round = go.AddComponent<FVRFireArmRound>();
            round.RoundType = RoundType;
            round.RoundClass = roundClass;
            SetRound(round);
        }
    }
}
