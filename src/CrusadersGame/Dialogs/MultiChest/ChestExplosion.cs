/*
 * Plays a two-phase burst on a child drawable. Over 0.3 s it fades in, rotates to 45° and grows to
 * scale 2. Over the next 0.3 s it reverses all three, and then the drawable is removed. A
 * CountWaiter joins the three parallel tweens. Each phase registers one Wait per tween, and the
 * tween finish handlers report WaitDone. The waiter's Init callback starts the next step, so phase
 * two begins only after all of phase one's tweens are done. StartExplosion is the only entry
 * point.
 */
using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.MultiChest
{
	public class ChestExplosion : Drawable
	{
		public Drawable explosionDrawable = new Drawable("UI_ChestOpen_Explosion");

		private SimpleTween explosionStartRotationTween = new SimpleTween();
		private SimpleTween explosionStartAlphaTween = new SimpleTween();
		private SimpleTween explosionStartScaleTween = new SimpleTween();
		/// <summary>
		/// Shared by both phases. It is re-initialised at the start of each phase with that phase's
		/// completion callback.
		/// </summary>
		private CountWaiter explosionWaiter = new CountWaiter();
		private float explosionTime = 0.3f;

		public ChestExplosion()
		{
		}

		public void StartExplosion()
		{
			addChild(explosionDrawable);

			// When all three tweens below have reported done, FinishExplosion runs the reverse
			// phase.
			explosionWaiter.Init(FinishExplosion);

			explosionStartAlphaTween.Init((alpha) => { explosionDrawable.Alpha = alpha; }, SimpleTween.EaseLinear, 0, 1, explosionTime, false);
			explosionWaiter.Wait();
			explosionStartAlphaTween.OnFinish = () => { explosionWaiter.WaitDone(); };

			explosionStartRotationTween.Init((rot) => { explosionDrawable.Rotation = rot; }, SimpleTween.EaseLinear, 0, 45, explosionTime, false);
			explosionWaiter.Wait();
			explosionStartRotationTween.OnFinish = () => { explosionWaiter.WaitDone(); };

			explosionStartScaleTween.Init((scale) => { explosionDrawable.ScaleX = explosionDrawable.ScaleY = scale; }, SimpleTween.EaseLinear, 0, 2, explosionTime, false);
			explosionWaiter.Wait();
			explosionStartScaleTween.OnFinish = () => { explosionWaiter.WaitDone(); };
		}

		private void FinishExplosion()
		{
			// Re-initialising points the waiter at removal, so the drawable is taken off only
			// after the reverse tweens finish.
			explosionWaiter.Init(ExplosionFinished);

			explosionStartAlphaTween.Init((alpha) => { explosionDrawable.Alpha = alpha; }, SimpleTween.EaseLinear, 1, 0, explosionTime, false);
			explosionWaiter.Wait();
			explosionStartAlphaTween.OnFinish = () => { explosionWaiter.WaitDone(); };

			explosionStartRotationTween.Init((rot) => { explosionDrawable.Rotation = rot; }, SimpleTween.EaseLinear, 45, 0, explosionTime, false);
			explosionWaiter.Wait();
			explosionStartAlphaTween.OnFinish = () => { explosionWaiter.WaitDone(); };

			explosionStartScaleTween.Init((scale) => { explosionDrawable.ScaleX = explosionDrawable.ScaleY = scale; }, SimpleTween.EaseLinear, 2, 0, explosionTime, false);
			explosionWaiter.Wait();
			explosionStartAlphaTween.OnFinish = () => { explosionWaiter.WaitDone(); };
		}

		private void ExplosionFinished()
		{
			// Removes the drawable at the end. Calling StartExplosion again adds it back.
			removeChild(explosionDrawable);
		}
	}
}
