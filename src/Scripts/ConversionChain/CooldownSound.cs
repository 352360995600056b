using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FistVR;

public class CooldownSound : MonoBehaviour
{
    public ClosedBoltWeapon weapon; // ClosedBoltWeapon wheather it's a LAR, a PTR, Mimichi and so on
    public AudioClip[] audioClips;  // Audio clips to be played
    private AudioSource audioSource;

    public float volume = 1.0f;   // Volume of the audio source

    public int minShots = 5;        // Minimum shots to wait before playing sound
    public int maxShots = 10;       // Maximum shots to wait before playing sound
    public float minDelay = 0.5f;   // Minimum delay before playing sound after shots
    public float maxDelay = 2.0f;   // Maximum delay before playing sound after shots
    public float resetTime = 1.5f;  // Time without firing to prevent sound from playing
    private int shotCounter = 0;    // Counter for shots fired
    private float lastShotTime = 0; // Time of the last shot fired
    private bool isPlayingSound = false; // Flag to prevent multiple sounds from playing at once
    private bool lastRoundSpent; // To detect new shots
    private int nextShotThreshold;

    void Start()
    {
        // Get required components

        if (weapon == null)
        {
            weapon = GetComponent<ClosedBoltWeapon>(); // Get weapon if not referenced in the Inspector
        }

        if (weapon == null)
        {
            Debug.LogError("CooldownSound: Weapon reference is missing. Attach this script to a ClosedBoltWeapon.");
            // Disabling stops Update, so DetectFiring never touches a null weapon.
            enabled = false; // nothing to listen to
        }
        else
        {
            // Get audio components
            audioSource = weapon.gameObject.GetComponent<AudioSource>();
            if (audioSource == null) // Create AudioSource if missing
            {
                // A missing source is added on the weapon. The settings below are applied to an
                // existing source as well.
                audioSource = weapon.gameObject.AddComponent<AudioSource>();
            }

            // Set audio parameters
            audioSource.spatialBlend = 1.0f; // 3D sound
            audioSource.playOnAwake = false; // Don't play at start
            audioSource.rolloffMode = AudioRolloffMode.Logarithmic; // Sound decreases with distance

            // This is seeded from the current chamber so a round already spent at start is not
            // counted as a shot.
            lastRoundSpent = weapon.Chamber.IsSpent; // Initialize
            SetNewShotThreshold();
        }
    }

    void Update()
    {
        DetectFiring();
    }

    void DetectFiring()
    {
        // Detect firing - a transition from "not fired" to "fired" (round was not spent, now it is)
        if (weapon.Chamber.IsFull && weapon.Chamber.IsSpent && !lastRoundSpent) // Use IsFull instead of IsLoaded
        {
            OnWeaponFired();
        }

        // This is refreshed every frame, so each not-spent to spent transition counts as exactly
        // one shot.
        lastRoundSpent = weapon.Chamber.IsSpent; // Update last round spent status
    }

    // Method called when the weapon is fired
    void OnWeaponFired()
    {
        // Check if weapon has been dormant
        float timeSinceLastShot = Time.time - lastShotTime;
        // With resetTime 1.5, shots 1.2 s apart keep counting and a 2 s gap restarts the count.
        // The first shot also resets once Time.time exceeds resetTime.
        if (timeSinceLastShot > resetTime) // Reset if more than the resetTime has passed
        {
            shotCounter = 0;
            SetNewShotThreshold(); // Set a new random threshold
        }

        // Record the time of the current shot
        shotCounter++;
        lastShotTime = Time.time; // Store the time of the last shot fired

        // Check if the number of shots reaches the threshold and start the delay
        if (shotCounter >= nextShotThreshold)
        {
            // Play sound after delay
            StartCoroutine(PlaySoundWithDelay());
            // The count restarts even if the coroutine exits at once because a sound is still
            // playing. That threshold is then used up silently.
            shotCounter = 0; // Reset the shot counter
            SetNewShotThreshold(); // Set a new random threshold
        }
    }

    IEnumerator PlaySoundWithDelay()
    {
        // We allow only one playing at a time
        if (isPlayingSound)
        {
            // A skipped sound is dropped, not queued.
            yield break; 
        }

        isPlayingSound = true; // Set to playing

        // Random delay
        float delay = Random.Range(minDelay, maxDelay);
        // The float overload of Random.Range can return either bound.
        yield return new WaitForSeconds(delay);

        // Selects a random audio clip from the array and plays it
        if (audioClips.Length > 0)
        {
            // The int overload of Random.Range excludes the upper bound, so every index is
            // reachable.
            int randomIndex = Random.Range(0, audioClips.Length); // Select random clip
            audioSource.clip = audioClips[randomIndex];
            audioSource.PlayOneShot(audioSource.clip, volume);  // Play the sound with the specified volume

            // Wait until the audio finishes before allowing another to play
            yield return new WaitForSeconds(audioSource.clip.length);
        }

        // With no clips this clears right after the delay.
        isPlayingSound = false; // Mark as done
    }

    // Method to set a new random shot threshold
    void SetNewShotThreshold()
    {
        // The +1 makes maxShots reachable, so 5 and 10 give thresholds 5 to 10 inclusive.
        nextShotThreshold = Random.Range(minShots, maxShots + 1); // Random threshold within min/max range
    }
}
