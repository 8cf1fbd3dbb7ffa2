/*
 * Pushes each particle along the line from a center point, with a strength of time times
 * forceAtCenter times a distance function. It can also hide particles that cross a distance
 * boundary and turn them to face along that line. The center is either Position or, after
 * SetParticleSystem, that point converted into the particle layer's coordinates, where particle
 * positions live.
 */
namespace CrusadersGame.GameScreen.VisualEffects
{
	using System;
	using System.Linq;
	using UnityEngine;
	using UnityGameEngine.Core;
	using UnityGameEngine.Utilities;

	public class ParticleEffectorForceFromPosition : ParticleEffector
	{
        /// <summary>
        /// Default strength falls off as the inverse of distance, so a particle 4 pixels away feels
        /// a quarter of the force of one 1 pixel away.
        /// </summary>
        public Func<float, float> ForceDistanceModifier = (distance => 1f / distance);
        public float? DisappearBoundary;
        private Vector2 position;
        private float forceAtCenter;
        public bool RotateParticles;
        private Vector2? particleLayerPosition;

        ///
        /// ParticleEffectorForceFromPosition, affects particles based on differences from a given
        /// position. Use an optional negative or positive forceAtCenter to get a repel/attract
        /// effect.
        ///
        /// Note: If forceAtCenter is not negative, the distance from position will be rounded UP to
        /// 1 pixel (helps avoid particles getting a huge velocity).
        ///
        public ParticleEffectorForceFromPosition(Vector2 position=new Vector2(), float forceAtCenter=0)
        {
            this.position = position;
            this.forceAtCenter = forceAtCenter;
        }

        public Vector2 Position { get { return position; } set { position = value; } }
        public float ForceAtCenter { get { return forceAtCenter; } set { forceAtCenter = value; } }

        /// <summary>
        /// Takes a snapshot of Position converted from the system's coordinates into its particle
        /// layer's; from then on this cached center wins, so later changes to Position have no
        /// effect.
        /// </summary>
        public void SetParticleSystem(ParticleSystem system)
        {
            particleLayerPosition = (Vector2)(system.ParticleLayer.GlobalToLocal(
                system.LocalToGlobal(Position)));
        }

        /// <summary>
        /// Scratch values reused across calls rather than allocated per particle.
        /// </summary>
        Vector2 fromPositionToParticle = new Vector2();
        Vector2 force = new Vector2();
        float distanceAway;
        float forceOnParticle;
        public override void UpdateParticle(float timeElapsed, Particle p)
        {
            if (particleLayerPosition != null)
            {
                fromPositionToParticle.x = p.Position.x - particleLayerPosition.Value.x;
                fromPositionToParticle.y = p.Position.y - particleLayerPosition.Value.y;
            } else {
                fromPositionToParticle.x = p.Position.x - position.x;
                fromPositionToParticle.y = p.Position.y - position.y;
            }
            distanceAway = fromPositionToParticle.magnitude;
            if (distanceAway < 1 && forceAtCenter >= 0)
            {
                distanceAway = 1;
            }

            if (DisappearBoundary != null && p.Alpha != 0)
            {
                // A non-negative force hides particles beyond the boundary, while a negative one
                // hides those inside it.
                if ((forceAtCenter >= 0 && distanceAway > DisappearBoundary.Value) ||
                    (forceAtCenter < 0 && distanceAway < DisappearBoundary.Value))
                {
                    p.Alpha = 0;
                    // Gives this particle its own new lerp set, replacing the reference rather
                    // than changing the system's shared AlphaLerp.
                    p.AlphaLerp = new FloatLerpSet();
                }
            }

            // Example: timeElapsed 0.02, forceAtCenter 100, distance 4 with the default modifier
            // gives 0.02 × 100 × 0.25 = 0.5 added along the unit direction.
            forceOnParticle = timeElapsed * forceAtCenter * ForceDistanceModifier(distanceAway);
            // Unity's Normalize yields a zero vector for a near-zero one, so a particle sitting on
            // the center gets no push.
            fromPositionToParticle.Normalize();
            force.x = fromPositionToParticle.x * forceOnParticle;
            force.y = fromPositionToParticle.y * forceOnParticle;
            p.Velocity += force;

            if (RotateParticles)
            {
                // Angle in degrees of the direction from the center to the particle, with y
                // negated before Atan2.
                p.rotation = (float)(Math.Atan2(-fromPositionToParticle.y, fromPositionToParticle.x) 
                              * 180 / Math.PI);
            }
        }
    }
}
