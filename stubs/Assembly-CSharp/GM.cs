// Stand-in for H3VR's game code (FistVR, the game's Assembly-CSharp), written from this
// project's callers. It is not the game.
using UnityEngine;

namespace FistVR
{
    public static class GM
    {
        public static FVRMovementManager CurrentMovementManager { get; set; } = new FVRMovementManager();

        public static FVRPlayerBody CurrentPlayerBody { get; set; } = new FVRPlayerBody();

        public static FVRSceneSettings CurrentSceneSettings { get; set; } = new FVRSceneSettings();
    }

    public class FVRMovementManager
    {
        /// <summary>
        /// There are no hands here unless some are assigned; in the game, the movement manager
        /// holds the player's two hands.
        /// </summary>
        public FVRViveHand[] Hands = new FVRViveHand[0];
        public Vector3 FilteredVel = Vector3.zero;

        public Vector3 GetFilteredVel()
        {
            return FilteredVel;
        }
    }

    public class FVRPlayerBody
    {
        public int PlayerIFF = 0;
        public FVRSoundEnvironment SoundEnvironment = FVRSoundEnvironment.None;
        public bool IsInfiniteAmmo = false;

        public int GetPlayerIFF()
        {
            return PlayerIFF;
        }

        public FVRSoundEnvironment GetCurrentSoundEnvironment()
        {
            return SoundEnvironment;
        }
    }

    public class FVRSceneSettings
    {
        public bool IsAmmoInfinite = false;
    }
}
