/*
 * Reads Unity keyboard input once per frame and turns key presses into game actions: opening and
 * closing dialogs, queuing hero ultimates, moving between areas, loading formations, toggling
 * number format, setting the level-up multiplier, and admin-only debug commands. Update is the
 * only entry point, and it does nothing until Init has stored the controller and enabled the
 * manager. Each CheckFor method reports whether it handled a key, and Update stops at the first
 * one that did, so one press fires at most one of those actions. The level multiplier check runs
 * every frame regardless, because it tracks held modifier keys rather than single presses.
 */
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Inventory;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.User;
using UnityEngine;
using CrusadersGame.Dialogs.SoftReset;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.CampaignMap;
using CrusadersGame.Dialogs.BlessingsStore;
using UnityGameEngine.Dialogs;

namespace CrusadersGame
{
	/// <summary>
	/// Must be created and then given a controller through Init before Update reacts to input.
	/// </summary>
	public class HotKeyManager
	{

		/// <summary>
		/// Set by Init; Update returns early while it is null.
		/// </summary>
		private CrusadersGame.GameScreen.CrusadersGameController controller;

		public bool Enabled { get; set; }
		/// <summary>
		/// Set while any modifier key is held, so the frame after release can reset the level
		/// multiplier exactly once.
		/// </summary>
		private bool keyWasDown;
		/// <summary>
		/// The last debug report dialog shown; while it is active, further Ctrl+D presses are not
		/// counted.
		/// </summary>
		private CrusadersGame.Dialogs.DebugReport.DebugReportDialog debugReport;
		/// <summary>
		/// Counts Ctrl+D presses within the current time window; the third press opens the debug
		/// report.
		/// </summary>
		private int reporterDPresses;
		/// <summary>
		/// Seconds left to make the next Ctrl+D press; when it runs out, the press count resets.
		/// </summary>
		private float reporterDTime;

        public HotKeyManager()
		{
			Enabled = false;
        }

		/// <summary>
		/// Registers this manager on the controller and enables it, so Update starts handling keys
		/// from the next call.
		/// </summary>
		public void Init(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			this.controller = controller;
			controller.HotkeyManager = this;
			Enabled = true;
        }

