/*
 * Shows a champion portrait that opens a tooltip with the champion's buff details for a special
 * event. The constructor wires the mouse handlers, and Init must run before any hover, because
 * ShowToolTip reads the event and hero that Init stores. While the tooltip is up, a global
 * mouse-down handler is attached so that a press anywhere closes it. Gamepad selection adds or
 * removes an outline effect, and gamepad input hides the tooltip during a press or move and
 * rebuilds it on release.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.SpecialEvent;
using UnityGameEngine.GamePad;
using UnityGameEngine;
using UnityGameEngine.Core;

namespace CrusadersGame.Dialogs.Promo
{
	public class ChampionBuffDisplay : Drawable, IGamepadElement
	{
		protected HeroDef hero;
		protected SpecialEventHandler specialEvent;
		protected ToolTipData buffDetailsData;
		private CrusadersGameController controller;
		protected Drawable crusaderBase = new Drawable("UI_CrusaderBuffBase");
		protected Drawable crusader = new Drawable();

		/// <summary>
		/// One outline effect instance is kept and reused, so the same object is added on gamepad
		/// selection and removed on deselection.
		/// </summary>
		private OutlineEffect highlightEffect = new OutlineEffect();
		public ChampionBuffDisplay(CrusadersGameController controller)
		{
			this.controller = controller;
			addChild(crusader);
			// Entering and clicking both open the tooltip; clicking is what opens it on touch,
			// where there is no hover.
			crusader.Events.MouseEnter += ShowToolTip;
			crusader.Events.MouseClick += ShowToolTip;
			crusader.Events.MouseExit += HideToolTip;
			buffDetailsData = new ToolTipData(controller);
			// The base rests at 0.7 alpha and goes to full alpha only while the tooltip is shown.
			crusaderBase.Alpha = 0.7f;
			// PlayGraphicOnLoad unsubscribes itself, so the animation starts only on the first
			// load after construction.
			crusader.OnGraphicLoaded += PlayGraphicOnLoad;
		}

		public void Init(SpecialEventHandler specialEvent, HeroDef hero)
		{
			this.specialEvent = specialEvent;
			this.hero = hero;
			crusader.LoadFromGraphicID(hero.Graphic);
		}

		public void PlayGraphicOnLoad(Drawable d)
		{
			d.OnGraphicLoaded -= PlayGraphicOnLoad;
			d.gotoAndPlay(1);
		}

		public float GetWidth()
		{
			return crusaderBase.Width;
		}

		private void ShowToolTip(Drawable e)
		{
			crusaderBase.Alpha = 1f;
			MouseUpdater.Instance.MouseDown += GlobalHide;
			// The tooltip content is rebuilt from the current event and hero on every show, so it
			// reflects the latest buff state.
			buffDetailsData.BuildFrom(specialEvent, hero, false);
			GameDialogs.Instance.ShowColoredToolTip(buffDetailsData, crusader.ScreenX, crusader.ScreenY, null, ColoredGameToolTip.Position.Below);
		}

		private void HideToolTip(Drawable e)
		{
			crusaderBase.Alpha = 0.7f;
			GameDialogs.Instance.HideColoredToolTip();
			// Removing a handler that is not attached has no effect in C#, so this is harmless
			// when GlobalHide already detached itself.
			MouseUpdater.Instance.MouseDown -= GlobalHide;
		}
		private void GlobalHide(Vector2 e)
		{
			// The handler detaches first; HideToolTip then tries to detach again, which is a
			// no-op.
			MouseUpdater.Instance.MouseDown -= GlobalHide;
			HideToolTip(null);
		}

		public bool OnGamepadSelectionChanged(bool wasSelected)
		{
			if (wasSelected)
			{
				this.highlightEffect.Color.Value = Color.white;
				this.highlightEffect.Passes.Value = 2;
				this.highlightEffect.AlphaCutoff.Value = 0.5f;
				crusader.AddLiveEffect(this.highlightEffect);
			}
			else
			{
				crusader.RemoveLiveEffect(this.highlightEffect);
			}
			return true;
		}

		public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
		{
			// A press hides the tooltip and the release shows it again, rebuilt. Every path
			// returns false.
			if (mode == GamepadButtonMode.Down)
			{
				HideToolTip(this);
			}
			else if (mode == GamepadButtonMode.Up)
			{
				ShowToolTip(this);
			}

			return false;
		}

		public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			// An axis impulse, such as moving the selection, hides the tooltip, and releasing the
			// stick brings it back.
			if (mode == GamepadAxisMode.Impulse)
			{
				HideToolTip(this);
			}
			else if (mode == GamepadAxisMode.Release)
			{
				ShowToolTip(this);
			}

			return false;
		}
	}
}
