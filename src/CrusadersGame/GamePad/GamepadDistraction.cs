/*
 * Connects a Distraction to gamepad input. Holding A simulates a click on it, and selecting or
 * deselecting it adds or removes a red outline and sets the highlight alpha. Input is ignored
 * while the distraction is missing or inactive.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Distractions;
using CrusadersGame.GameScreen.VisualEffects;

namespace CrusadersGame.GamePad
{
	public class GamepadDistraction : GamepadElement<Distraction>
	{
		private OutlineEffect effect;

		public GamepadDistraction()
		{
			this.removeChild(this.highlight);
			this.highlight.SetSequence(1, 0, false);
		}

		public override bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (this.ParentObject == null || !this.ParentObject.Active)
			{
				return false;
			}
			// Only Hold on A acts. A press with any other mode returns false.
			if (button == GamepadButton.A && mode == GamepadButtonMode.Hold)
			{
				this.ParentObject.SimulateClick();
				return true;
			}
			return false;
		}

		public override bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			if (this.ParentObject == null || !this.ParentObject.Active)
			{
				return false;
			}
			return false;
		}

		public override bool OnGamepadSelectionChanged(bool wasSelected)
		{
			if (wasSelected)
			{
				this.highlight.Alpha = 1f;
				// A new outline is made on every selection. Deselection removes whichever instance
				// the last selection stored.
				this.effect = new OutlineEffect();
				this.effect.Color.Value = Color.red;
				this.effect.Passes.Value = 2f;
				this.effect.AlphaCutoff.Value = 0.5f;
				this.ParentObject.Graphic.AddLiveEffect(this.effect);
			}
			else
			{
				this.highlight.Alpha = 0f;
				this.ParentObject.Graphic.RemoveLiveEffect(this.effect);
			}
			return true;
		}
	}
}
