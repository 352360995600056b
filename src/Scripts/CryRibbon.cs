using UnityEngine;

// A ribbon: the trail left behind its transform as it moves, fading out over Lifetime seconds.
// Busy while it still shows: enabled and active, and less than Lifetime has passed since it was
// enabled or since its transform last moved.
public class CryRibbon : MonoBehaviour
{
    public float Lifetime = 1f;

    private Vector3 _lastPosition;
    private float _lastMovedTime;

    public bool IsBusy
    {
        get { return enabled && gameObject.activeInHierarchy && Time.time - _lastMovedTime < Lifetime; }
    }

    private void OnEnable()
    {
        _lastPosition = transform.position;
        _lastMovedTime = Time.time;
    }

    private void LateUpdate()
    {
        if( transform.position == _lastPosition ) return;

        _lastPosition = transform.position;
        _lastMovedTime = Time.time;
    }
}