		/// <summary>
		/// Returns true whenever one of its keys was pressed, even if the press changed nothing
		/// (for example, a dialog that refuses to close), so later checks skip that frame. Most
		/// keys follow one pattern: open their dialog only when no dialog is showing, and close it
		/// only when it is on top and not mid-transition. Because the branches form an else-if
		/// chain, only the first matching key in this order is handled.
		/// </summary>
		private bool CheckForDialog()
		{
			bool pressed = true;
            Dialog topDialog = DialogManager.Instance.GetTopDialog();
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				// Escape opens the main menu when nothing is open; otherwise it closes whatever
				// dialog is on top.
				if (!MainMenuDialog.IsOpen && (topDialog == null))
					GameDialogs.Instance.ShowMainMenuDialog(controller);
				else if(topDialog != null && !topDialog.IsTransitioning){
					// These three dialog types can block closing; the key still counts as handled,
					// so no other hotkey runs this frame.
					if((topDialog is CampaignMapDialog) && !((CampaignMapDialog)topDialog).AllowClose) return true; //Not allowed to close
					if((topDialog is BlessingsStoreDialog) && !((BlessingsStoreDialog)topDialog).AllowClose) return true; //Not allowed to close
					if((topDialog is OpenChestDialog) && !((OpenChestDialog)topDialog).AllowClose) return true; //Not allowed to close
                    topDialog.Hide();
                }
			}
			else if (Input.GetKeyDown(KeyCode.J))
			{
				if (!CrusadersGame.Dialogs.JournalDialog.IsOpen && (topDialog == null))
					GameDialogs.Instance.ShowJournalDialog(controller);
				else if (!topDialog.IsTransitioning && (topDialog is CrusadersGame.Dialogs.JournalDialog))
                    topDialog.Hide();
			}
            else if (Input.GetKeyDown(KeyCode.I))
			{
				if (!InventoryDialog.IsOpen && (topDialog == null))
					GameDialogs.Instance.ShowInventoryDialog(controller);
                else if(!topDialog.IsTransitioning && (topDialog is InventoryDialog))
					topDialog.Hide();
			}
			else if (Input.GetKeyDown(KeyCode.M))
			{
				if (!CrusadersGame.Dialogs.CampaignMap.CampaignMapDialog.IsOpen && (topDialog == null))
					GameDialogs.Instance.ShowCampaignMapDialog(controller, controller.UserData.ObjectiveHandler, null, true);
				else if (!topDialog.IsTransitioning){
					CampaignMapDialog mapDialog = topDialog as CampaignMapDialog;
                    if (mapDialog != null && mapDialog.AllowClose) mapDialog.Hide();
                }
			}
            else if (Input.GetKeyDown(KeyCode.B))
            {
                if (!BlessingsStoreDialog.IsOpen && (topDialog == null))
                    GameDialogs.Instance.ShowBlessingsDialog(controller);
                else if (!topDialog.IsTransitioning)
                {
                    BlessingsStoreDialog storeDialog = topDialog as BlessingsStoreDialog;
                    if (storeDialog != null && storeDialog.AllowClose) storeDialog.Hide();
                }
            }
			else if (Input.GetKeyDown(KeyCode.S))
			{
				if (!CrusadersGame.Dialogs.ShopDialog.IsOpen && (topDialog == null))
					GameDialogs.Instance.ShowShopDialog(controller.ActiveCampaignData, controller);
                else if (!CrusadersGame.Dialogs.ShopDialog.IsOpen && (topDialog is OpenChestDialog))
                    GameDialogs.Instance.ShowShopDialog(controller.ActiveCampaignData, controller,null,(OpenChestDialog)topDialog);
                else if (!topDialog.IsTransitioning && (topDialog is CrusadersGame.Dialogs.ShopDialog))
					topDialog.Hide();
			}
			else if (Input.GetKeyDown(KeyCode.A))
			{
				if (!CrusadersGame.Dialogs.Achievements.AchievementsDialog.IsOpen && (topDialog == null))
					GameDialogs.Instance.ShowAchievementsDialog(controller);
				else if (!topDialog.IsTransitioning && (topDialog is CrusadersGame.Dialogs.Achievements.AchievementsDialog))
					topDialog.Hide();
			}
			else if (Input.GetKeyDown(KeyCode.C))
			{
				if (!CrusadersGame.Dialogs.EquipmentCollectionDialog.IsOpen && (topDialog == null))
					GameDialogs.Instance.ShowHeroEquipment(controller);
				else if (!topDialog.IsTransitioning && (topDialog is CrusadersGame.Dialogs.EquipmentCollectionDialog))
					topDialog.Hide();
			}
            else if (Input.GetKeyDown(KeyCode.O))
            {
                if (!CrusadersGame.Dialogs.OpenChestDialog.IsOpen && (topDialog == null))
                    GameDialogs.Instance.ShowOpenChestDialog(controller);
                else if (!topDialog.IsTransitioning && (topDialog is CrusadersGame.Dialogs.OpenChestDialog))
                    topDialog.Hide();
            }
			else if (Input.GetKeyDown(KeyCode.R) && controller.ActiveCampaignData.CurrentRules.ForceResetArea == null)
			{
				if (!SoftResetWarningDialog.IsOpen && (topDialog == null))
					controller.UserData.ResetHandler.ShowSoftResetWarningDialog();
				else if (!topDialog.IsTransitioning && (topDialog is SoftResetWarningDialog))
					topDialog.Hide();
			}
			else if (Input.GetKeyDown(KeyCode.H) && controller.ActiveCampaignData.CurrentRules != null && controller.UserData.SpecialEvents.GetActiveEvent() != null && controller.ActiveCampaignData.CurrentRules.ForceResetArea == null)
			{
				if (!CrusadersGame.Dialogs.Event.SpecialEventDialog.IsOpen && (topDialog == null))
					GameDialogs.Instance.ShowSpecialEventDialog(controller.UserData.SpecialEvents.GetActiveEvent());
				else if (!topDialog.IsTransitioning && (topDialog is CrusadersGame.Dialogs.Event.SpecialEventDialog))
					topDialog.Hide();
			}
			else if (Input.GetKeyDown(KeyCode.T))
			{
				// T toggles the top bar even when a dialog is open.
				controller.GameScreen.UIController.TopBar.Minimized = !controller.GameScreen.UIController.TopBar.Minimized;
			}
			else
				pressed = false;
			return pressed;
        }

