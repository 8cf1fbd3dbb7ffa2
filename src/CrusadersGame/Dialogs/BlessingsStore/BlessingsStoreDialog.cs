using System;
using System.Collections.Generic;
using System.Linq;
using Corale.Colore.Core;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.BlessingsStore.Convert;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.BlessingsStore
{
	/// <summary>
	/// Dialog which displays a list of upgradeable buffs which can be used to influence the game.
	/// </summary>
	public class BlessingsStoreDialog : Dialog
	{
		public static bool IsOpen;

		#region Member vars

		private static int LayoutWidth = 870;
		private static int LayoutHeight = 650;

		/// <summary>
		/// Defines the reset currency the store is currently showing.
		/// </summary>
		private ResetCurrencyDef currentCurrency;

		/// <summary>
		/// Upgrade handler - required for asking user data how much each store item has been progressed.
		/// </summary>
		private UserResetUpgradeHandler upgradeHandler;

		/// <summary>
		/// Controller for the game.
		/// </summary>
		private CrusadersGameController controller;

		private bool forceConvertFavor;
		private bool processingPurchases;
		private float topElementSpawnThreshold;

		private Drawable titleBG = new Drawable("UI_TitleBox");
		private Drawable title = new Drawable();
		private Drawable topLeftChain = new Drawable("UI_BorderChain_TopLeft");
		private Drawable topRightChain = new Drawable("UI_BorderChain_TopRight");
		private Drawable divineFavorScrollBG = new Drawable("BGStandard");

		private DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);
		private Drawable mainBG = new Drawable("BGStandard");
		private Drawable connectorChainLeft = new Drawable("UI_BorderChain_TopRight");
		private Drawable connectorChainRight = new Drawable("UI_BorderChain_TopRight");
		private Drawable topRightFlair = new Drawable("BorderFlair_2");
		private Drawable topLeftFlair = new Drawable("BorderFlair_2");
		private Drawable bottomRightFlair = new Drawable("BorderFlair_2");
		private Drawable bottomLeftFlair = new Drawable("BorderFlair_2");

		private DivineFavorScroll divineFavorScroll = new DivineFavorScroll();
		private BlessingsDialogFavorBox topBox = new BlessingsDialogFavorBox();

		#region Coming soon element

		private Drawable comingSoonText = new Drawable();

		#endregion Coming soon element

		/// <summary>
		/// The scroll window that is displayed if there has been at least one upgrade purchased.
		/// </summary>
		private BlessingStoreScrollWindow scrollWindow = new BlessingStoreScrollWindow();

		/// <summary>
		/// The display shown if the user has never purchased this currency before.
		/// </summary>
		private BlessingStoreConvertWindow convertWindow = new BlessingStoreConvertWindow();

		#endregion Member vars

		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="parentClip">Parent clip for all display elements.</param>
		public BlessingsStoreDialog(Drawable parentClip) : base(parentClip)
		{
			// Hook up buttons.
			topBox.ShowWarningsToggled = ToggleDontShowAgain;
			topBox.ResetButtonClicked = ResetButtonClicked;

			#region Adjust elements

			// Negative ScaleX mirrors the sprite, so one flair or chain image serves both sides.
			topRightFlair.ScaleX = -1;
			bottomRightFlair.ScaleX = -1;
			divineFavorScrollBG.NineRect = Drawable.DefaultNineRect;
			mainBG.NineRect = Drawable.DefaultNineRect;
			closeButton.OnClick += () => { Hide(); };
			titleBG.NineRect = Drawable.DefaultNineRect;
			title.SetText("Blessings", "Tiamat26", "left", 1);
			comingSoonText.SetText("Coming Soon", "Tiamat36", "left", 1);
			connectorChainLeft.ScaleX = -1;

			#endregion Adjust elements

			this.ClickBackgroundToClose = true;

			#region Display children

			// Background
			this.addChild(topRightChain);
			this.addChild(topLeftChain);
			this.addChild(connectorChainLeft);
			this.addChild(connectorChainRight);
			this.addChild(this.mainBG);
			this.addChild(this.bottomRightFlair);
			this.addChild(this.scrollWindow);
			this.addChild(this.divineFavorScrollBG);

			// Title
			this.addChild(titleBG);
			addChild(title);
			this.addChild(topLeftFlair);
			this.addChild(topRightFlair);

			this.addChild(this.divineFavorScroll);
			this.addChild(this.topBox);
			this.addChild(this.bottomLeftFlair);
			this.addChild(this.closeButton);

			#endregion Display children

			#region Console settings

			// Consoles drop the decorative chains, flairs and close button and show a gamepad
			// context menu instead.
			if (GameSettings.IsConsole)
			{
				// Display children
				removeChild(topLeftChain);
				removeChild(topRightChain);
				removeChild(connectorChainLeft);
				removeChild(connectorChainRight);
				removeChild(topLeftFlair);
				removeChild(topRightFlair);
				removeChild(bottomLeftFlair);
				removeChild(bottomRightFlair);
				removeChild(closeButton);

				// Bottom Context Menu
				ConsoleButtonData[] bottomMenu = new[]
				{
					GetCMBData(GamepadButton.A, "$Select", "Tiamat22"),
				};

				SetBottomContextMenu(bottomMenu, true, true);

				// Display bottom context menu
				addChild(bottomContextMenu);
			}

			#endregion Console settings
		}

		#endregion Constructor


		#region Properties

		/// <summary>
		/// Whether or not to allow close.
		/// </summary>
		public bool AllowClose
		{
			get { return closeButton.Enabled; }
		}

		#endregion Properties

		#region Functions

		#region Setup

		/// <summary>
		/// Initialize the dialog to shoew data for a specific reset currency.
		/// </summary>
		/// <param name="controller">Crusaders game controller.</param>
		public void Init(CrusadersGameController controller, bool forceConvertFavor = false, ResetCurrencyDef favorConverting = null)
		{
			this.controller = controller;
			this.forceConvertFavor = forceConvertFavor;

			// A forced conversion shows the event currency passed in. Otherwise the dialog opens
			// on the currency the objective currently uses.
			this.currentCurrency = forceConvertFavor ? favorConverting : controller.UserData.ObjectiveHandler.ResetCurrency;
			this.upgradeHandler = controller.UserData.ResetUpgradeHandler;
			// Closing is blocked until Convert re-enables the button. AllowClose reports this same
			// flag, even on console where the button is not attached.
			closeButton.Enabled = !forceConvertFavor;

			// Initialize the scroll. Default selection to currently equipped currency.
			divineFavorScroll.Init(
				CrusadersGameDataSet.Instance.ResetCurrencyDefines.OrderBy(d => d.ID).ToList(),
				currentCurrency, ResetCurrencyDefSelected, !forceConvertFavor);

			// Select the currency.
			this.ResetCurrencyDefSelected(this.currentCurrency);

			// While forced, the console menu is detached. Convert attaches it again once
			// conversion is done.
			if (GameSettings.IsConsole && forceConvertFavor)
			{
				removeChild(bottomContextMenu);
			}
		}

		#endregion Setup
		public override void Hide(bool instant = false)
		{
			// While a conversion is forced, the close button is disabled, so every hide request is
			// ignored, including a background click. IsOpen stays true until a hide actually
			// happens.
			if (closeButton.Enabled)
			{
				IsOpen = false;
				base.Hide(instant);
			}
		}
		#region Callbacks

		/// <summary>
		/// Called when a reset currency is selected on the scroll.
		/// </summary>
		/// <param name="def">Reset currency defines which is selected.</param>
		public void ResetCurrencyDefSelected(ResetCurrencyDef def)
		{
			this.currentCurrency = def;
			// All three content views are detached first, so exactly one of them is attached after
			// this method runs.
			this.convertWindow.RemoveFromParent();
			this.scrollWindow.RemoveFromParent();
			this.comingSoonText.RemoveFromParent();

			topBox.Init(def);

			if (def.IsPermanent)
			{
				// Get currency upgrades
				List<ResetTierDef> resetUpgrades = this.upgradeHandler.ResetTierDefs.Where(tierDef => tierDef.ResetCurrencyId == def.ID).ToList();

				if (resetUpgrades.Count > 0)
				{
					// Add scroll view of items.
					this.addChildAt(this.scrollWindow, getChildIndex(this.divineFavorScroll) - 1);
					this.scrollWindow.Init(resetUpgrades, OnPurchase);
				}
				else
				{
					// Coming Soon.
					this.addChildAt(this.comingSoonText, getChildIndex(this.divineFavorScroll) - 1);
				}
			}
			else
			{
				// Add convert UI
				string convertStr;

				ResetCurrencyDef.ConvertData data = def.GetMostRecentConvertData();
				// A conversion counts as just completed when convert data exists, the event
				// balance is zero and no conversion wait remains. In that case a summary replaces
				// the offer.
				bool justConverted = data != null && def.CurrentAmount == 0 && def.GetTimeUntilCanConvert() == 0;

				if (justConverted)
				{
					convertStr = $"On {{{data.Time.GetDateTimeFromEpochTime().DateTimeToFormattedString()}}} you converted {{{data.Converted.FormatBigNumber(true)} {def.Name}}} " +
							   $"into {{{data.Earned.FormatBigNumber(false)} {CrusadersGame.User.UserData.Instance.ResetCurrencyHandler.GetResetCurrencyByID(data.ResetCurrencyID).Name}}}";
				}
				else
				{
					convertStr = $"Convert your {def.Name} to a permanent campaign favor. Based on the {{{def.CurrentAmount.FormatBigNumber(false)} {def.Name}}} you have " +
								 $"accrued you will receive a {{{def.GetConversionMultiplier() * 100:0.00}% boost}} to your favor with the deity of your choice.";
				}

				topBox.SetConvertString(convertStr, UIConstants.RarityColors.Rare);
				// The convert window goes just before the bottom-left flair, so the flair and
				// close button stay on top of it.
				this.addChildAt(this.convertWindow, getChildIndex(this.bottomLeftFlair));
				this.convertWindow.Init(def, ConvertClicked);
			}

			// Set the amount of currency
			SetAmountOfCurrency();
		}

		/// <summary>
		/// Set the amount of currency (and related values), making sure to save the data and reapply effects.
		/// </summary>
		private void SetAmountOfCurrency()
		{
			this.topBox.UpdateCurrentCurrency();

			this.Layout(LayoutWidth, LayoutHeight);
		}

		/// <summary>
		/// Called when a purchase of a <see cref="ResetUpgradeDef"/> is requested by the user.
		/// </summary>
		/// <param name="upgradeDef"><see cref="ResetUpgradeDef"/> which was requested.</param>
		public void OnPurchase(ResetUpgradeDef upgradeDef)
		{
			// Get cost
			double cost = upgradeDef.Cost.GetCurrentCost(upgradeDef.Progress);
			// Turning on "don't show again" skips both warnings, and every purchase goes straight
			// to PerformPurchase.
			bool warningEnabled = !GameSettings.DontShowUpgradeWarning;

			// WARN if cost > 10%
			if (cost > currentCurrency.CurrentAmount * 0.1f && warningEnabled)
			{
				string pct = string.Format("{0:0.00}", (cost / currentCurrency.CurrentAmount) * 100);
				GameDialogs.Instance.ShowResetUpgradeWarningMessage(
					"Are you REALLY sure you want to spend " + pct + "% of your " + this.currentCurrency.Name + "? " +
					"(Be careful to balance how you spend favour on blessings. Blessings provides powerful " +
					"bonuses, unspent favour greatly increases your gold find. Spending too much favour can " +
					"greatly reduce your rate of progress.)",
					p =>
					{
						if (p)
						{
							PerformPurchase(upgradeDef);
						}
					},
					ToggleDontShowAgain);
			}
			// WARN if cost > 1%
			else if (cost > currentCurrency.CurrentAmount * 0.01f && warningEnabled)
			{
				GameDialogs.Instance.ShowResetUpgradeWarningMessage(
					"Are you sure you want to spend " + cost.FormatBigNumber(true) + " " + this.currentCurrency.Name + "? " +
					"(Be careful to balance how you spend favour on blessings. " +
					"Blessings provides powerful bonuses, unspent favour greatly increases your gold find. " +
					"Spending too much favour can greatly reduce your rate of progress.)",
					p =>
					{
						if (p)
						{
							PerformPurchase(upgradeDef);
						}
					},
					ToggleDontShowAgain);
			}
			// DONT WARN
			else
			{
				PerformPurchase(upgradeDef);
			}
		}

		/// <summary>
		/// Perform the purchase of a <see cref="ResetUpgradeDef"/>
		/// </summary>
		/// <param name="upgradeDef">Upgrade evaluating.</param>
		private void PerformPurchase(ResetUpgradeDef upgradeDef)
		{
			if (processingPurchases)
			{
				GameDialogs.Instance.ShowPrettyMessageBox("Performing another purchase. Please try again.", "Try again", "Close",
														  okay =>
														  {
															  if (okay)
															  {
																  this.PerformPurchase(upgradeDef);
															  }
														  });
				return;
			}

			// Reduce value
			double cost = upgradeDef.Cost.GetCurrentCost(upgradeDef.Progress);
			// The balance is charged before the server answers, and the cost is read while
			// Progress still holds the current level. Incrementing Progress first would charge the
			// next level's price.
			this.currentCurrency.CurrentAmount -= cost;
			this.currentCurrency.AmountSpent += cost;

			this.SetAmountOfCurrency();

			// Increment sigil index
			upgradeDef.Progress = upgradeDef.Progress + 1;

			// Update items and stuff
			this.scrollWindow.UpdateItems();

			// Attempt to perform a purchase
			this.upgradeHandler.PurchaseResetUpgrade(upgradeDef, OnPurchaseCompleted);
		}

		/// <summary>
		/// Called when the purchase has been completed.
		/// </summary>
		/// <param name="upgradeDef">Upgrade which has been purchased.</param>
		/// <param name="success">Success of purchase.</param>
		private void OnPurchaseCompleted(ResetUpgradeDef upgradeDef, bool success)
		{
			if (!success)
			{
				// Only Progress is stepped back here. SetAmountOfCurrency just redraws the top box
				// and relays out the dialog.
				upgradeDef.Progress = upgradeDef.Progress - 1;
				this.scrollWindow.UpdateItems();
				SetAmountOfCurrency();

				DialogManager.Instance.ShowMessageBox("Could not process purchases", "ok", "close", null);
			}
			else
			{
				this.scrollWindow.UpdateItems();
			}
		}

		/// <summary>
		/// Toggle whether to warn the user about upgrades.
		/// </summary>
		/// <param name="toggled">Toggled</param>
		private void ToggleDontShowAgain(bool toggled)
		{
			// The flag means "don't show", so the top box toggle receives the inverse. The setting
			// is saved immediately so it persists.
			topBox.SetWarningsEnabled(!toggled);

			GameSettings.DontShowUpgradeWarning = toggled;
			GameSettings.Instance.SaveLocalSettings();
		}

		#endregion Callbacks

		#region Convert

		/// <summary>
		/// Called when convert is clicked.
		/// </summary>
		private void ConvertClicked(ResetCurrencyDef eventCurrency, ResetCurrencyDef permanentCurrency)
		{
			GameDialogs.Instance.ShowPrettyMessageBox(
				"Are you sure you would like to convert all of your " + eventCurrency.Name + " to " +
				eventCurrency.GetConversionAmount(permanentCurrency.ID).FormatBigNumber(true) + " " + permanentCurrency.Name + "?",
				"Yes", "No",
				ok =>
				{
					if (ok)
					{
						this.Convert(eventCurrency, permanentCurrency);
					}
				});
		}

		/// <summary>
		/// Convert an event ResetCurrency
		/// </summary>
		/// <param name="eventCurrency">From currency.</param>
		/// <param name="permanentCurrency">To currency.</param>
		private void Convert(ResetCurrencyDef eventCurrency, ResetCurrencyDef permanentCurrency)
		{
			// Effects are reapplied after the conversion so the new permanent balance takes effect
			// in play.
			CrusadersGame.User.UserData.Instance.ResetCurrencyHandler.ConvertResetCurrency(eventCurrency.ID, permanentCurrency.ID);

			// Recalculate!
			this.controller.UserData.ObjectiveHandler.ReapplyEffects(controller);
			divineFavorScroll.SetEnabled(true);

			// Fix the close button
			closeButton.Enabled = true;
			// Clearing this flag stops the gamepad handlers from swallowing input. The scroll and
			// close button are unlocked just above.
			forceConvertFavor = false;

			// Change Bottom Context Menu
			if (GameSettings.IsConsole)
			{
				// Need to readd children to get the console buttons
				addChild(bottomContextMenu);
			}

			// Select the currency.
			this.ResetCurrencyDefSelected(this.currentCurrency);
		}

		#endregion Convert

		#region Reset Favors

		/// <summary>
		/// Called when the reset button in the top box is clicked.
		/// </summary>
		private void ResetButtonClicked()
		{
			string txt = "Are you sure you would like to reset all of your Blessings? You will be refunded " +
				this.currentCurrency.GetAmountFromReset().FormatBigNumber(false) + " " + this.currentCurrency.Name + ".";

			GameDialogs.Instance.ShowPrettyMessageBox(txt, "Yep", "Nope", ok =>
																		  { 
																			  if (ok) { Reset(); }
																		  });
		}

		/// <summary>
		/// Reset to a certain amount of resets.
		/// </summary>
		private void Reset()
		{
			CrusadersGame.User.UserData.Instance.ResetUpgradeHandler.ResetResetUpgrades(this.currentCurrency.ID, this.ResetCallResponse);
		}

		/// <summary>
		/// Called when the reset is complete.
		/// </summary>
		/// <param name="okay">Success</param>
		/// <param name="currencyID">Currency reset</param>
		private void ResetCallResponse(bool okay, int currencyID)
		{
			if (okay)
			{
				// Recalculate!
				this.controller.UserData.ObjectiveHandler.ReapplyEffects(this.controller);

				// Refresh UI
				this.ResetCurrencyDefSelected(this.currentCurrency);
			}
			else
			{
				// On failure the dialog stays as it was, and only a warning is logged.
				Debug.LogWarning("Stuff went wrong while resetting reset upgrades.");
			}
		}

		/// <summary>
		/// Show the blessing store dialog with either force convert enabled or disabled.
		/// </summary>
		/// <param name="forceConvertFavor">If true the user can not exit this box until converting favor.</param>
		public void Show(CrusadersGameController controller, bool forceConvertFavor = false, ResetCurrencyDef favorConverting = null)
		{
			if (forceConvertFavor)
			{
				// Background clicks are turned off only when forcing. Hide also refuses to close
				// while forcing.
				this.ClickBackgroundToClose = false;
			}

			this.Init(controller, forceConvertFavor, favorConverting);

			// Layout
			Layout(LayoutWidth, LayoutHeight);

			IsOpen = true;
			this.ShowDialog(null);
		}

		#endregion Reset Favors

		#region Layout

		/// <summary>
		/// Layout the elements in the dialog.
		/// </summary>
		/// <param name="width">New width of dialog.</param>
		/// <param name="height">New height of dialog.</param>
		public void Layout(int width, int height)
		{
			this.DialogWidth = width;
			this.DialogHeight = height;

			// The favor scroll leaves room for a close-button width on each side plus 8 pixels.
			// With an 870 width and a close button w wide, that is 870 - 2w - 8.
			divineFavorScroll.Layout(width - (int)closeButton.Width * 2 - 8, divineFavorScroll.ScrollHeight);
			this.divineFavorScrollBG.Y = 0;
			this.divineFavorScrollBG.Width = width;

			titleBG.Width = 400;
			this.titleBG.CenterHorizontallyOn(divineFavorScrollBG);
			// The title box is shifted up by half its height, so it straddles the top edge of the
			// favor scroll background.
			titleBG.Y = -titleBG.Height / 2;
			this.topLeftChain.X = this.titleBG.X + 8 - this.topLeftChain.Width;
			this.topLeftChain.Y = this.titleBG.Y + 5;
			this.topRightChain.X = this.titleBG.GetXMax() - 8;
			this.topRightChain.Y = this.topLeftChain.Y;
			title.CenterVerticallyOn(titleBG);
			title.CenterHorizontallyOn(titleBG);

			// The favor background grows by the half of the title box that hangs inside it.
			this.divineFavorScrollBG.Height = 80 + titleBG.Height / 2;
			this.closeButton.X = width - this.closeButton.Width - 3;
			this.closeButton.Y = this.divineFavorScrollBG.Y + 3;
			this.divineFavorScroll.X = this.divineFavorScrollBG.X + (width - this.divineFavorScroll.Width) / 2;
			this.divineFavorScroll.Y = this.titleBG.GetYMax() + 5;

			this.mainBG.Y = this.divineFavorScrollBG.Y + this.divineFavorScrollBG.Height + 10;
			this.mainBG.Height = height - this.mainBG.Y;
			this.mainBG.Width = width;

			// The connector chains sit at one eighth and seven eighths of the favor background
			// width.
			this.connectorChainLeft.X = this.divineFavorScrollBG.Width / 8;
			this.connectorChainLeft.Y = this.divineFavorScrollBG.Y + this.divineFavorScrollBG.Height - 5;
			this.connectorChainRight.X = 7 * this.divineFavorScrollBG.Width / 8;
			this.connectorChainRight.Y = this.connectorChainLeft.Y;

			this.topLeftFlair.X = this.divineFavorScrollBG.X - 9;
			this.topLeftFlair.Y = this.divineFavorScrollBG.Y + this.divineFavorScrollBG.Height - 30;
			this.topRightFlair.X = this.divineFavorScrollBG.X + this.divineFavorScrollBG.Width + 9;
			this.topRightFlair.Y = this.topLeftFlair.Y;

			this.bottomLeftFlair.X = this.topLeftFlair.X;
			this.bottomLeftFlair.Y = this.mainBG.Y + this.mainBG.Height - 31;
			this.bottomRightFlair.X = this.topRightFlair.X;
			this.bottomRightFlair.Y = this.bottomLeftFlair.Y;

			// 17 pixels of padding on each side of the main background give 34 in total.
			int innerWidth = (int)this.mainBG.Width - 34;

			// Layout the favor box.
			int favorBoxHeight = 83;
			this.topBox.X = this.mainBG.X + 17;
			this.topBox.Y = this.mainBG.Y + 17;
			this.topBox.Layout(innerWidth, favorBoxHeight);

			// Calculate scroll window area
			int scrollWindowWidth = innerWidth;
			// The scroll and convert windows share one area: everything below the favor box, less
			// 28 pixels of main background padding. Only one of them is attached at a time.
			int scrollWindowHeight = height -
									 (int)(this.topBox.Y + favorBoxHeight) // height from top to favor box bottom
									 - 28; // padding of main bg

			this.scrollWindow.X = this.topBox.X;
			this.scrollWindow.Y = (int)(this.topBox.Y + favorBoxHeight + 10);
			this.scrollWindow.Layout(scrollWindowWidth, scrollWindowHeight);

			// Layout the convert window
			this.convertWindow.X = this.topBox.X;
			this.convertWindow.Y = (int)(this.topBox.Y + favorBoxHeight + 10);
			this.convertWindow.Layout(scrollWindowWidth, scrollWindowHeight);

			// Layout the coming soon text
			this.comingSoonText.X = (width - this.comingSoonText.TextWidth) / 2;
			this.comingSoonText.Y = this.convertWindow.Y + (scrollWindowHeight - this.comingSoonText.TextHeight) / 2;
			this.closeButton.X = this.divineFavorScrollBG.GetXMax() - this.closeButton.Width - 3;
			this.closeButton.Y = this.divineFavorScrollBG.Y + 3;

			if (GameSettings.IsConsole)
			{
				// Layout the bottom context menu
				bottomContextMenu.Layout(DialogWidth, 60);
				bottomContextMenu.X = mainBG.X;
				bottomContextMenu.Y = mainBG.Y + mainBG.Height;
			}
		}

		#endregion Layout
		#endregion Functions

		public override IGamepadElement[] GetAllGamepadElements()
		{
			IEnumerable<IGamepadElement> elements = Enumerable.Empty<IGamepadElement>();

			// Only attached parts are offered to gamepad navigation, so a detached scroll window
			// or top box cannot be focused.
			if (scrollWindow.HasParent)
			{
				elements = elements.Concat(scrollWindow.GetAllGamepadElements());
			}

			if (topBox.HasParent)
			{
				elements = elements.Concat(topBox.GetAllGamepadElements());
			}

			return elements.ToArray();
		}

		public override IGamepadElement GetDefaultGamepadElement()
		{
			return scrollWindow.GetDefaultGamepadElement();
		}

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			// While forcing, every button is consumed so the base handler never closes the dialog.
			// Only A does anything, and it presses the convert button.
			if (forceConvertFavor)
			{
				if (mode == GamepadButtonMode.Down)
				{
					if (button == GamepadButton.A)
					{
						this.convertWindow.ConvertPanel.ConvertButton.Clicked(this.convertWindow.ConvertPanel.ConvertButton);
					}
				}

				return true;
			}


			if (mode == GamepadButtonMode.Down)
			{
				// Increment the favor divineFavorScroll
				int oldFavorIndex = divineFavorScroll.selectedFavor;

				switch (button)
				{
					case GamepadButton.LeftBump:
					case GamepadButton.RightBump:
						int shift = button == GamepadButton.LeftBump ? -1 : 1;
						divineFavorScroll.ShiftSelectedFavour(shift);
						break;
				}

				// The owner is refreshed only when a bumper actually moved the selection.
				// Otherwise the press falls through to the base handler.
				if ((divineFavorScroll.selectedFavor - oldFavorIndex) != 0) // divineFavorScroll incremented
				{
					GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);

					return true;
				}
			}

			return base.OnGamepadOwnerButton(button, mode);
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			if (forceConvertFavor)
			{
				return true;
			}

			// The scroll position is captured before the scroll window handles the axis, so the
			// top bar can react to the threshold being crossed.
			float scrollStart = scrollWindow.ScrollWindow.GetScrollPercent();

			// First to the current scroll window.
			if (scrollWindow.OnGamepadAxis(axis, mode, vector))
			{
				// Sets the top bar elements to be removed or added after a scroll.
				setTopBarElements(scrollStart, scrollWindow.ScrollWindow.GetScrollPercent());
				return true;
			}
			
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}

		private void setTopBarElements(float startPercent, float endPercent)
		{
			// First scroll of the window, remove the elements
			if (startPercent <= topElementSpawnThreshold && endPercent > topElementSpawnThreshold)
			{
				foreach (IGamepadElement element in topBox.GetAllGamepadElements())
				{
					GamepadManager.Instance.RemoveElement(element);
				}
			}
			// Removed the removal, revert it
			else if (startPercent > topElementSpawnThreshold && endPercent <= topElementSpawnThreshold)
			{
				foreach (IGamepadElement element in topBox.GetAllGamepadElements())
				{
					GamepadManager.Instance.AddElement(element);
				}
			}
		}

		protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
		{
			base.ChangeFocusEvent(newOwner);

			// The favor scroll's console buttons are active only while this dialog owns gamepad
			// focus.
			this.divineFavorScroll.EnableConsoleButtons(this == newOwner);
		}
	}
}
