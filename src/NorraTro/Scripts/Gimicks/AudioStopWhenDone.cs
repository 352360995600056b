/*
 * Each enable restarts a looping source that is not playing and schedules StopLoop after Delay
 * plus Duration seconds, with a negative Delay counting as zero. StopLoop stops the loop and
 * disables the component, and disabling cancels a pending stop.
 */
using UnityEngine;

/// <summary>
/// Stops a looping AudioSource once the clip has played long enough.
/// </summary>
public class AudioStopWhenDone : MonoBehaviour
{
    public AudioSource Src;
    public float
        Delay;

    public float Duration = 1f;

    private void Awake()
    {
        if (Src == null)
            Src = GetComponent<AudioSource>();
    }

    private void OnEnable()
    {
        CancelInvoke();

        if (Src != null && Src.loop && !Src.isPlaying)
            Src.Play();

        // A Duration of zero or less schedules nothing, so the loop keeps running.
        if (Duration > 0f)
            Invoke("StopLoop", Mathf.Max(0f, Delay) + Duration);
    }

    private void OnDisable()
    {
        CancelInvoke();
    }

    private void StopLoop()
    {
        if (Src != null && Src.loop)
            Src.Stop();

        enabled = false;
    }
}
