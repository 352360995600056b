using UnityEngine;

/// <summary>
/// Forces decal orientation to face straight up.
/// </summary>
public class DecalLayFlat : MonoBehaviour
{
    void Awake()
    {
        Flatten();
    }

    void OnEnable()
    {
        if (!Application.isPlaying) return;
        Flatten();
    }

    void Flatten()
    {
        float yaw = transform.rotation.eulerAngles.y;
        // Pitch 90 points forward straight down. Yaw is kept and roll is dropped.
        transform.rotation = Quaternion.Euler(90f, yaw, 0f);
    }
}
