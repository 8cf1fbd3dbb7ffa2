/*
 * Draws a pooled sprite whose motion and look are driven by its owning system. Update adds the
 * elapsed time to its age and moves Position by Velocity and an optional extra velocity. It then
 * damps and accelerates Velocity and sets scale, display position, rotation, alpha and tint. Each
 * optional lerp set is sampled at age divided by Lifetime.
 */
namespace CrusadersGame.GameScreen.VisualEffects
{
	using System;
	using System.Linq;
	using UnityEngine;
	using UnityGameEngine.Core;
	using UnityGameEngine.Display;
	using UnityGameEngine.Utilities;

	public class Particle : Drawable
	{
        public Vector2 Velocity = new Vector2();
        public float TimeAlive;

        public Vector2 Position = new Vector2();

        public float Lifetime = 0.0f;

        public float BaseAlpha = 1;
        public float BaseScaleX = 1;
        public float BaseScaleY = 1;

        public bool EnteredLiveArea = false;

        public float VelocityDamp = 0;

        public float InitialRotation = 0;

        public ColorLerpSet TintLerp;
        public FloatLerpSet AlphaLerp;
        public Vector2LerpSet ScaleLerp;
        public FloatLerpSet RotationLerp;
        public Vector2LerpSet PositionOffsetLerp;
        public Vector2LerpSet AccelerationLerp;
        public Vector2LerpSet ExtraVelocityLerp;
        public Vector2 PositionOffSet = new Vector2();

        public Particle(string graphicName)
        {
            LoadFromGraphicName(graphicName, -1, -1);
            MouseEnabled = false;
            MouseChildren = false;
        }

        public void Update(float timeElapsed)
        {
            TimeAlive += timeElapsed;
            // Age as a fraction of Lifetime, for example 0.5 s alive with a 2 s Lifetime gives
            // 0.25; it is not clamped, so it passes 1 once the particle outlives Lifetime.
            float lifeRatio = (float)TimeAlive / Lifetime;

            // Position moves with the velocity from the previous update; damping and acceleration
            // below only take effect on the next call.
            Position += Velocity * timeElapsed;
            if (ExtraVelocityLerp != null)
            {
                Position += ExtraVelocityLerp.Get(lifeRatio) * timeElapsed;
            }
            // Damping is applied once per call and not scaled by time: VelocityDamp 0.1 keeps 90%
            // each update, and any value of 1 or more zeroes the velocity.
            Velocity *= (float)Math.Max(0, 1 - VelocityDamp);

            if (AccelerationLerp != null)
            {
                Velocity += AccelerationLerp.Get(lifeRatio) * timeElapsed;
            }

            if (ScaleLerp != null)
            {
                Vector2 scale = ScaleLerp.Get(lifeRatio);
                ScaleX = BaseScaleX * scale.x;
                ScaleY = BaseScaleY * scale.y;
            } else {
                ScaleX = BaseScaleX;
                ScaleY = BaseScaleY;
            }

            // Without a PositionOffsetLerp the last offset is kept; the offset only shifts the
            // drawn position and is never folded into Position.
            if (PositionOffsetLerp != null)
            {
                PositionOffSet = PositionOffsetLerp.Get(lifeRatio);
            }
            SetXYUnrounded(Position.x + PositionOffSet.x, Position.y + PositionOffSet.y);

            if (RotationLerp != null) {
                Rotation = RotationLerp.Get(lifeRatio) + InitialRotation;
            } else {
                Rotation = InitialRotation;
            }

            // With no AlphaLerp, Alpha is left as it is and BaseAlpha is not applied.
            if (AlphaLerp != null)
            {
                float alpha = AlphaLerp.Get(lifeRatio);
                Alpha = BaseAlpha * alpha;
            }

            if (TintLerp != null)
            {
                Tint = TintLerp.Get(lifeRatio);
            }
        }
    }
}