		/// <summary>
		/// Number keys 1–9 and 0, or their numpad equivalents, queue the ultimate of the Nth
		/// eligible hero, counted by seat ID. For example, pressing 3 or Keypad3 gives ultimateNum
		/// 2, which is the third hero in the sorted list. Unity's Alpha and Keypad key codes are
		/// contiguous, so numpadKey is advanced in step with key.
		/// </summary>
		private bool CheckForUltimate()
		{
			bool pressed = false;
			KeyCode numpadKey = KeyCode.Keypad1;
			for (KeyCode key = KeyCode.Alpha1;key <= KeyCode.Alpha9+1;key++)
			{
				if (key == KeyCode.Alpha9 + 1)
				{
					key = KeyCode.Alpha0;
					numpadKey = KeyCode.Keypad0;
				}

				if (Input.GetKeyDown(key) || Input.GetKeyDown(numpadKey))
				{
					pressed = true;
					// Only slots holding a hero of type Hero that has an ultimate count, so the
					// index skips empty slots and other unit types.
					var heroes = controller.Formation.Slots.Where(slot => slot.HasHero && slot.GetHero().Type == GameScreen.Hero.HeroType.Hero && slot.GetHero().UltimateAttack != null).Select(slot => slot.GetHero()).OrderBy(h => h.Def.SeatID).ToList();
					int ultimateNum;
					if (key == KeyCode.Alpha0)
						ultimateNum = 9;
					else
						ultimateNum = key-KeyCode.Alpha1;
					// The press is reported as handled even when the ultimate is not ready, is
					// disallowed, or the index is past the list.
					if(controller != null && controller.CurrentRules != null && controller.CurrentRules.AllowUltimates && heroes.Count > ultimateNum && heroes[ultimateNum].UltimateAttack.Ready)
					{
						heroes[ultimateNum].UltimateAttack.Queue();
						// Refreshes the ultimates bar right away so the queued state shows.
						controller.GameScreen.UIController.UltimatesBar.HeroUltimateAttackChanged(controller.ActiveCampaignData, heroes[ultimateNum], heroes[ultimateNum].UltimateAttack);
					}
				}
				numpadKey++;

				if(key == KeyCode.Alpha0)
					break;
			}

			return pressed;
		}

		/// <summary>
		/// Builds a bit code from the modifiers and arrows: Alt adds 1, Left adds 2, Right adds 4.
		/// For example, Alt+Right gives 5, which acts like clicking the right button of the area
		/// level bar. Combinations without a case, such as Left+Right (6), count as not handled.
		/// Only then is G checked, to toggle auto-progress.
		/// </summary>
		private bool CheckForArea()
		{
			bool pressed = true;
			TopBar topBar = controller.GameScreen.UIController.TopBar;

			int key = 0;
			if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) //Alt is being pressed.
			{
				key += 1;
			}
			if (Input.GetKeyDown(KeyCode.LeftArrow)) { key += 2; }
			if (Input.GetKeyDown(KeyCode.RightArrow)) { key += 4; }

			switch (key)
			{
				case 2: //LeftArrow
					// Going back is blocked at area level 1. It also turns off auto-progress in
					// both the saved options and the bar, so the game does not advance again
					// immediately.
					if (controller.ActiveCampaignData.CurrentAreaLevel > 1)
					{
						controller.Area.GotoPrevArea(true);
						UserOptions.AutoProgress = false;
						topBar.ObjectiveProgressBox.AreaLevelBar.AutoProgress = false;
					}
					break;
				case 4: //RightArrow
					// Moving forward is limited to the highest available area. The tutorial event
					// fires before the move.
					if (controller.ActiveCampaignData.CurrentAreaLevel < controller.ActiveCampaignData.HighestAvailableAreaLevel)
					{
						controller.TutorialEvents.FireNextAreaArrowClicked();
						controller.Area.GotoNextArea(true);

                        if (topBar.NextAreaArrow.HasParent)
                        {
                            topBar.HideNextAreaArrow();
                        }
					}
					break;
				case 3: //Alt + LeftArrow
					topBar.ObjectiveProgressBox.AreaLevelBar.LeftClicked();
					break;
				case 5: //Alt + RightArrow
					topBar.ObjectiveProgressBox.AreaLevelBar.RightClicked();
					break;
				default:
					pressed = false;
					break;
			}

