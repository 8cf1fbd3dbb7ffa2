/*
 * A dialog that animates a queue of server loot actions on a chest card and then offers a confirm
 * button. Show resets the dialog, picks a background (card back, masked hero art, or none), adds
 * the confirm button and lays everything out. HandleLootAction queues action dictionaries.
 * DoNextAction runs them one at a time: it hides the close button while an action runs and clears
 * Waiting once the queue is empty. Each animation ends by calling DoNextAction from a tween or
 * timer callback, which chains the actions together. Hide applies every recorded action to the
 * user data, refreshes the campaign display, and then runs Show's callback.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using CrusadersGame.GameUtils; 
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;

namespace CrusadersGame.Dialogs.CardUpgrade
{
	/// <summary>
	/// The Dialog that shows all the loot actions one after the other
	/// </summary>
	public class CardUpgradeDialog : Dialog
	{
		public enum BGMode
		{
			/// <summary>
			/// None adds no background at all; CardBack shows a generic card back, and Hero shows
			/// masked hero art.
			/// </summary>
			CardBack = 0, Hero, None
		}
		
		protected GenericDialogBackground mainBackground;
		private Drawable descText = new Drawable();

		private DrawableButton confirmButton = new DrawableButton("Button_SimpleGreen", string.Empty);
		private ConsoleButton consoleConfirmButton = new ConsoleButton();

		public CrusadersGameController controller;

		private float cardAspect = 1;
		private float defaultCardWidth;
		private float defaultCardHeight;

		private ChestCard upgradeCard = new ChestCard();
		private ChestCard cardBack;

		private Drawable heroDisplayMask = new Drawable();
		private Drawable heroDisplay = new Drawable();

		public bool Waiting;

		private System.Action callback;

		public Action<bool> OnConfirm;
		private bool needsConfirm;

		/// <summary>
		/// Every action given to HandleLootAction, kept so Hide can apply it even if its animation
		/// never played.
		/// </summary>
		private List<Dictionary<string, object>> onHideActions = new List<Dictionary<string, object>>();

		//actions currently valid
		//- level_up_loot
		//- gild_loot

		private Queue<Dictionary<string, object>> lootActions = new Queue<Dictionary<string, object>>();
		/// <summary>
		/// Null means no animation is running; HandleLootAction checks this to decide whether to
		/// start one.
		/// </summary>
		private Dictionary<string, object> currentLootAction;

		private SimpleTween shakeCardTween = new SimpleTween();
		private SimpleTimer gildTimer = new SimpleTimer();

		private LootDef gildLoot;
		private LootDef increaseLevelsLoot;

		private int lastLevel;
		private SimpleTween flipTween = new SimpleTween();
		private SimpleTween levelTween = new SimpleTween();
		private SimpleTween fadeTween = new SimpleTween();


		public CardUpgradeDialog(Drawable parentClip) : base(parentClip)
		{
			mainBackground = new GenericDialogBackground(string.Empty, 600, 400, ClickedClose);
			addChild(mainBackground);

			descText.X = 40;
			descText.Y = 45;
			addChild(descText);

			confirmButton.OnClick += Confirmed;

			// Dialog size comes from the default card size. For example, a card height of 300
			// gives DialogHeight 500 and DialogWidth max(610, 700) = 700.
			defaultCardWidth = upgradeCard.CardWidth;
			defaultCardHeight = upgradeCard.CardHeight;
			cardAspect = defaultCardHeight / defaultCardWidth;

			// The hero art is clipped by this mask, whose box Layout fits inside the dialog frame.
			heroDisplayMask.SetMask(22);
			heroDisplay.SetMaskedBy(heroDisplayMask);
			heroDisplay.MouseEnabled = false;
			heroDisplay.MouseChildren = false;
			heroDisplayMask.MouseEnabled = false;
			heroDisplayMask.MouseChildren = false;

			DialogHeight = (int)defaultCardHeight + 200;
			DialogWidth = Math.Max(610, (int)(DialogHeight * 1.4f));

			if (GameSettings.IsConsole)
			{
				consoleConfirmButton.Init(new ConsoleButtonData(GamepadButton.A, "$Level Up"));
				// On console the bottom context menu starts with no buttons.
				ConsoleButtonData[] buttons = new ConsoleButtonData[0];
				SetBottomContextMenu(buttons, true, true);
				addChild(bottomContextMenu);
			}
		}

		private void Confirmed()
		{
			// Clicks are ignored while Waiting is set.
			if(Waiting)
				return;

			Confirm(true);
		}

		/// <summary>
		/// Show sets needsConfirm. The first call here clears it, removes the buttons and reports
		/// the choice, and later calls do nothing, so OnConfirm fires at most once per Show.
		/// </summary>
		private void Confirm(bool confirm)
		{
			//do not allow more callbacks than confirms
			if(needsConfirm)
			{
				needsConfirm = false;
				confirmButton.RemoveFromParent();
				if (GameSettings.IsConsole)
				{
					consoleConfirmButton.RemoveFromParent();
				}

				if(OnConfirm != null)
					OnConfirm(confirm);
			}
		}

		/// <summary>
		/// Closing counts as a decline, but only if nothing was confirmed first.
		/// </summary>
		private void ClickedClose()
		{
			if(Waiting)
				return;

			Confirm(false);
			Hide();
		}

		public override void Hide(bool instant = false)
		{
			//calculate values immediately, the server has already handled these actions
			if(onHideActions.Count > 0)
			{
				// The list is copied and then cleared before the actions are applied, so a later
				// Hide cannot apply the same actions twice.
				List<Dictionary<string, object>> tempList = new List<Dictionary<string, object>>(onHideActions);
				onHideActions.Clear();

				foreach(Dictionary<string, object> action in tempList)
				{
					controller.UserData.ReadAction(action);	
				}

				controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
			}

			// The callback is not cleared, so it runs on every Hide until the next Show replaces
			// it.
			if(callback != null)
				callback();

			base.Hide(instant);
		}

		public void Show(CrusadersGameController controller, string title, string desc, string confirmText, BGMode bgMode, object bgModeData, System.Action callback)
		{
			// Discards actions recorded by an earlier Show that were never applied.
			onHideActions.Clear();
			this.callback = callback;
			this.controller = controller;
			descText.SetText(desc, "Verdana16", "center");
			if (GameSettings.IsConsole) // There are no cases where we'd want this to not be "Tiamat20"
			{
				descText.SetText(descText.GetText(), "Tiamat20", "center");
			}
			confirmButton.SetWidth(150);
			confirmButton.SetHeight(80);
			confirmButton.MatchTextSize = false;
			confirmButton.SetButtonText(confirmText, "Tiamat20");

			// The card back is built once, on the first Show, because it needs the controller's
			// active campaign data. Layout reads cardBack, so Layout must not run before the first
			// Show.
			if(cardBack == null)
			{
				cardBack = new ChestCard();
				cardBack.Init(CrusadersGameDataSet.Instance.LootDefines[0].GetChestCardDef(controller.ActiveCampaignData), false);
				cardBack.MouseEnabled = false;
				cardBack.MouseChildren = false;
			}

			// Clears every background piece before adding the one chosen for this mode.
			cardBack.RemoveFromParent();
			upgradeCard.RemoveFromParent();
			heroDisplay.RemoveFromParent();
			heroDisplayMask.RemoveFromParent();

			switch(bgMode)
			{
				case BGMode.CardBack:
					addChild(cardBack);
					break;
				case BGMode.Hero:
					// Hero mode with data that is not a Hero shows no background.
					if(bgModeData is Hero)
					{
						Hero hero = (Hero)bgModeData;
						SetHeroDisplay(hero.Def);
					}
					break;
			}

			needsConfirm = true;
			addChild(confirmButton);
			// On console the gamepad button takes the place of the clickable one; needsConfirm is
			// still set.
			if (GameSettings.IsConsole)
			{
				removeChild(confirmButton);
				addChild(consoleConfirmButton);
			}

			Layout(DialogWidth, DialogHeight);			
			mainBackground.SetTitle(title);
			mainBackground.Layout(DialogWidth, DialogHeight);
			ShowDialog(null);
		}

		/// <summary>
		/// Sets the hero display.
		/// </summary>
		/// <param name="def">Def.</param>
		/// This displays the Hero art in the background decoratively. 
		/// Note that this is done with a mask so it does not go outside of the Dialog box.
		private void SetHeroDisplay(HeroDef def)
		{
			heroDisplay.LoadFromGraphicID(def.GraphicLarge);
			heroDisplay.SetSequence(0, 0);
			heroDisplay.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			heroDisplay.ScaleX = heroDisplay.ScaleY = 2f;
			// Both are inserted just above the background, mask first, so the art sits behind the
			// text, buttons and cards.
			addChildAt(heroDisplayMask, getChildIndex(mainBackground) + 1);
			addChildAt(heroDisplay, getChildIndex(mainBackground) + 2);
		}

		/// <summary>
		/// Creates the display box with the appropriate button positions and text area
		/// </summary>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		public void Layout(int width, int height)
		{
			mainBackground.Layout(width, height);

			descText.TextAreaWidth = width - 80;
			descText.RecenterText();

			// The button is centred horizontally and placed at 70% of the free height. For
			// example, height 500 and button height 80 give Y = 294.
			confirmButton.X = (width - confirmButton.Width) * .5f;
			//had to change because this was ugly at different resolutions
			confirmButton.Y = (height - confirmButton.Height) * .7f;

			// Cards sit at half the width and midway between Y 90 and the bottom. For example,
			// DialogHeight 500 gives Y = 90 + 205 = 295.
			upgradeCard.X = (DialogWidth) * .5f;
			upgradeCard.Y = 90 + (DialogHeight - 90) * .5f;

			cardBack.X = (DialogWidth) * .5f;
			cardBack.Y = 90 + (DialogHeight - 90) * .5f;

			heroDisplay.X = DialogWidth * .25f;
			heroDisplay.Y = DialogHeight;

			heroDisplayMask.X = 6;
			heroDisplayMask.Y = 20;
			// The mask box is inset 6 px on the sides, 20 px at the top and 6 px at the bottom.
			heroDisplayMask.GetSprite().SetAsBox(width - 12, height - 26, Color.white, Color.white);

			if (GameSettings.IsConsole)
			{
				consoleConfirmButton.X = confirmButton.X + (confirmButton.Width - consoleConfirmButton.Width) / 2;
				consoleConfirmButton.Y = confirmButton.Y + (confirmButton.Height - consoleConfirmButton.Height) / 2;
				bottomContextMenu.Layout(DialogWidth, 60);
				bottomContextMenu.X = mainBackground.X;
				bottomContextMenu.Y = height;
			}
		}

		/// <summary>
		/// Handles and prepares for the loot action
		/// </summary>
		/// <param name="data">Data.</param>
		public void HandleLootAction(Dictionary<string, object> data)
		{
			// An action is queued for animation and also recorded for Hide.
			lootActions.Enqueue(data);
			onHideActions.Add(data);

			if(currentLootAction == null) //if there is no currently running loot action, begin running
			{
				DoNextAction();
			}
		}

		/// <summary>
		/// Plays the next loot action if it exists and returns the user to the game if none exist
		/// </summary>
		private void DoNextAction()
		{
			if(lootActions.Count > 0)
			{
				// Closing is blocked while any action is animating. The close button comes back
				// once the queue empties, except on console, where it stays off.
				mainBackground.CloseButton.RemoveFromParent();

				currentLootAction = lootActions.Dequeue();
				StartCurrentLootAction();
			}
			else
			{	
				currentLootAction = null;
				Waiting = false;
				mainBackground.addChild(mainBackground.CloseButton);
				if (GameSettings.IsConsole)
				{
					mainBackground.removeChild(mainBackground.CloseButton);
				}
			}
		}

		/// <summary>
		/// Start currentLootAction based on the action field
		/// </summary>
		private void StartCurrentLootAction()
		{
			// Unknown action names are skipped by moving straight on to the next queued action.
			string action = SafeRead.GetString(currentLootAction, "action");

			switch(action)
			{
				case "level_up_loot":
				{
					// The action's level-up payload names the hero and slot; the card fades in and
					// then counts up to enchant_level.
					increaseLevelsLoot = controller.UserData.HeroHandler.GetHeroByID(SafeRead.Int(currentLootAction, "hero_id"))
														  .GetLootBySlotID(SafeRead.Int(currentLootAction, "slot_id")).Copy();
					int levels = SafeRead.Int(currentLootAction, "amount");
					int newLevel = SafeRead.Int(currentLootAction, "enchant_level");
					SetUpgradeCard(increaseLevelsLoot);

					FadeInCard(upgradeCard, () => {
						IncreaseLevels(levels, newLevel);
					});

				}
				break;
				case "gild_loot":
				{
					// Gilding flips the card back over to reveal the item, shakes it, and applies
					// the new gild level 0.5 s later. The flip swaps at cardBack's child index, so
					// it relies on the card back being on display, as in BGMode.CardBack.
					gildLoot = controller.UserData.HeroHandler.GetHeroByID(SafeRead.Int(currentLootAction, "hero_id"))
														  .GetLootBySlotID(SafeRead.Int(currentLootAction, "slot_id")).Copy();
					int newGildLevel = SafeRead.Int(currentLootAction, "gild_level");
					SetUpgradeCard(gildLoot);

					FlipCards(() => {
						ShakeCard(newGildLevel);
					});
				}
				break;

				default:
				DoNextAction();
				break;

			}
		}

		void ShakeCard(int newGildLevel)
		{
			float baseCardY = upgradeCard.Y;
			shakeCardTween.Init(
				(v) => {
				// v runs from 1 to 0 over 0.7 s. The amplitude v * 12 shrinks from 12 px to zero,
				// and the factor (v * .25 + .75) slows the wobble as it settles.
				upgradeCard.Y = baseCardY + (float)System.Math.Sin(v * Math.PI * 20 *  ((v * .25f) + .75f)) * v * 12;
				}, 
				SimpleTween.EaseLinear, 1.0f, 0f, .7f, false);
			shakeCardTween.OnFinish = () => { 
				// Restores the resting Y so the shake leaves the card where it started.
				upgradeCard.Y = baseCardY;
				gildTimer.Start(.5f, () => { DoGild(newGildLevel); }, false);
			};
			// Hero art appears behind the card for the gild reveal.
			HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(gildLoot.HeroID);
			if(heroDef != null)
			{
				SetHeroDisplay(heroDef);
			}
		}

		void DoGild(int newGildLevel)
		{
			// The server's integer gild level is cast straight to Shininess.
			gildLoot.Gild = (Shininess)newGildLevel;
			SetUpgradeCard(gildLoot);
			upgradeCard.Flash(.3f, Color.white);
			DoNextAction();
		}

		void FlipCards(System.Action callback)
		{
			// Each half of the flip lasts 0.2 s. Width shrinks to zero while height grows to 115%,
			// the cards are swapped, and the same tween runs in reverse.
			flipTween.Init(UpdateCardFlip, SimpleTween.EaseLinear, 0, 1f, .2f, false);
			flipTween.OnFinish = () => FinishedFlip1(callback);
		}

		void FinishedFlip1(System.Action callback)
		{
			addChildAt(upgradeCard, getChildIndex(cardBack));
			cardBack.RemoveFromParent();
			flipTween.Init(UpdateCardFlip, SimpleTween.EaseLinear, 1f, 0, .2f, false);
			flipTween.OnFinish = () => FinishedFlip2(callback);
		}


		void FinishedFlip2(System.Action callback)
		{
			if(callback != null)
				callback();
		}

		void UpdateCardFlip(float v)
		{
			cardBack.ScaleX = (float)(1d - v);
			cardBack.ScaleY = (float)(1d + v * .15f);
			// Both cards share one scale, so the card that replaces the back continues the flip
			// with no jump.
			upgradeCard.ScaleX = cardBack.ScaleX;
			upgradeCard.ScaleY = cardBack.ScaleY;
		}

		void IncreaseLevels(int levels, int newLevel)
		{
			// A null Enchant counts from 0. Duration grows 0.05 s per level on a 0.5 s base; for
			// example, going from 10 to 15 takes 0.75 s.
			lastLevel = (int)(increaseLevelsLoot.Enchant ?? 0);

			float inDuration = (newLevel - lastLevel) * .05f + .5f;

			levelTween.Init(UpdateLootLevelTween, SimpleTween.QuadEaseIn, lastLevel, newLevel, inDuration);
			levelTween.OnFinish = () => FinishedLeveling(newLevel);
		}

		void FinishedLeveling(int newLevel)
		{
			SetUpgradeCard(increaseLevelsLoot);
			upgradeCard.Flash(.3f, Color.white);
			DoNextAction();
		}
		
		void UpdateLootLevelTween(float level)
		{
			// The tween value is floored, and the card updates only when the whole level changes,
			// so each intermediate level is shown once.
			int currentLoopLevel = (int)Math.Floor(level);
			if(currentLoopLevel != lastLevel)
			{
				lastLevel = currentLoopLevel;
				upgradeCard.SetEnchantmentValue(lastLevel);
				increaseLevelsLoot.Enchant = lastLevel;
				upgradeCard.SetEffectDescription(increaseLevelsLoot);
			}			
		}

		void FadeInCard(ChestCard card, SimpleTweenFinish callback = null)
		{
			card.Alpha = 0;
			addChild(card);
			// Alpha rises from 0 to 1 over 0.8 s, and the optional callback runs when it finishes.
			fadeTween.Init((v) => card.Alpha = v, SimpleTween.EaseLinear, 0, 1f, .8f);
			fadeTween.OnFinish = callback;
		}


		void SetUpgradeCard(LootDef loot)
		{
			upgradeCard.Init(loot.GetChestCardDef(controller.ActiveCampaignData), true, loot.Enchant);
			upgradeCard.MouseEnabled = false;
			upgradeCard.MouseChildren = false;
		}

		/// <summary>
		/// No gamepad focus targets are given; the A button is handled directly in
		/// OnGamepadOwnerButton.
		/// </summary>
		private IGamepadElement[] elements = new IGamepadElement[0];
		public override IGamepadElement[] GetAllGamepadElements()
		{
			return elements;
		}

		public override IGamepadElement GetDefaultGamepadElement()
		{
			return null;
		}

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			switch (button)
			{
				case GamepadButton.A:
					if (mode == GamepadButtonMode.Down)
					{
						// Pressing A calls the confirm button's click handler even on console,
						// where that button is not on screen; other buttons and modes go to the
						// base class.
						if (confirmButton.OnClick != null)
							confirmButton.OnClick();
						break;
					}
					return base.OnGamepadOwnerButton(button, mode);
				default:
					return base.OnGamepadOwnerButton(button, mode);
			}

			return true;
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}
	}
}
