/*
 * Advances one pendulum bob by one frame per Step call, at a fixed distance from a pivot, and
 * keeps its state in the root transform's local space. Each step turns the root's movement since
 * the last frame into a drag on the bob and adds a spring pull back towards the rest direction. It
 * then confines the result to the allowed plane and cone and rebuilds velocity from the resulting
 * displacement. Callers read PosGlobal, Rotation or TipDisplacement after Step, and Reset makes
 * the next Step place the bob at rest again.
 */
using System;
using UnityEngine;

namespace GarlaTro.Revolver.ConversionChain
{
    // Pendulum simulation: springs the bob towards the aim direction, is dragged by root movement,
    // is confined to the limit planes and cone, and is damped. Pivot and root are passed per step.
    [Serializable]
    public class CryPendulum
    {
        [Tooltip( "Direction the pendulum hangs at rest, in the PIVOT's local space. Hunt chain_jiggle: (0,-1,0) in the joint's own (Cry) axes." )]
        public Vector3 Aim = Vector3.down;

        [Tooltip( "Normal of the plane the pendulum is confined to, in the pivot's local space. Hunt: aim.GetOrthogonal() = (0,0,1) for aim (0,-1,0)." )]
        public Vector3 PlaneNormal = Vector3.forward;

        [Tooltip( "Hunt: both planes on, which confines the swing to one plane." )]
        public bool LimitPlane0 = true;

        public bool LimitPlane1 = true;

        [Tooltip( "Lever arm in metres (min 0.1). Root translation deflects the bob by roughly displacement / length, so this matters. Hunt: 0.5" )]
        public float Length = 0.5f;

        [Tooltip( "Spring towards the aim direction. Enters SQUARED. Hunt: 25" )]
        public float Stiffness = 25f;

        [Tooltip( "Linear damping, 1 - damping * dt per frame. Hunt: 2" )]
        public float Damping = 2f;

        [Tooltip( "Per-axis gain on how far root movement drags the bob (root-local axes). Hunt: 1,1,1" )]
        public Vector3 ForceMovementMultiplier = Vector3.one;

        [Tooltip( "WORLD gravity in m/s^2. Hunt chaingun: 0 (pure inertia)." )]
        public Vector3 Gravity = Vector3.zero;

        [Tooltip( "Maximum deflection from the aim direction, degrees. Hunt: 15" )]
        public float LimitAngle = 15f;

        [Tooltip( "If root movement in one frame exceeds this many metres (teleport, spawn), the bob is snapped back to rest instead of being flung." )]
        public float TeleportResetDistance = 1f;

        /// <summary>
        /// Bob position in root-local space; the world copy m_posGlobal is kept beside it so the
        /// next step can tell how far the root moved under the bob.
        /// </summary>
        private Vector3 m_posAbs;
        private Vector3 m_posGlobal;
        /// <summary>
        /// Bob velocity in root-local space, in metres per second; each step rebuilds it from the
        /// displacement.
        /// </summary>
        private Vector3 m_vel;
        private bool m_init;
        /// <summary>
        /// Rotation that carries the rest direction onto the current bob direction, in root space;
        /// it stays unchanged while the bob points almost straight opposite rest.
        /// </summary>
        private Quaternion m_rotation = Quaternion.identity;
        private Vector3 m_tipDisplacement;

        public Vector3 PosGlobal { get { return m_posGlobal; } }
        public bool Initialized { get { return m_init; } }

        public Vector3 TipDisplacement { get { return m_tipDisplacement; } }
        public Quaternion Rotation { get { return m_rotation; } }

        public void Reset()
        {
            // Clearing m_init makes the next Step put the bob back at rest, where the stored
            // positions are overwritten.
            m_init = false;
            m_vel = Vector3.zero;
            m_tipDisplacement = Vector3.zero;
            m_rotation = Quaternion.identity;
        }

        public void Step( Transform root, Transform pivot, float deltaTime )
        {
            Step( root, pivot, deltaTime, 1f );
        }

