using UnityEngine;

/// <summary>
/// Destroys this GameObject once every ParticleSystem in its children has
/// finished emitting and all of its particles have died. AudioSources that
/// are still playing also hold it alive.
///
/// Put it on a prefab root (link effects, muzzle flashes, fire-and-forget
/// sound-and-particle bursts) so it cleans itself up instead of accumulating.
/// </summary>
public class AutoDestructWhenDone : MonoBehaviour
{
    private ParticleSystem[] m_systems;
    private AudioSource[] m_sources;

    private float m_nextPoll;

    /// <summary>Seconds between checks.</summary>
    [Tooltip("Seconds between checks.")]
    public float PollInterval = 0.5f;

    /// <summary>
    /// Seconds after enabling before the first check, so a delayed start is
    /// not mistaken for a finished effect.
    /// </summary>
    [Tooltip("Seconds after enabling before the first check, so a delayed start is not mistaken for finished.")]
    public float StartGrace = 1f;

    private void OnEnable()
    {
        // The first check waits for the larger of the two: StartGrace 1 and PollInterval 0.5 give
        // 1 s.
        m_nextPoll = Time.time + Mathf.Max(StartGrace, PollInterval);
    }

    private void Update()
    {
        if (!Application.isPlaying)
            return;

        if (Time.time < m_nextPoll)
            return;

        m_nextPoll = Time.time + PollInterval;

        // Cached on the first check only, so systems or sources added to the hierarchy later are
        // never checked.
        if (m_systems == null)
        {
            // includeInactive: systems can be authored disabled and switched
            // on later by an animation or an effect spawner.
            m_systems = GetComponentsInChildren<ParticleSystem>(true);
            m_sources = GetComponentsInChildren<AudioSource>(true);
        }

        for (int i = 0; i < m_systems.Length; i++)
        {
            ParticleSystem ps = m_systems[i];

            // Entries destroyed since caching are skipped and no longer keep the object alive.
            if (ps == null)
                continue;

            // Still emitting, or still holding particles alive.
            if (ps.gameObject.activeInHierarchy && ps.IsAlive(false))
                return;
        }

        for (int i = 0; i < m_sources.Length; i++)
        {
            AudioSource src = m_sources[i];

            if (src == null)
                continue;

            if (src.gameObject.activeInHierarchy && src.isPlaying)
                return;
        }

        // Destroys the whole GameObject, children included, once nothing active is emitting or
        // playing.
        Destroy(gameObject);
    }
}
