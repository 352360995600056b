// Stand-in for H3VR's game code (FistVR, the game's Assembly-CSharp), written from this
// project's callers. It is not the game. Sounds, shots, smoke and recoil are not rebuilt:
// each writes one "[FistVR] <gun name> <what>" line with Debug.Log.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    [Serializable]
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
    }

    [Serializable]
    public class FVRFirearmAudioSet
    {
        public AudioEvent BeltGrab = new AudioEvent();
    }

    [Serializable]
    public class FVRFireArmRecoilProfile
    {
        public string name = "";
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();
        public FireArmRoundType RoundType;
        public FVRFirearmAudioSet AudioClipSet = new FVRFirearmAudioSet();

        public override void Awake()
        {
            base.Awake();
            FChambers = FChambers == null ? new List<FVRFireArmChamber>() : new List<FVRFireArmChamber>(FChambers);
        }

        protected void LogAction(string what)
        {
            Debug.Log("[FistVR] " + name + " " + what);
        }

        public void PlayAudioEvent(FirearmAudioEventType eType, float volume = 1f)
        {
            LogAction("PlayAudioEvent " + eType);
        }

        public void Fire(FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult = 1f, float rangeOverride = -1f)
        {
            LogAction("Fire " + (chamber != null ? chamber.name : "null"));
        }

        public void FireMuzzleSmoke(int i = 0)
        {
            LogAction("FireMuzzleSmoke " + i);
        }

        public void AddGas(int i)
        {
            LogAction("AddGas " + i);
        }

        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized, FVRFireArmRecoilProfile overrideprofile = null, float verticalRecoilMult = 1f)
        {
            LogAction("Recoil twoHand=" + twoHandStabilized + " profile=" + (overrideprofile != null ? overrideprofile.name : "default"));
        }

        public void PlayAudioGunShot(FVRFireArmRound round, FVRSoundEnvironment tailEnvironment, float globalLoudnessMultiplier = 1f)
        {
            LogAction("PlayAudioGunShot");
        }

        /// <summary>
        /// This gives the gun's own transform; the game gives its muzzle point instead.
        /// </summary>
        public virtual Transform GetMuzzle()
        {
            return transform;
        }

        public bool IsTwoHandStabilized()
        {
            return IsHeld && AltGrip != null;
        }

        /// <summary>
        /// Always false here; in the game, the result depends on whether the gun's stock is held
        /// against the player's shoulder.
        /// </summary>
        public bool IsShoulderStabilized()
        {
            return false;
        }

        public virtual List<FireArmRoundClass> GetChamberRoundList()
        {
            List<FireArmRoundClass> list = new List<FireArmRoundClass>();
            for (int i = 0; i < FChambers.Count; i++)
            {
                if (FChambers[i] != null && FChambers[i].IsFull && FChambers[i].GetRound() != null)
                {
                    list.Add(FChambers[i].GetRound().RoundClass);
                }
            }
            return list.Count > 0 ? list : null;
        }

        public virtual void SetLoadedChambers(List<FireArmRoundClass> rounds)
        {
            if (rounds == null)
            {
                return;
            }
            for (int i = 0; i < FChambers.Count && i < rounds.Count; i++)
            {
                FChambers[i].Autochamber(rounds[i]);
            }
        }
    }
}
