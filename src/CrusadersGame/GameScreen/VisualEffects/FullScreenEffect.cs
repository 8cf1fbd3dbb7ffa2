using System;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.VisualEffects
{
	/// <summary>
	/// Base of the effects that cover the play area, such as rain and snow. The controller keeps
	/// one per type: Start turns it on, Stop lets it wind down, and the subclass calls OnDone when
	/// it has finished.
	/// </summary>
	public abstract class FullScreenEffect : Drawable
	{
		protected CrusadersGameController controller;
		public Action<FullScreenEffect> OnDone;

		/// <summary>
		/// True from Start until Stop.
		/// </summary>
		public bool Active { get; private set; }

		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		public void Start()
		{
			Active = true;
			StartEffect();
		}

		/// <summary>
		/// Does nothing when the effect is not running.
		/// </summary>
		public void Stop()
		{
			if (!Active)
				return;
			Active = false;
			StopEffect();
		}

		public virtual void Resize(int width, int height)
		{
		}

		protected abstract void StartEffect();

		protected abstract void StopEffect();
	}
}
