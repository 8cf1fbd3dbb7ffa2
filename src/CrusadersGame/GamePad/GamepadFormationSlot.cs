/*
 * Gamepad control for a formation slot. It drives a pick-up-and-drop hero move through the console
 * screen's drag state. A on a slot with a hero starts a drag, and A on any slot during a drag
 * drops there (swapping when the slots differ). B cancels the drag, and Y opens the hero info
 * dialog when no drag is active. Selecting a slot either previews the dragged hero there or
 * outlines this slot's hero and reports it to the bottom bar. The highlight is attached to the
 * slot's SelectUnder layer, so Init and Deinit come in pairs.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.GamePad
{
	public class GamepadFormationSlot : GamepadElement<FormationSlot>
	{
		/// <summary>
		/// A single outline instance is kept for the slot's lifetime, so each add and remove refers
		/// to the same effect.
		/// </summary>
		private OutlineEffect effect = new OutlineEffect();

		public GamepadFormationSlot()
		{
			this.removeChild(this.highlight);
		}

		public override void Init(FormationSlot parentObject)
		{
			base.Init(parentObject);
			// The HasParent guard keeps a repeated Init from attaching the highlight twice.
			if (!this.highlight.HasParent)
			{
				this.ParentObject.SelectUnder.addChild(this.highlight);
			}
		}

		public void Deinit()
		{
			this.ParentObject.SelectUnder.removeChild(this.highlight);
		}

		public override bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
		{
			// During a transition, button input is consumed by returning true, and no action runs.
			if (this.ParentObject.ParentFormation.GameController.Transistioning)
			{
				return true;
			}
			if (mode == GamepadButtonMode.Down)
			{
				var screen = (ConsoleCrusadersGameScreen)ParentObject.ParentFormation.GameController.GameScreen;
				switch (button)
				{
					case GamepadButton.A:
						if (screen.CurrentDragSlot != null)
						{
							// A benched dragged hero first gets OnDragged to a point on the
							// screen's bottom edge, and only then is swapped in.
							if (screen.CurrentDragSlot.GetHero().Benched)
							{
								Vector2 stageOffScreenPoint = new Vector2(20, GameSettings.ScreenHeight);
								this.ParentObject.OnDragged(this.ParentObject, stageOffScreenPoint, true);
							}
							// Dropping on the slot the drag started from just ends the drag.
							if (this.ParentObject != screen.CurrentDragSlot)
							{
								this.ParentObject.SwapIn(screen.CurrentDragSlot);
							}
							screen.StopDragHero();
						}
						else if (this.ParentObject.GetHero() != null)
						{
							screen.SetDragHero(this.ParentObject);
							// The outline is taken off when a hero is picked up.
							this.ParentObject.HeroGraphic.HeroGraphic.RemoveLiveEffect(this.effect);
						}
						break;

					case GamepadButton.B:
						if (screen.CurrentDragSlot != null)
						{
							screen.StopDragHero();
						}
						break;

					case GamepadButton.X:
						break;

					case GamepadButton.Y:
						if (this.ParentObject.GetHero() != null && screen.CurrentDragSlot == null)
						{
							Dialogs.GameDialogs.Instance.ShowHeroInfoPanelDialog(this.ParentObject.GetHero(), this.ParentObject.ParentFormation.GameController, GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2, null);
						}
						break;
				}
			}
			return false;
		}

		public override bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			if (this.ParentObject.ParentFormation.GameController.Transistioning)
			{
				return true;
			}
			return false;
		}

		public override bool OnGamepadSelectionChanged(bool wasSelected)
		{
			var screen = (ConsoleCrusadersGameScreen)ParentObject.ParentFormation.GameController.GameScreen;
			// The drag state is read before the slot's own selection handler runs.
			bool isDragging = screen.CurrentDragSlot != null;
			this.ParentObject.OnGamepadSelectionChanged(wasSelected);
			if (wasSelected)
			{
				this.highlight.SetSequence(1, 0, false);
				if (isDragging)
				{
					// While dragging, moving the selection retargets the drop slot and shows the
					// dragged hero's ability arrows from here. The bottom bar still shows the
					// dragged hero.
					screen.SetDragFormationSlot(this.ParentObject);
					ParentObject.ParentFormation.ShowFormationAbilityArrows(screen.CurrentDragSlot.FormationAbilityArrows);
					ParentObject.ParentFormation.GameController.GameScreen.UIController.BottomBar.HeroSelected(screen.CurrentDragSlot.GetHero(), isDragging);
				}
				else
				{
					this.effect.Color.Value = Color.white;
					this.effect.Passes.Value = 2f;
					this.effect.AlphaCutoff.Value = 0.5f;
					this.ParentObject.HeroGraphic.HeroGraphic.AddLiveEffect(this.effect);
					ParentObject.ParentFormation.GameController.GameScreen.UIController.BottomBar.HeroSelected(this.ParentObject.GetHero(), isDragging);
				}
			}
			else
			{
				// Deselection resets the highlight frame and removes this slot's outline.
				this.highlight.SetSequence(0, 0, false);
				this.ParentObject.HeroGraphic.HeroGraphic.RemoveLiveEffect(this.effect);
			}
			return true;
		}
	}
}