        // dampingScale scales the damping (1 = full damping, 0 = none).
        public void Step( Transform root, Transform pivot, float deltaTime, float dampingScale )
        {
            if( root == null || pivot == null ) return;

            // Clamping dt stops a hitch longer than about 1/30 s from being integrated as one
            // large step, and prevents a division by zero when velocity is rebuilt from
            // displacement.
            float dt = Mathf.Clamp( deltaTime, 0.001f, 0.0333f );
            float length = Mathf.Max( Length, 0.1f );

            // pivot rotation and position in root space
            Quaternion r2n = Quaternion.Inverse( root.rotation ) * pivot.rotation;
            Vector3 nodePos = root.InverseTransformPoint( pivot.position );
            Vector3 aimDir = Aim.sqrMagnitude > 1e-8f ? Aim.normalized : Vector3.down;

            Vector3 direction = ( r2n * ( aimDir * length ) ).normalized;

            if( !m_init )
            {
                m_posAbs = nodePos + direction * length;
                m_posGlobal = root.TransformPoint( m_posAbs );
                m_vel = Vector3.zero;
                m_init = true;
            }

            // offset of the bob from the pivot, and how far the root moved under it
            Vector3 bobOffset = m_posAbs - nodePos;
            // This is where last frame's world bob position now lies in root space, minus where it
            // was stored. If the root moves 0.1 m along +x, rootMove is about -0.1 m on x, so the
            // bob lags behind like an inertial mass.
            Vector3 rootMove = root.InverseTransformPoint( m_posGlobal ) - m_posAbs;

            if( rootMove.magnitude > TeleportResetDistance )
            {
                m_posAbs = nodePos + direction * length;
                m_posGlobal = root.TransformPoint( m_posAbs );
                m_vel = Vector3.zero;
                bobOffset = m_posAbs - nodePos;
                rootMove = Vector3.zero;
            }

            Vector3 next = bobOffset + Vector3.Scale( rootMove, ForceMovementMultiplier );
            if( next.sqrMagnitude < 1e-12f ) next = direction * length;

            Vector3 target = next.normalized;

            // spring towards the aim direction (stiffness enters squared)
            Vector3 cross = Vector3.Cross( Vector3.Cross( direction, target ), next );
            // By the vector triple product, cross equals minus |next| times the part of the rest
            // direction that is perpendicular to the bob, so subtracting its unit vector pulls the
            // bob towards rest. falloff is 0 at rest, 0.5 at 90 degrees and 1 when opposite, so
            // Stiffness 25 at 90 degrees adds 625 * 0.5 = 312.5 m/s² of acceleration.
            float falloff = 1f - ( Vector3.Dot( direction, target ) + 1f ) * 0.5f;
            if( cross.sqrMagnitude > 1e-20f )
            {
                m_vel -= cross * ( 1f / Mathf.Sqrt( cross.sqrMagnitude ) ) * ( Stiffness * Stiffness * falloff * dt );
            }

            // Predicted bob offset after this frame's velocity; it is not yet of unit length.
            Vector3 view = next + m_vel * dt;

            // The plane limits act in pivot space and also remove the matching velocity component.
            ApplyPlanes( r2n, ref view, ref m_vel );
            if( view.sqrMagnitude < 1e-12f ) view = direction;
            view.Normalize();

            // similarity runs from 0 (view exactly opposite rest) to 2 (at rest). Near 0,
            // FromToRotation has no well-defined axis, so the else branch places the bob directly
            // along view and leaves Rotation as it was.
            float similarity = Vector3.Dot( direction, view ) + 1f;

            if( similarity > 0.00001f )
            {
                ApplyCone( direction, ref view, ref m_vel );

                Quaternion move = Quaternion.FromToRotation( direction, view );
                // Velocity is rebuilt from the displacement over this step, so it includes the
                // corrections made by the plane and cone limits.
                m_vel = ( ( move * direction ) * length - next ) / dt;

                m_posAbs = nodePos + move * direction * length;
                m_posGlobal = root.TransformPoint( m_posAbs );
                m_rotation = move;
            }
            else
            {
                m_vel = ( view * length - next ) / dt;

                m_posAbs = nodePos + view * length;
                m_posGlobal = root.TransformPoint( m_posAbs );
            }

            // Gravity is given in world space and is converted to root space before it is added.
            m_vel += root.InverseTransformDirection( Gravity ) * dt;
            // Example: Damping 2 at dt 1/60 keeps 1 - 2/60 ≈ 0.967 of the velocity. The factor is
            // floored at 0, and a negative dampingScale counts as 0.
            m_vel *= Mathf.Max( 0f, 1f - Damping * Mathf.Max( dampingScale, 0f ) * dt );

            // Offset of the bob from its rest position in root space; it is zero while the
            // pendulum hangs along the aim direction.
            m_tipDisplacement = m_posAbs - ( nodePos + direction * length );
        }

        private void ApplyPlanes( Quaternion nodeQ, ref Vector3 direction, ref Vector3 velocity )
        {
            // With both planes on, the two checks below remove the whole normal component whatever
            // its sign, so the bob moves only within the plane. With only one on, the bob is kept
            // on that plane's own side.
            if( !LimitPlane0 && !LimitPlane1 ) return;
            if( PlaneNormal.sqrMagnitude < 1e-8f ) return;

            // Direction and velocity move into the pivot's local frame because PlaneNormal is
            // given in that frame.
            Quaternion invNode = Quaternion.Inverse( nodeQ );
            Vector3 dirNode = invNode * direction;
            Vector3 velNode = invNode * velocity;

            Vector3 planeNormal = PlaneNormal.normalized;

            if( LimitPlane0 )
            {
                float dist0 = Vector3.Dot( dirNode, planeNormal );
                if( dist0 <= 0f )
                {
                    dirNode -= planeNormal * dist0;
                    velNode -= planeNormal * Vector3.Dot( velNode, planeNormal );
                }
            }

            if( LimitPlane1 )
            {
                Vector3 opposite = -planeNormal;
                float dist1 = Vector3.Dot( dirNode, opposite );
                if( dist1 <= 0f )
                {
                    dirNode -= opposite * dist1;
                    velNode -= opposite * Vector3.Dot( velNode, opposite );
                }
            }

            direction = nodeQ * dirNode;
            velocity = nodeQ * velNode;
        }

        private void ApplyCone( Vector3 target, ref Vector3 direction, ref Vector3 velocity )
        {
            // target is the rest direction. Within LimitAngle nothing changes; otherwise the
            // velocity loses any positive component along rest, and the direction is rotated back
            // to exactly LimitAngle from rest on the side where it was.
            if( Vector3.Angle( target, direction ) <= LimitAngle ) return;

            velocity = velocity - target * Mathf.Max( 0f, Vector3.Dot( velocity, target ) );

            Vector3 axis = Vector3.Cross( target, direction );
            // A zero axis means direction is parallel to target, so no plane of rotation is
            // defined.
            if( axis.sqrMagnitude < 1e-12f ) return;

            direction = Quaternion.AngleAxis( LimitAngle, axis.normalized ) * target;
        }
    }
}
