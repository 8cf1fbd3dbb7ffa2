/*
 * Adds per-particle behaviour to a particle system: UpdateParticle calls the optional
 * ParticleUpdate delegate with the elapsed time and particle, and subclasses override it to apply
 * their own changes.
 */
namespace CrusadersGame.GameScreen.VisualEffects
{
	using System;
	using UnityEngine;
	using UnityGameEngine.Core;
	using UnityGameEngine.Display;

	public class ParticleEffector : Drawable
	{
        public Action<float, Particle> ParticleUpdate;

        public ParticleEffector()
        {
        }

        public virtual void UpdateParticle(float timeElapsed, Particle p)
        {
            if (ParticleUpdate != null)
            {
                ParticleUpdate(timeElapsed, p);
            }
        }
    }
}
