/*
 * Emits short-lived red sparks over a hero's slot. The constructor configures the particle system
 * once. Start attaches it to the slot's over-hero layer and activates it, but does nothing for a
 * benched hero. Stop deactivates emission.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.VisualEffects
{
	public class EffectRedSparks : EffectKeyVisual
	{
		private ParticleSystem ps = new ParticleSystem();

		public EffectRedSparks()
		{
			ps.SetParticleGraphic("Effect_BooSpark1");
			ps.SpawnRate = 30;
			ps.SpawnShape = ParticleSystem.GetRadiusSpawnShape(30, 1f, 0.1f);
			ps.InitialVelocity = Vector2.zero;
			ps.VelocityJitter = new Vector2();
			ps.EmitterAngleRange = new ParticleSystem.EmitterAngleRangeInfo
			{
				MinAngle = 40f,
				MaxAngle = 140f,
				Velocity = 2000,
				VelocityJitter = 120
			};
			ps.InitialRotation = 90f;
			ps.VelocityDamp = 0.18f;
			ps.TimeToLive = .3f;
			// Tint blends through red, yellow, then white.
			ps.TintLerp.Add(Color.red);
			ps.TintLerp.Add(Color.yellow);
			ps.TintLerp.Add(Color.white);
			ps.AlphaLerp.Add(1f, 0.2f);
			ps.AlphaLerp.Add(0f, 1f);
			ps.BaseScale = .5f;
			ps.ScaleJitter = 0.4f;
		}

		public override void Start(Hero hero)
		{
			if (!hero.Benched)
			{
				ps.ParticleLayer = hero.Slot.HeroExtrasOver;
				ps.Activate(0);
				hero.Slot.HeroExtrasOver.addChild(ps);
			}
		}

		public override void Stop()
		{
			ps.Deactivate();
		}
	}
}
