using UnityEngine;

// Drives the shader's `_ErosionValue` dissolve: 1 = fully intact, 0 = fully dissolved.
// Burn 0 writes an erosion value of 1, Burn 1 writes 0.
[ExecuteInEditMode]
public class CryErosionDriver : MonoBehaviour
{
    [Range( 0f, 1f )]
    public float Burn = 0f;

    public Renderer[] Renderers;

    public bool HideWhenGone = true;

    private MaterialPropertyBlock _block;
    /// <summary>
    /// -1 never matches a clamped Burn, so the first Apply always writes.
    /// </summary>
    private float _lastApplied = -1f;
    private float _burnRate;

    private static readonly int ErosionValueId = Shader.PropertyToID( "_ErosionValue" );

    // Erode over time: LateUpdate advances Burn to 1 over the given number of seconds.
    public void BurnOver( float seconds )
    {
        // The negated test also sends NaN to the instant path. For example, Burn 0.25 over 3
        // seconds burns at 0.25 per second.
        _burnRate = !( seconds > 0.0001f ) ? 0f : ( 1f - Burn ) / seconds;
        if( _burnRate <= 0f ) Burn = 1f; // seconds <= 0: fall back to an instant evaporate
    }

    // Returns the part to fully intact immediately.
    public void Restore()
    {
        _burnRate = 0f;
        Burn = 0f;
        Apply( true );
    }

    private void LateUpdate()
    {
        // In edit mode Burn is never advanced over time.
        if( _burnRate > 0f && Application.isPlaying )
        {
            Burn = Mathf.Min( 1f, Burn + _burnRate * Time.deltaTime );
            if( Burn >= 1f ) _burnRate = 0f;
        }

        Apply( false );
    }

    private void OnValidate()
    {
        Apply( true );
    }

    private void Apply( bool force )
    {
        float value = Mathf.Clamp01( Burn );
        // Unchanged values skip all renderer work unless forced.
        if( !force && value == _lastApplied ) return;
        _lastApplied = value;

        // An empty array is replaced by every child renderer, inactive ones included.
        if( Renderers == null || Renderers.Length == 0 ) Renderers = GetComponentsInChildren<Renderer>( true );
        if( _block == null ) _block = new MaterialPropertyBlock();

        bool hide = HideWhenGone && value >= 1f;
        for( int index = 0; index < Renderers.Length; index++ )
        {
            var renderer = Renderers[index];
            if( renderer == null ) continue;

            // The existing block is read first so other per-renderer properties are kept.
            renderer.GetPropertyBlock( _block );
            _block.SetFloat( ErosionValueId, 1f - value );
            renderer.SetPropertyBlock( _block );

            // Fully dissolved renderers are disabled when HideWhenGone is set.
            if( HideWhenGone ) renderer.enabled = !hide;
        }
    }
}
