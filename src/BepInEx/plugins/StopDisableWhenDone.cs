using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stops a finished particle effect. Standalone or nested under another particle system, it only
/// switches itself off; under a plain root, it parks the whole root once every system, ribbon and
/// audio source under it has stayed done for ParkDelay seconds.
/// </summary>
public class StopDisableWhenDone : MonoBehaviour
{
    public ParticleSystem Ps;
    public float PollInterval = 0.25f;

    /// <summary>
    /// How long everything under the instance must stay done before the instance is parked.
    /// </summary>
    public float ParkDelay = 2f;

    /// <summary>
    /// Static, so this one switch covers every instance.
    /// </summary>
    public static bool EnsureSoftParticles = true;

    // Parked instances, oldest first. Capped; the oldest is destroyed once the cap is exceeded.
    const int MaxParkedInstances = 8;
    /// <summary>
    /// Shared by all instances; destroyed entries compare as null and are purged in UntrackParked.
    /// </summary>
    static readonly List<GameObject> s_parkedInstances = new List<GameObject>();

    static void RequireDepthFade()
    {
        if (!EnsureSoftParticles || !Application.isPlaying) return;
        // Soft particles need the main camera to render a depth texture.
        var cam = Camera.main;
        // Only adds the depth flag; other depth texture modes stay set.
        if (cam != null && (cam.depthTextureMode & DepthTextureMode.Depth) == 0) cam.depthTextureMode |= DepthTextureMode.Depth;
    }

    bool seenEmission;
    float nextPoll;
    bool parking;
    float parkAt;

    void Awake()
    {
        if (Ps == null) Ps = GetComponent<ParticleSystem>();
    }

    void OnEnable()
    {
        RequireDepthFade();
        if (Ps != null) Ps.Play();
        seenEmission = false;
        parking = false;
        // A re-enabled root leaves the parked list, so the cap never destroys an active instance;
        // the root matches the one ParkInstance stores.
        UntrackParked(transform.parent != null ? transform.parent.gameObject : gameObject);
        nextPoll = Time.time + PollInterval;
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        if (Ps == null) return;
        if (Time.time < nextPoll) return;
        nextPoll = Time.time + PollInterval;
        // seenEmission keeps a system that has not emitted yet, e.g. during its start delay, from
        // being stopped.
        if (Ps.particleCount > 0)
        {
            seenEmission = true;
            // New particles cancel any pending park.
            parking = false;
        }
        if (!seenEmission || Ps.IsAlive()) return;
        Ps.Stop();
        var parent = transform.parent;
        if (parent == null || parent.GetComponent<ParticleSystem>() != null)
        {
            // A standalone effect, or one nested under another system, only switches its own watcher off.
            enabled = false;
            return;
        }
        // Any busy system, ribbon or sound under the root resets the countdown.
        if (!AllSystemsDone(parent)) { parking = false; return; }
        if (!parking)
        {
            parking = true;
            // Parking takes two polls: one arms the timer and a later one acts; e.g. a 0.25 s poll
            // and a 2 s delay park at the first poll at or after 2 s.
            parkAt = Time.time + ParkDelay;
            return;
        }
        if (Time.time >= parkAt) ParkInstance(parent.gameObject);
    }

    static void ParkInstance(GameObject root)
    {
        UntrackParked(root);
        // Deactivated rather than destroyed, so it can be enabled again.
        root.SetActive(false);
        s_parkedInstances.Add(root);

        // Oldest first; e.g. a ninth parked root destroys the first.
        while (s_parkedInstances.Count > MaxParkedInstances)
        {
            var old = s_parkedInstances[0];
            s_parkedInstances.RemoveAt(0);
            if (old != null) Destroy(old);
        }
    }

    static void UntrackParked(GameObject root)
    {
        // Iterating backwards keeps RemoveAt from skipping entries.
        for (var index = s_parkedInstances.Count - 1; index >= 0; index--)
        {
            var parked = s_parkedInstances[index];
            if (parked == null || parked == root) s_parkedInstances.RemoveAt(index);
        }
    }

    // An instance is done only when every particle system under it is done, no ribbon under it is
    // busy and no active audio source under it is still playing.
    static bool AllSystemsDone(Transform root)
    {
        // Inactive children are included, but SystemDone counts them as done.
        var systems = root.GetComponentsInChildren<ParticleSystem>(true);
        for (var i = 0; i < systems.Length; i++) if (!SystemDone(systems[i], 0)) return false;
        var ribbons = root.GetComponentsInChildren<CryRibbon>(true);
        for (var i = 0; i < ribbons.Length; i++) if (ribbons[i] != null && ribbons[i].IsBusy) return false;
        var sounds = root.GetComponentsInChildren<AudioSource>(true);
        for (var i = 0; i < sounds.Length; i++)
        {
            if (!sounds[i].gameObject.activeInHierarchy) continue;
            if (sounds[i].isPlaying) return false;
        }

        return true;
    }

    static bool SystemDone(ParticleSystem ps, int depth)
    {
        // The upward walk stops after 8 parents and counts the system as done.
        if (depth > 8) return true;
        if (ps == null || !ps.gameObject.activeInHierarchy) return true;
        if (ps.IsAlive()) return false;
        // A looping system is never done.
        if (ps.main.loop) return false;
        var delay = ps.main.startDelay;
        // A curve-based start delay can't be compared, so it counts as not done.
        if (delay.mode != ParticleSystemCurveMode.Constant) return false;
        // E.g. delay 0.5 and duration 2 count as done from time 2.45.
        if (ps.time >= delay.constant + ps.main.duration - 0.05f) return true;
        // A time near zero means not started yet, so the answer depends on the parent system.
        if (ps.time > 0.05f) return false;
        var parentT = ps.transform.parent;
        var parent = parentT != null ? parentT.GetComponent<ParticleSystem>() : null;
        // A top-level system that has not started counts as not done.
        if (parent == null) return false;
        return SystemDone(parent, depth + 1);
    }
}
