/*
 * Gamepad control for a monster. Pressing A attacks through the area's MonsterClickedDirect, and
 * holding A repeats the attack no more often than every 0.25 s. Selection toggles a red outline
 * and the highlight frame. The highlight is placed in the monster's own children, at the index
 * MonsterGraphic held.
 */
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GamePad
{
	public class GamepadMonster : GamepadElement<Monster>
	{
		private OutlineEffect effect;

		private SimpleTimer attackTimer = new SimpleTimer();

		public GamepadMonster()
		{
			// Loads the enemy hover graphic into the highlight in place of the base class graphic.
			this.highlight.LoadFromGraphicName("ConsoleEnemyCircleHover", -1, -1);
			this.removeChild(this.highlight);
			this.highlight.SetSequence(0, 0, false);
		}

		public override void Init(Monster parentObject)
		{
			base.Init(parentObject);
			// Inserting at MonsterGraphic's index places the highlight just before the graphic in
			// child order. The follow-up call sets the deselected look.
			this.ParentObject.addChildAt(this.highlight, this.ParentObject.getChildIndex(this.ParentObject.MonsterGraphic));
			OnGamepadSelectionChanged(false);
		}

		public void Deinit()
		{
			this.ParentObject.removeChild(this.highlight);
		}

		public override bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (this.ParentObject == null || !this.ParentObject.Active)
			{
				return false;
			}
			if (button == GamepadButton.A && mode == GamepadButtonMode.Down)
			{
				// If GamepadManager reports a cadence event for A, the Down press is passed on
				// unhandled.
				if (GamepadManager.Instance.IsCadenceEvent(GamepadButton.A))
				{
					return false;
				}
				this.ParentObject.ParentArea.MonsterClickedDirect(this.ParentObject);
				this.attackTimer.Start(0.25f);
				return true;
			}
			else if (button == GamepadButton.A && mode == GamepadButtonMode.Hold)
			{
				// Holding repeats only after the timer runs out. Example: after a Down at 0 s,
				// Hold events before 0.25 s are ignored, and the first one after it attacks and
				// restarts the timer.
				if (this.attackTimer.Active)
				{
					return false;
				}
				this.ParentObject.ParentArea.MonsterClickedDirect(this.ParentObject);
				this.attackTimer.Start(0.25f);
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
			// The monster's own return value sets the highlight visibility: true hides it and
			// false shows it.
			if (this.ParentObject.OnGamepadSelectionChanged(wasSelected))
			{
				this.highlight.Alpha = 0f;
			}
			else
			{
				this.highlight.Alpha = 1f;
			}
			if (wasSelected)
			{
				this.highlight.SetSequence(1, 0, false);
				this.effect = new OutlineEffect();
				this.effect.Color.Value = Color.red;
				this.effect.Passes.Value = 2f;
				this.effect.AlphaCutoff.Value = 0.5f;
				this.ParentObject.MonsterGraphic.AddLiveEffect(this.effect);
			}
			else
			{
				this.highlight.SetSequence(0, 0, false);
				this.ParentObject.MonsterGraphic.RemoveLiveEffect(this.effect);
			}
			return true;
		}
	}
}
