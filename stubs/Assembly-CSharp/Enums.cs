// Stand-in for H3VR's game code (FistVR, the game's Assembly-CSharp), written from this
// project's callers. It is not the game.
namespace FistVR
{
    public enum FireArmRoundType
    {
        None = 0
    }

    public enum FireArmRoundClass
    {
        None = 0
    }

    public enum FirearmAudioEventType
    {
        HammerHit = 6,
        Prefire = 7,
        FireSelector = 15,
        TriggerReset = 16,
        StockClosed = 18,
        HandleForward = 21,
        MagazineEjectRound = 29,
        BreachOpen = 30,
        BreachClose = 31,
        BeltGrab = 50
    }

    public enum FVRSoundEnvironment
    {
        None = 0,
        Inside = 1,
        Outside = 2
    }
}
