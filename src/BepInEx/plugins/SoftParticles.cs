using UnityEngine;

/// <summary>Switches emission back on when enabled and stops emitting after Delay + Duration.</summary>
public class SpawnDurationRuntime : MonoBehaviour
{
    public float Delay;
    public float Duration;

    ParticleSystem ps;

    void Awake() => ps = GetComponent<ParticleSystem>();

    void OnEnable()
    {
        if (ps == null) ps = GetComponent<ParticleSystem>();
        if (ps != null)
        {
            // A reused instance may still have emission switched off from its last use.
            var em = ps.emission;
            em.enabled = true;
        }
        // Drops a stop still pending from an earlier enable.
        CancelInvoke();
        // Duration of 0 or less never stops emission; e.g. Delay 1 and Duration 2 stop emitting 3
        // s after enable.
        if (Duration > 0f) Invoke(nameof(StopEmission), Delay + Duration);
    }

    void StopEmission()
    {
        // Particles already alive finish their lifetime.
        if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}