			if(pressed == false)
			{
				if (Input.GetKeyDown(KeyCode.G)) //Toggle auto-advance.
				{
					topBar.ObjectiveProgressBox.AreaLevelBar.ToggleAutoProgress();
					pressed = true;
				}
			}

			return pressed;
		}

		/// <summary>
		/// Q, W and E load saved formations 1, 2 and 3.
		/// </summary>
		private bool CheckForFormation()
		{
			bool pressed = true;
			BottomBar bottomBar = controller.GameScreen.UIController.BottomBar;
			if (Input.GetKeyDown(KeyCode.Q))
			{
				bottomBar.FormationSaveMenu.LoadFormation(1);
			}
			else if (Input.GetKeyDown(KeyCode.W))
			{
				bottomBar.FormationSaveMenu.LoadFormation(2);
			}
			else if (Input.GetKeyDown(KeyCode.E))
			{
				bottomBar.FormationSaveMenu.LoadFormation(3);
			}
			else
				pressed = false;
			return pressed;
		}

		private bool CheckForScientific()
		{
			// Y is ignored while any dialog is open.
			if (DialogManager.Instance.GetTopDialog() != null)
				return false;

			bool pressed = true;
			if (Input.GetKeyDown(KeyCode.Y))
			{
				UserOptions.ForceScientific = !UserOptions.ForceScientific;
			}
			else
				pressed = false;

			return pressed;
		}

		/// <summary>
		/// Runs every frame and re-sends the multiplier while modifiers are held. Priority:
		/// Ctrl+Shift sets 25; Alt sends level-to-upgrade, with Shift passed through; Ctrl+Tab
		/// sends level-to-upgrade(true); Ctrl alone sets 100; Shift alone sets 10. Ctrl also
		/// matches the Command keys.
		/// </summary>
		void CheckForLevelMultiplier()
		{
			bool leftControl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
				Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
			bool leftshift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
			bool leftAlt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
			bool tab = Input.GetKey(KeyCode.Tab);

			if(leftControl || leftshift || leftAlt || tab)
				keyWasDown = true;

			//25x upgrades
			if (leftControl && leftshift)
			{
                controller.ActiveCampaignData.EventDispatcher.FireHeroLevelAmount(25);
			}
			//Max possible upgrades
			else if(leftAlt)
			{
				controller.ActiveCampaignData.EventDispatcher.FireLevelToUpgradePressed(leftshift);
            }
			else if (leftControl && tab)
			{
                controller.ActiveCampaignData.EventDispatcher.FireLevelToUpgradePressed(true);
			}
			//100x upgrades
			else if (leftControl)
			{
                controller.ActiveCampaignData.EventDispatcher.FireHeroLevelAmount(100);
			}
			//10x upgrades
			else if (leftshift)
			{
                controller.ActiveCampaignData.EventDispatcher.FireHeroLevelAmount(10);
			}
			//Reset multipler back to single level upgrades
			else if (keyWasDown)
			{
                controller.ActiveCampaignData.EventDispatcher.FireHeroLevelAmount(-1);
				keyWasDown = false;
			}
		}

		/// <summary>
		/// Runs only in admin builds and, from Update, only while Left Control is held. V verifies
		/// the drawable tree at any time. The other keys work only while the game screen is active,
		/// and pressed is cleared again if none of them match.
		/// </summary>
		private bool CheckForAdmin()
		{
			bool pressed = false;
			if (!GameSettings.ADMIN)
				return false;

			if (Input.GetKeyDown(KeyCode.V))
			{
				pressed = true;
				bool result = VerifyRecursive(UnityGameEngine.Display.Drawable.Root);
				Debug.LogError("VERIFY: " + result);
			}
			else if (controller.GameScreen != null && controller.GameScreen.Active)
			{

				pressed = true;
				if (Input.GetKeyDown(KeyCode.U))
				{
					TogglePauseDrawables();
				}
				else if (Input.GetKeyDown(KeyCode.C))
				{
					controller.Area.ParticleTest();
				}
				else if (Input.GetKeyDown(KeyCode.E))
				{
					// Builds a test effect from a definition string, gives it a 5-second duration,
					// removes it when it finishes, and applies it if its requirements are met.
					var effect = new Effects.Effect(controller, new Effects.SimpleEffectSource("TEST"), EffectDef.GetEffectDefFromString("global_dps_multiplier_mult,100"), controller.ActiveCampaignData);
					effect.BaseEffectKey.SetEffectKeyTime(5);
					effect.RemoveOnFinish();
					effect.CheckRequirementsAndApply();
				}
				else if (Input.GetKeyDown(KeyCode.S))
				{
				}
				else if (Input.GetKeyDown(KeyCode.O))
				{
					controller.Game.ClearAndReloadOnNextUpdate = true;
				}
				else if (Input.GetKeyDown(KeyCode.P))
				{
					if (!controller.Paused)
						controller.Pause();
					else
						controller.Resume();
				}
				else if (Input.GetKeyDown(KeyCode.A))
				{
					// Saves before opening the admin dialog.
					UserData.Instance.ForceSave();
					GameDialogs.Instance.ShowAdminDialog();
				}
				else if (Input.GetKeyDown(KeyCode.T))
				{
					GameDialogs.Instance.ShowTestingDialog(controller);
				}
				else if (Input.GetKeyDown(KeyCode.R))
				{
					UserData.Instance.ActiveCampaignData.DisplayValuesUpdated(CrusadersGame.GameScreen.ActiveCampaignData.AnimateDPSMode.Default);
				}
				else if (Input.GetKeyDown(KeyCode.B))
				{
					new CrusadersGame.GameScreen.EffectBreakdown(controller).ProduceBreakdown();
				}
				//q - Adventure details
				else if (Input.GetKeyDown(KeyCode.Q))
				{
					GameDialogs.Instance.ShowAdventureDetailsDialog(controller);
				}
				else
					pressed = false;
			}
			return pressed;
		}

		/// <summary>
		/// The &amp;&amp; short-circuits, so after the first failure the remaining subtrees are not
		/// verified and the result stays false.
		/// </summary>
		private bool VerifyRecursive(UnityGameEngine.Display.Drawable r)
		{
			bool result = r.Verify();
			foreach(UnityGameEngine.Display.Drawable child in r.GetAllChildren())
			{
				result = result && VerifyRecursive(child);
			}
			return result;
		}

		private void TogglePauseDrawables()
		{
			GameManager.DrawableUpdatePaused = !GameManager.DrawableUpdatePaused;
		}

		/// <summary>
		/// timeElapsed is in seconds and drives the Ctrl+D time window.
		/// </summary>
		public void Update(float timeElapsed)
		{
			if (!Enabled)
				return;

			if (controller == null)
				return;

			bool devPressed = Input.GetKey(KeyCode.LeftControl);

			bool adminKeyDown = GameSettings.ADMIN && devPressed;
			     
			// Three Ctrl+D presses, each within 0.8 s of the one before, open the debug report.
			// For example, presses at 0 s, 0.5 s and 1.0 s open it; a 0.9 s gap resets the count.
			if(devPressed && Input.GetKeyDown(KeyCode.D))
			{
				if(debugReport == null || !debugReport.Active)
				{
					reporterDPresses++;
					if (reporterDPresses == 3) //shown dialog, reset presses
					{
						reporterDPresses = 0;
						reporterDTime = 0;
						debugReport = GameDialogs.Instance.ShowDebugReportDialog(null);
					}
					else //Set / Reset the time window for the next press
					{
						reporterDTime = 0.8f;
					}	
				}
			}

			if(reporterDTime > 0)
			{
				reporterDTime -= timeElapsed;
				if (reporterDTime <= 0) //Time window expired, reset presses
				{
					reporterDTime = 0;
					reporterDPresses = 0;
				}
			}

			// In admin builds, holding Left Control routes input only to admin commands, so the
			// normal hotkeys are skipped.
			if (adminKeyDown)
				CheckForAdmin();
			else
			{
				// No hotkeys run while the tutorial has a dialog open, and only dialog keys work
				// while the game is paused.
				if ((controller.TutorialController == null || !controller.TutorialController.HasDialogOpen))
				{
					bool pressed = false;
					if (!pressed)
					{
						pressed = CheckForDialog();
					}
					if (!controller.Paused)
					{
						if (!pressed)
							pressed = CheckForUltimate();
						if (!pressed)
							pressed = CheckForArea();
						if (!pressed)
							pressed = CheckForFormation();
						if (!pressed)
							pressed = CheckForScientific();
					}
				}
			}

			// Runs outside the tutorial and pause checks.
			CheckForLevelMultiplier();

		}
    
    }
}
