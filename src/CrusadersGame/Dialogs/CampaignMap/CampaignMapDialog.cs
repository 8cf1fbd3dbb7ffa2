/*
 * Shows the campaign map as a full-screen dialog and runs the one-time tutorial prompts that go
 * with it. Show resets per-show state, lays out the dialog and asks the objective handler for
 * campaign details. The reveal sequence starts only after both those details have arrived and the
 * slide-in animation has finished. DoReveals then picks the starting campaign and map and fills
 * the campaign selector; the map display's locations-loaded callback starts the unlock reveals,
 * and RevealsDone restores interaction and tries the tutorial prompts. A single TutorialState
 * string records which prompt is active, and TutorialClosed either moves to the next stage or
 * records the finished prompt in the user's CompletedProtipTutorialStates.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.CampaignMap;
using CrusadersGame.Dialogs.Tutorial;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using CrusadersGame.Tutorial;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.CampaignMap
{
	public class CampaignMapDialog : UnityGameEngine.Dialogs.Dialog
	{
		/// <summary>
		/// Set on every Show call and invoked by CloseClicked just before the dialog hides.
		/// </summary>
		protected System.Action callbackFunction;

		protected CampaignMapDisplay campaignMapDisplay;
		/// <summary>
		/// True while reveals run, and while a newly started objective waits for the game to start.
		/// While it is set, CloseClicked does nothing, ShowCampaignMap skips the alternate map box
		/// and TutorialChecks skips the new-campaign prompts.
		/// </summary>
		private bool waiting;

		protected UnityGameEngine.Display.Drawable background = new UnityGameEngine.Display.Drawable("BGThick");
		protected UnityGameEngine.Display.Drawable mapContainer = new UnityGameEngine.Display.Drawable("AchievementIcon_Container");
		protected UnityGameEngine.Display.Drawable title = new UnityGameEngine.Display.Drawable("UIPhone_CampaignObjectivesTitle");
		protected UnityGameEngine.Display.DrawableButton close = new UnityGameEngine.Display.DrawableButton("CornerCloseButton");

		protected AlternateMapDisplay alternateMapBox = new AlternateMapDisplay();
		protected DivineCurrencyDisplay divineCurrency = new DivineCurrencyDisplay();
		protected CampaignSelector campaignSelector = new CampaignSelector();

		/// <summary>
		/// Black box over the map area. Show makes it opaque and FinishSlide fades it out. It stays
		/// the topmost child, so later additions are inserted beneath it.
		/// </summary>
		protected UnityGameEngine.Display.Drawable fadeIn = new Drawable();


		protected CrusadersGame.User.UserData userData;
		/// <summary>
		/// Controls three things: whether the close button is shown off console, whether Escape
		/// toggles the main menu, and whether gamepad B is swallowed.
		/// </summary>
		protected bool allowClose;

		protected CrusadersGame.User.UserObjectiveHandler objectiveHandler;

		protected CrusadersGame.GameScreen.CrusadersGameController controller;

		/// <summary>
		/// One of the two gates for DoReveals; finishedSlide is the other. Show resets both.
		/// </summary>
		private bool campaignLoaded;
		private List<CampaignDef> userCampaignDefs;
		private ResetDetailsData resetDetails;

		private bool mapGraphicLoaded = true;

		private CampaignDef currentCampaignDef;
		private MapDef currentMapDef;

		/// <summary>
		/// Static, so it is shared by all instances. It is set at the end of Show and cleared in
		/// Hide.
		/// </summary>
		public static bool IsOpen = false;

		/// <summary>
		/// Tutorial dialog, arrow and highlight are created on first use by ShowFakeTutorialDialog
		/// and then reused for every later prompt.
		/// </summary>
		private TutorialDialog tutorialDialog;
		private TutorialArrow tutorialArrow;
		private TutorialHighlight tutorialHighlight;
		private UnityGameEngine.Utilities.SimpleTween fadeTween = new UnityGameEngine.Utilities.SimpleTween();

		/// <summary>
		/// Translucent full-screen box that AddBlocker places directly beneath the tutorial dialog
		/// in the tutorial layer.
		/// </summary>
		private UnityGameEngine.Display.Drawable blocker = new UnityGameEngine.Display.Drawable();

		/// <summary>
		/// Set by FinishSlide. Together with campaignLoaded it decides when reveals may start.
		/// </summary>
		private bool finishedSlide = false;
		private bool doingReveals = false;

		public CampaignMapDialog(UnityGameEngine.Display.Drawable parentClip) : base(parentClip)
		{
			title = new UnityGameEngine.Display.Drawable();
			title.SetText("Campaign Map", "Tiamat36", "left", 1f);

			// Turns off mouse handling on the fade overlay so it does not take mouse events meant
			// for the map beneath it.
			fadeIn.MouseEnabled = false;

			name = "Campaign Map Dialog";

			background.NineRect = UnityGameEngine.Display.Drawable.DefaultNineRect;
			mapContainer.NineRect = UnityGameEngine.Display.Drawable.DefaultNineRect;

			// The order of the children here sets their draw order. fadeIn is added last so it
			// covers everything inside the map area.
			addChild(background);
			addChild(mapContainer);
			addChild(title);
			addChild(close);

			campaignMapDisplay = new CampaignMapDisplay(this);
			// MapLoaded only sets the flag and logs it.
			campaignMapDisplay.CampaignMapGraphicLoaded = MapLoaded;

			// Choosing an item in the selector and choosing a map in the alternate box both go
			// through ShowCampaignMap.
			campaignSelector.OnSelected = ShowCampaignMap;
			alternateMapBox.GotoNewMap = ShowCampaignMap;
			addChild(campaignMapDisplay);
			addChild(campaignSelector);
			addChild(divineCurrency);

			addChild(fadeIn);

			if (GameSettings.IsConsole)
			{
				ConsoleButtonData[] buttonData =
				{
					GetCMBData(new GamepadButton[] { GamepadButton.LeftTrigger, GamepadButton.RightTrigger }, "$Zoom$", "Tiamat22"),
					GetCMBData(GamepadButton.R3, "$Pan", "Tiamat22"),
					GetCMBData(GamepadButton.A, "$Select", "Tiamat22"),
				};
				// allowClose still has its default of false here. Show builds the bottom menu
				// again with the real value.
				SetBottomContextMenu(buttonData, allowClose);
				addChild(bottomContextMenu);
			}
		}

		public System.Action CallbackFunction { get { return callbackFunction; } }
		public CampaignSelector CampaignSelector { get { return campaignSelector; } }

		public bool Waiting { get { return waiting; } }

		private void MapLoaded()
		{	
			mapGraphicLoaded = true;
			Debug.Log("Map Loaded");
		}

		/// <summary>
		/// Returns early while waiting, so a click cannot cut off the reveals or a pending game
		/// start.
		/// </summary>
		public void CloseClicked()
		{
			if(Waiting) return;
			if(callbackFunction != null)
			{
				callbackFunction();
			}
			Hide();
		}

		public override void Hide(bool instant = false)
		{
			// IsOpen is cleared before the base hide begins, so it already reads false during a
			// non-instant hide.
			IsOpen = false;
			base.Hide(instant);
		}

		/// <summary>
		/// On console, releases the gamepad controls lock and turns the DPS message back on. The
		/// controller check covers a dialog that was never shown.
		/// </summary>
		public override void FinishHide()
		{
			base.FinishHide();

			if (GameSettings.IsConsole)
			{
				UnityGameEngine.GamePad.GamepadManager.Instance.RemoveControlsLock();
				if (controller != null)
				{
					controller.GameScreen.UIController.BottomBar.DpsMessageSetEnabled(true);
				}
			}
		}

		public CrusadersGame.User.UserData GetUserData() { return userData; }
		public bool AllowClose { get { return allowClose; } }
		public CrusadersGame.User.UserObjectiveHandler ObjectiveHandler { get { return objectiveHandler; } }
		public CrusadersGame.GameScreen.CrusadersGameController Controller { get { return controller; } }

		public CampaignDef TutorialForceCampaign { get; private set; }
		/// <summary>
		/// Call order matters. The map display is initialised first, then the per-show flags are
		/// reset, then the campaign details are requested. That request may call back at once or
		/// later; either way, reveals wait for FinishSlide.
		/// </summary>
		public virtual void Show(CrusadersGame.GameScreen.CrusadersGameController controller, CrusadersGame.User.UserObjectiveHandler objectiveHandler,
														System.Action callbackFunction, bool allowClose = false)
		{
			campaignMapDisplay.Init(objectiveHandler);
			TutorialForceCampaign = null;
			campaignLoaded = false;
			finishedSlide = false;
			this.controller = controller;

			this.userData = CrusadersGame.User.UserData.Instance;
			this.callbackFunction = callbackFunction;
			this.allowClose = allowClose;
			if (GameSettings.IsConsole)
			{
				ConsoleButtonData[] buttonData =
				{
					GetCMBData(GamepadButton.R3, "$Pan", "Tiamat22"),
					GetCMBData(new GamepadButton[] { GamepadButton.LeftTrigger, GamepadButton.RightTrigger }, "$Zoom$", "Tiamat22"),
					GetCMBData(GamepadButton.A, "$Select", "Tiamat22"),
				};
				SetBottomContextMenu(buttonData, allowClose, false);
			}

			// Undoes any hiding of the selector and the alternate map box left by a tutorial
			// during an earlier showing.
			ShowTutorialHiddenItems();

			this.objectiveHandler = objectiveHandler;
			// The handler is stored before the request is made, because the callback chain and
			// DoReveals read objectiveHandler.
			this.objectiveHandler.GetCampaignDetails(this.CampaignDetailsLoaded);
			campaignMapDisplay.OnNewObjectiveStarted = NewObjectiveStarted;

			UpdateDisplay();
			Active = true;

			this.parentClip.addChild(this);

			// Removing the handler before adding it keeps repeated Show calls from stacking
			// several CloseClicked handlers.
			this.close.OnClick -= this.CloseClicked;
			this.close.OnClick += this.CloseClicked;
			IsOpen = true;

			fadeIn.Alpha = 1f;

			// The selector and the currency box stay hidden until DoReveals puts them back beneath
			// the fade overlay.
			removeChild(campaignSelector);
			removeChild(divineCurrency);
			this.ShowDialog(null);
			UnityGameEngine.Dialogs.DialogManager.Instance.AddDialogToUpdate(this);

			campaignMapDisplay.MapContainer.ScrollWheelEnabled = false;

			// Cleared last, after the request that may already have run the reveal chain. Any
			// prompt state from an earlier showing does not carry into this one.
			TutorialState = null;
		}

		private void ShowTutorialHiddenItems()
		{
			campaignSelector.Visible = true;
			campaignSelector.MouseEnabled = true;
			campaignSelector.MouseChildren = true;

			alternateMapBox.Visible = true;
			alternateMapBox.MouseEnabled = true;
			alternateMapBox.MouseChildren = true;
		}

		/// <summary>
		/// If the game has not started yet, sets waiting and hides when the GameStarted event
		/// fires; that handler also clears waiting. Otherwise it hides on the next GameStarted
		/// without touching waiting. Each handler unsubscribes itself, so each fires once.
		/// </summary>
		void NewObjectiveStarted()
		{
			if(controller == null || controller.Game == null || !controller.Game.GameStarted)
			{
				waiting = true;
				CrusadersGame.User.UserData.Instance.EventDispatcher.GameStarted += this.GameStarted;
			}
			else
			{
				CrusadersGame.User.UserData.Instance.EventDispatcher.GameStarted += GameStartedNormal;
			}
		}
		
		void GameStarted(CrusadersGame.User.UserData e)
		{
			waiting = false;
			CrusadersGame.User.UserData.Instance.EventDispatcher.GameStarted -= this.GameStarted;
			
			Hide(false);
		}
		
		void GameStartedNormal(CrusadersGame.User.UserData e)
		{
			CrusadersGame.User.UserData.Instance.EventDispatcher.GameStarted -= this.GameStartedNormal;
			Hide(false);
		}

		public List<CampaignDef> UserCampaignDefs { get { return userCampaignDefs; } }

		/// <summary>
		/// Stores the campaign list and reset details, marks them loaded and tries to start
		/// reveals.
		/// </summary>
		private void CampaignDetailsLoaded(List<CampaignDef> userCampaignDefs, ResetDetailsData resetDetails)
		{
			this.userCampaignDefs = userCampaignDefs;
			this.resetDetails = resetDetails;
			this.campaignLoaded = true;
			CheckReadyForReveals();
		}

		/// <summary>
		/// Both CampaignDetailsLoaded and FinishSlide call CheckReadyForReveals, so whichever
		/// arrives second starts DoReveals.
		/// </summary>
		private bool ReadyForReveals { get { return campaignLoaded && finishedSlide; } }
		private void CheckReadyForReveals()
		{
			if(ReadyForReveals)
			{
				DoReveals();
			}
		}

		/// <summary>
		/// Needs a non-empty userCampaignDefs, because element 0 is read, and non-null
		/// resetDetails. Sets waiting until RevealsDone runs.
		/// </summary>
		private void DoReveals()
		{
			waiting = true;

			// Each insert goes at fadeIn's current index and pushes fadeIn up one place. The
			// selector ends up below the currency box, and both stay below the overlay.
			addChildAt(campaignSelector, getChildIndex(fadeIn));
			addChildAt(divineCurrency, getChildIndex(fadeIn));
			// Taken away during reveals. SetupAlternateMapBox in RevealsDone adds it back when the
			// campaign has more than one map.
			removeChild(alternateMapBox);

			campaignSelector.Init(userCampaignDefs);
			// The selector stays disabled until RevealsDone, so the user cannot switch campaigns
			// mid-reveal.
			campaignSelector.SetEnabled(false);

			// LocationsLoaded removes this handler again, so it fires once per reveal sequence.
			campaignMapDisplay.OnLocationsLoaded += LocationsLoaded;

			CampaignDef selectedCampaignDef = userCampaignDefs[0];
			MapDef selectedMapDef = null;
			// A CampaignID of zero or less skips the reset lookup and keeps the first campaign.
			if(resetDetails.CampaignID > 0)
			{
				for (int i = 0; i < userCampaignDefs.Count; i++)
				{
					if(userCampaignDefs[i].ID == resetDetails.CampaignID)
					{
						selectedCampaignDef = userCampaignDefs[i];
						selectedMapDef = resetDetails.Map;
						break;
					}
				}
			}

			// set campaign to that of the current adventure
			if (objectiveHandler.CurrentAdventure != null)
			{
				var currentAdventureCampaignID = objectiveHandler.CurrentAdventure.CampaignID;
				for (int i = 0; i < userCampaignDefs.Count; i++)
				{
					if (userCampaignDefs[i].ID == currentAdventureCampaignID)
					{
						selectedCampaignDef = userCampaignDefs[i];
						selectedMapDef = null; // would return wrong camp & map if set from resetDetails
						break;
					}
				}
			}

			ShowCampaignMap(selectedCampaignDef, selectedMapDef);
		}

		public void ShowCampaignMap(CampaignDef campaignDef)
		{
			ShowCampaignMap(campaignDef, null);
		}

		/// <summary>
		/// Works out the map in this order: the map passed in, then the map of the current
		/// adventure's location if it belongs to this campaign, then the map of the lowest
		/// available adventure, then the first defined map. If none is found it returns and changes
		/// nothing. It then checks the tutorial gates before changing the selector or the map.
		/// </summary>
		public void ShowCampaignMap(CampaignDef campaignDef, MapDef map)
		{
			if (map == null && objectiveHandler != null && objectiveHandler.CurrentAdventure != null && objectiveHandler.CurrentAdventure.CampaignID == campaignDef.ID)
			{
				var currentLocationDef = CrusadersGameDataSet.Instance.GetLocationDefByID(objectiveHandler.CurrentAdventure.LocationID);
				if (currentLocationDef != null)
				{
					map = currentLocationDef.MapDef;
				}
			}

			// default to camp with lowest adventure in campaign
			if (map == null && campaignDef.AvailableAdventureIDs.Count > 0)
			{
				// Min picks the lowest ID. For example, available IDs {7, 3, 9} give adventure 3,
				// whose location's map is used.
				var firstAdventureDef = CrusadersGameDataSet.Instance.GetAdventureDefByID(campaignDef.AvailableAdventureIDs.Min());
				if (firstAdventureDef != null)
				{
					var firstLocationDef = CrusadersGameDataSet.Instance.GetLocationDefByID(firstAdventureDef.LocationID);
					if (firstLocationDef != null)
					{
						map = firstLocationDef.MapDef;
					}
				}
			}

			// default to some map
			if (map == null)
			{
				map = CrusadersGameDataSet.Instance.MapDefines.FirstOrDefault();
			}

			// still no map, give up
			if (map == null)
			{
				return;
			}

			// While this prompt is active, every campaign switch is ignored.
			if (TutorialState == "start_event_adventure_2")
			{
				return;
			}
			// While a tutorial forces a campaign, choosing any other campaign is ignored.
			if(TutorialForceCampaign != null && campaignDef.ID != TutorialForceCampaign.ID)
			{
				return;
			}

			campaignSelector.SetSelectedItem(campaignDef);

			TutorialChecks(campaignDef);
			
			currentCampaignDef = campaignDef;
			currentMapDef = map;
			// During reveals this is skipped; RevealsDone sets the box up once waiting ends.
			if(TutorialState == null && !waiting)
			{
				SetupAlternateMapBox();
			}


			SpecialEventHandler activeEvent = userData.SpecialEvents.GetActiveEvent();
			// The active event is passed to the currency box only when its campaign is the one
			// being shown.
			bool isActiveEvent = activeEvent != null && activeEvent.Campaign != null && activeEvent.Campaign.ID == campaignDef.ID;
			divineCurrency.Init(campaignDef.ResetCurrency, isActiveEvent ? activeEvent : null);
			campaignMapDisplay.ShowMap(campaignDef, map);
		}

		/// <summary>
		/// Reaching the forced campaign clears the force and, in stage 1 of the event prompt, moves
		/// to stage 2. When not waiting, picking a campaign closes new_campaign_available.
		/// TutorialClosed then already starts open_new_campaign, so the later check here finds
		/// TutorialState set and does nothing.
		/// </summary>
		private void TutorialChecks(CampaignDef campaignDef)
		{
			if (TutorialForceCampaign != null && campaignDef.ID == TutorialForceCampaign.ID)
			{
				TutorialForceCampaign = null;
				if (TutorialState == "start_event_adventure_1")
				{
					StartEventTutorialState2();
				}
			}

			if (!waiting)
			{
				if (TutorialState == "new_campaign_available")
				{
					TutorialClosed();
				}
				CheckForOpenNewCampaignTutorial(campaignDef);
			}
		}

		/// <summary>
		/// After the handler is removed, the unlocks described by the reset details are revealed.
		/// </summary>
		void LocationsLoaded()
		{
			campaignMapDisplay.OnLocationsLoaded -= LocationsLoaded;
			campaignMapDisplay.RevealUnlocks(resetDetails);
		}

		/// <summary>
		/// Removes the box first so it is never added twice. The box is shown only when the current
		/// campaign has more than one available map.
		/// </summary>
		private void SetupAlternateMapBox()
		{
			removeChild(alternateMapBox);
			if(currentCampaignDef.GetAvailableMaps().Count > 1)
			{
				addChild(alternateMapBox);
				alternateMapBox.Init(currentCampaignDef, this, currentMapDef);
			}
		}

		/// <summary>
		/// Ends the waiting state. The three prompts are tried in a fixed order. Each one starts
		/// only when TutorialState is null, so at most one of them starts.
		/// </summary>
		public void RevealsDone()
		{
			SetupAlternateMapBox();
			campaignSelector.SetEnabled(true);
			waiting = false;

			var userData = CrusadersGame.User.UserData.Instance;
			ChooseAdventure1Tutorial(userData);
			StartEventAdventureTutorial(userData);
			NewCampaignAvailableTutorial(userData);
		}

		/// <summary>
		/// Looks for the first campaign that is not ID 1, not for an event and not locked. If
		/// another campaign is being shown, the arrow points at that campaign's selector item, the
		/// campaign is forced and map input is blocked. Otherwise only the blocker is added. After
		/// 5 seconds the dialog's close button appears; it calls
		/// AllowInteractionAfterSelectingNewCampaign.
		/// </summary>
		private void NewCampaignAvailableTutorial(UserData userData)
		{
			if(TutorialState == null && !userData.CompletedProtipTutorialStates.Contains("new_campaign_available"))
			{
				CampaignDef newCampaignDef = userCampaignDefs.FirstOrDefault(c => c.ID != 1 && !c.IsForEvent && !c.IsLocked);
				if (newCampaignDef != null)
				{
					TutorialState = "new_campaign_available";

					TutorialStateDef state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName("new_campaign_available");
					ShowFakeTutorialDialog(state);
					close.RemoveFromParent();
					tutorialDialog.ShowCloseButton(5f, AllowInteractionAfterSelectingNewCampaign);

					if (currentCampaignDef.ID != newCampaignDef.ID)
					{
						CampaignSelectorItem newCampaignItem = campaignSelector.EnsureCampaignVisible(newCampaignDef);

						DialogManager.Instance.GetTutorialLayer().addChildAt(tutorialHighlight, 0);
						tutorialArrow.Show(state.ArrowDirection, null, newCampaignItem);
						// The highlight is centred on the arrow's bounds and sized at 0.6 of their
						// diagonal. For example, 100×75 bounds have a diagonal of 125, which gives
						// 75.
						tutorialHighlight.Layout((int) tutorialArrow.CurrentClipBounds.center.x, (int) tutorialArrow.CurrentClipBounds.center.y, (int) (tutorialArrow.CurrentClipBounds.size.magnitude * 0.6f));							
						TutorialForceCampaign = newCampaignDef;

						campaignSelector.ScrollWindow.ScrollBar.AllowScroll = false;

						alternateMapBox.Visible = false;
						alternateMapBox.MouseEnabled = false;
						alternateMapBox.MouseChildren = false;

						BlockMapEvents();
					}
					else
					{
						AddBlocker();
					}
				}
			}
		}

		/// <summary>
		/// If the event campaign is already shown, the alt stage starts with a close button after 5
		/// seconds, a blocker and blocked map input; closing it moves to stage 2. Otherwise the
		/// event campaign is forced and the arrow points at its selector item, and selecting it
		/// moves to stage 2 through TutorialChecks. Nothing happens when that item cannot be made
		/// visible.
		/// </summary>
		private void StartEventAdventureTutorial(UserData userData)
		{
			if(TutorialState == null && !userData.CompletedProtipTutorialStates.Contains("start_event_adventure_1"))
			{
				SpecialEventHandler activeEvent = userData.SpecialEvents.GetActiveEvent();
				if (activeEvent != null && activeEvent.Campaign != null)
				{
					if (activeEvent.Campaign != null && currentCampaignDef.ID == activeEvent.Campaign.ID)
					{
						TutorialState = "start_event_adventure_1_alt";

						TutorialStateDef state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName("start_event_adventure_1_alt");
						ShowFakeTutorialDialog(state);
						tutorialDialog.ShowCloseButton(5f, null);

						AddBlocker();
						BlockMapEvents();
					}
					else
					{
						var campaignItem = campaignSelector.EnsureCampaignVisible(activeEvent.Campaign);
						if (campaignItem != null)
						{
							TutorialForceCampaign = activeEvent.Campaign;
							close.RemoveFromParent();
							TutorialState = "start_event_adventure_1";

							TutorialStateDef state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName("start_event_adventure_1");
							ShowFakeTutorialDialog(state);

							DialogManager.Instance.GetTutorialLayer().addChildAt(tutorialHighlight, 0);
							tutorialArrow.Show(state.ArrowDirection, null, campaignItem);
							tutorialHighlight.Layout((int) tutorialArrow.CurrentClipBounds.center.x, (int) tutorialArrow.CurrentClipBounds.center.y, (int) (tutorialArrow.CurrentClipBounds.size.magnitude * 0.6f));							

							BlockMapEvents();
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs only while campaign 1 is shown. It finds adventure 2 in the user's campaign list
		/// and requires it to be not yet completed and unlocked, with no current adventure. It then
		/// centres the map on that adventure's location, points at the location's indicator and
		/// hides the selector and the alternate box. LocationDialogShown moves it on.
		/// </summary>
		private void ChooseAdventure1Tutorial(UserData userData)
		{
			if (TutorialState == null && !userData.CompletedProtipTutorialStates.Contains("choose_adventure_1") && campaignMapDisplay.CampaignDef.ID == 1)
			{
				AdventureDef ad = CrusadersGameDataSet.Instance.GetAdventureDefByID(2);
				if (ad != null)
				{
					AdventureDef userAd = null;
					foreach (CampaignDef campaignDef in userCampaignDefs)
					{
						if (campaignDef.ID == ad.CampaignID)
						{
							foreach (AdventureDef currentAd in campaignDef.GetAdventures())
							{
								if (currentAd.ID == ad.ID)
								{
									userAd = currentAd;
									break;
								}
							}
						}
					}
					if (userAd != null && !userAd.PreviouslyCompleted && !userAd.Locked && userData.ObjectiveHandler.CurrentAdventure == null)
					{
						close.RemoveFromParent();
						TutorialState = "choose_adventure_1";

						TutorialStateDef state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName("choose_adventure_1");
						LocationDef mapLocation = CrusadersGameDataSet.Instance.GetLocationDefByID(userAd.LocationID);

						if (state != null && mapLocation != null)
						{
							ShowFakeTutorialDialog(state);

							DialogManager.Instance.GetTutorialLayer().addChildAt(tutorialHighlight, 0);
							var indicator = campaignMapDisplay.CenterOnLocation(mapLocation.MapLocationName);
							if (indicator != null)
							{
								tutorialArrow.Show(state.ArrowDirection, null, indicator);
								tutorialHighlight.Layout((int) tutorialArrow.CurrentClipBounds.center.x, (int) tutorialArrow.CurrentClipBounds.center.y, (int) (tutorialArrow.CurrentClipBounds.size.magnitude * 0.6f));
							}

							// The map container is disabled, so the user cannot pan away from the
							// highlighted location.
							campaignMapDisplay.MapContainer.ScrollWheelEnabled = false;
							campaignMapDisplay.MapContainer.Enabled = false;

							alternateMapBox.Visible = false;
							alternateMapBox.MouseEnabled = false;
							alternateMapBox.MouseChildren = false;

							campaignSelector.Visible = false;
							campaignSelector.MouseEnabled = false;
							campaignSelector.MouseChildren = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Reverses BlockMapEvents and the hiding done by the tutorials. The close button comes
		/// back only when closing is allowed and this is not a console build.
		/// </summary>
		private void AllowInteractionAfterSelectingNewCampaign()
		{
			if (allowClose && !GameSettings.IsConsole)
				addChild(close);
			TutorialForceCampaign = null;
			campaignMapDisplay.MapContainer.ScrollWheelEnabled = true;
			campaignMapDisplay.MapContainer.Enabled = true;
			campaignMapDisplay.MouseEnabled = true;
			campaignMapDisplay.MouseChildren = true;
			campaignSelector.ScrollWindow.ScrollBar.AllowScroll = true;
			ShowTutorialHiddenItems();
			SetupAlternateMapBox();
		}

		/// <summary>
		/// Blocks scrolling, panning, mouse input on the map and scrolling in the selector, and
		/// removes the alternate map box. The call sites restore these through
		/// AllowInteractionAfterSelectingNewCampaign or TutorialClosed.
		/// </summary>
		private void BlockMapEvents()
		{
			campaignMapDisplay.MapContainer.ScrollWheelEnabled = false;
			campaignMapDisplay.MapContainer.Enabled = false;
			alternateMapBox.RemoveFromParent();
			campaignMapDisplay.MouseEnabled = false;
			campaignMapDisplay.MouseChildren = false;
			campaignSelector.ScrollWindow.ScrollBar.AllowScroll = false;
		}

		public virtual void UpdateDisplay()
		{
			int width = GameSettings.ScreenWidth;
			int height = GameSettings.ScreenHeight;
			// Removing the button before adding it back keeps it from being added twice over
			// repeated calls.
			removeChild(close);
			if(allowClose && !GameSettings.IsConsole)
			{
				addChild(close);
			}
			Layout( width, height);
		}

		public override void ResolutionChanged(int width, int height)
		{
			base.ResolutionChanged(width, height);
			Layout(width, height);

			// The blocker is resized only while it is attached; AddBlocker sizes it when it is
			// next attached.
			if(blocker != null && blocker.HasParent)
			{
				ResizeBlocker();
			}
		}

		/// <summary>
		/// For example, 1280×720 gives a map container of 1256×638 at (12, 70). The overlay is then
		/// 1248×630 at (16, 74), and the map display is 1248×629 at the same point.
		/// </summary>
		public virtual void Layout(int width, int height)
		{
			int screenWidth = GameSettings.ScreenWidth / 2;
			int screenHeight = GameSettings.ScreenHeight / 2;
			// Centres the dialog on the screen. When width and height match the screen, as they do
			// from UpdateDisplay, X and Y come out as 0.
			X = screenWidth - (width / 2);
			Y = screenHeight - (height / 2);
			DialogWidth = width;
			DialogHeight = height;
			close.X = DialogWidth - close.Width;
			close.Y = 0;

			background.Width = width;
			background.Height = height;

			int margin = 12;
			mapContainer.Width = width - 2 * margin;
			mapContainer.Height = height - 70 - margin;
			mapContainer.X = margin;
			mapContainer.Y = 70;

			fadeIn.GetSprite().SetAsBox((int) mapContainer.Width - 8, (int) mapContainer.Height - 8, Color.black, Color.black);
			fadeIn.X = mapContainer.X + 4;
			fadeIn.Y = mapContainer.Y + 4;

			campaignMapDisplay.X = mapContainer.X + 4;
			campaignMapDisplay.Y = mapContainer.Y + 4;
			campaignMapDisplay.Layout((int) mapContainer.Width - 8, ((int) mapContainer.Height) - 9);

			// Centres the title vertically in the 70-pixel strip above the map container. It is
			// centred horizontally using the larger of the text width and the drawable width.
			title.Y = (mapContainer.Y - title.TextHeight) / 2;
			title.X = background.Width/2-Math.Max(title.TextWidth,title.Width)/2;

			int boxMargin = 8;
			divineCurrency.X = mapContainer.X + mapContainer.Width - divineCurrency.FixedWidth - boxMargin;
			divineCurrency.Y = mapContainer.Y + boxMargin;

			campaignSelector.X = mapContainer.X + 20;
			campaignSelector.Y = mapContainer.Y - 1;

			alternateMapBox.X = mapContainer.X + mapContainer.Width - 276 - boxMargin;
			alternateMapBox.Y = mapContainer.Y + mapContainer.Height - 209 - 36 - boxMargin;

			// The console branch moves the map container down by the unsafe top space and repeats
			// the dependent layout with the new values.
			if (GameSettings.IsConsole)
			{
				mapContainer.Height = height - GameSettings.UnsafeSpaceEnd - 70 - margin;
				mapContainer.Y = GameSettings.UnsafeSpaceEnd + 70;

				campaignMapDisplay.X = mapContainer.X + 4;
				campaignMapDisplay.Y = mapContainer.Y + 4;
				campaignMapDisplay.Layout((int)mapContainer.Width - 8, ((int)mapContainer.Height) - 9);

				title.Y = GameSettings.UnsafeSpaceEnd + (mapContainer.Y - GameSettings.UnsafeSpaceEnd - title.TextHeight) / 2;

				divineCurrency.X = mapContainer.X + mapContainer.Width - divineCurrency.FixedWidth - boxMargin;
				divineCurrency.Y = mapContainer.Y + boxMargin;

				campaignSelector.X = mapContainer.X + GameSettings.UnsafeSpaceSide;
				campaignSelector.Y = mapContainer.Y - 1;

				// The bottom menu is a quarter of the width and 60 high, right-aligned inside the
				// safe margins. For example, at width 1920 it is 480 wide at X = 1920 -
				// UnsafeSpaceSide - 480.
				bottomContextMenu.Layout(width / 4, 60);
				bottomContextMenu.X = width - GameSettings.UnsafeSpaceSide - width / 4;
				bottomContextMenu.Y = height - GameSettings.UnsafeSpaceEnd - bottomContextMenu.Height;
			}
		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
			campaignMapDisplay.Update(timeElapsed);

			// Escape works only when closing is not allowed. It toggles the main menu, opening it
			// if closed and hiding the open one otherwise.
			if (Input.GetKeyDown(KeyCode.Escape) && !this.AllowClose)
			{
				if (!MainMenuDialog.IsOpen)
				{
					GameDialogs.Instance.ShowMainMenuDialog(this.controller);
				}
				else
				{
					DialogManager.Instance.ActiveDialogs.OfType<MainMenuDialog>().FirstOrDefault().Hide();
				}
			}
		}

        /// <summary>
        /// Null means no prompt is active. Every tutorial start checks for null first, so only one
        /// prompt runs at a time.
        /// </summary>
        public string TutorialState { get; private set; }

        /// <summary>
        /// Turns map input back on and fades the overlay from 1 to 0 with a duration argument of
        /// 0.1. It then marks the slide as finished and tries to start reveals.
        /// </summary>
        public override void FinishSlide()
		{
			base.FinishSlide();
			campaignMapDisplay.MapContainer.ScrollWheelEnabled = true;
			campaignMapDisplay.MouseEnabled = true;
			campaignMapDisplay.MouseChildren = true;
			fadeTween.Init((a) => { fadeIn.Alpha = a; }, SimpleTween.EaseLinear, 1f, 0f, 0.1f);
			finishedSlide = true;
			CheckReadyForReveals();
		}

		/// <summary>
		/// When choose_adventure_1 is active and the location_spine dialog opens, moves to
		/// choose_adventure_2 and points at the Start button. Choosing an objective then clears it.
		/// With no prompt active on the event campaign, shows stage 3 once, then stage 4 once the
		/// adventure with the lowest ID has been completed.
		/// </summary>
		public void LocationDialogShown(LocationAdventuresDialog dialog)
		{
			if(TutorialState == "choose_adventure_1" && dialog.LocationDef != null && dialog.LocationDef.MapLocationName == "location_spine")
			{
				ClearTutorialState();
				TutorialState = "choose_adventure_2";

				TutorialStateDef state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName("choose_adventure_2");
				ShowFakeTutorialDialog(state);

				DialogManager.Instance.GetTutorialLayer().addChildAt(tutorialHighlight, 0);
				tutorialArrow.Show(state.ArrowDirection, null, dialog.StartButton);
				tutorialHighlight.Layout((int) tutorialArrow.CurrentClipBounds.center.x, (int) tutorialArrow.CurrentClipBounds.center.y, (int) (tutorialArrow.CurrentClipBounds.size.magnitude * 0.6f));							

				CrusadersGame.User.UserData.Instance.EventDispatcher.ObjectiveChanged += TutorialAdventureChosen;
			}

			if (TutorialState == null)
			{
				SpecialEventHandler specialEvent = userData.SpecialEvents.GetActiveEvent();
				if (specialEvent != null && specialEvent.Campaign != null && specialEvent.Campaign != null && currentCampaignDef.ID == specialEvent.Campaign.ID)
				{
					var currentUserData = CrusadersGame.User.UserData.Instance;
					if (!currentUserData.CompletedProtipTutorialStates.Contains("start_event_adventure_3"))
					{
						TutorialState = "start_event_adventure_3";
						var state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName(TutorialState);
						// Puts the event token's plural name in place of $token_plural and its
						// formatted count in place of $token_count.
						ShowFakeTutorialDialog(state, (text) => text.Replace("$token_plural", specialEvent.EventToken.NamePlural).Replace("$token_count", specialEvent.EventToken.DisplayCount.FormatBigNumber()));
					}
					else if (!currentUserData.CompletedProtipTutorialStates.Contains("start_event_adventure_4"))
					{
						var firstAdventure = currentCampaignDef.GetAdventures().OrderBy(a => a.ID).FirstOrDefault();
						if (currentCampaignDef.CompletedAdventures.Contains(firstAdventure.ID))
						{
							TutorialState = "start_event_adventure_4";
							var state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName(TutorialState);
							ShowFakeTutorialDialog(state);
						}
					}
				}
			}
		}

		/// <summary>
		/// Starts only for a campaign that is not ID 1, not for an event and not locked, and only
		/// if this prompt has not been done. The arrow points at the currency box, the close button
		/// appears after 8 seconds and a blocker is added.
		/// </summary>
		private void CheckForOpenNewCampaignTutorial(CampaignDef openCampaign)
		{
			if(TutorialState == null && openCampaign.ID != 1 && !openCampaign.IsForEvent && !openCampaign.IsLocked && !CrusadersGame.User.UserData.Instance.CompletedProtipTutorialStates.Contains("open_new_campaign"))
			{
				TutorialState = "open_new_campaign";

				TutorialStateDef state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName("open_new_campaign");
				ShowFakeTutorialDialog(state);

				DialogManager.Instance.GetTutorialLayer().addChildAt(tutorialHighlight, 0);
				tutorialArrow.Show(state.ArrowDirection, null, divineCurrency);
				tutorialHighlight.Layout((int) tutorialArrow.CurrentClipBounds.center.x, (int) tutorialArrow.CurrentClipBounds.center.y, (int) (tutorialArrow.CurrentClipBounds.size.magnitude * 0.6f));							
				tutorialDialog.ShowCloseButton(8f);
				AddBlocker();
			}
		}

		/// <summary>
		/// Clears the previous prompt's visuals first. Closing this stage records
		/// start_event_adventure_1 as done.
		/// </summary>
		private void StartEventTutorialState2()
		{
			ClearTutorialState();
			TutorialState = "start_event_adventure_2";

			TutorialStateDef state = CrusadersGameDataSet.Instance.GetTutorialStateDefByName(TutorialState);
			ShowFakeTutorialDialog(state);
		}

		/// <summary>
		/// Each piece is checked for null because the pieces are created only on first use. Only
		/// the visuals are removed here; map input is restored elsewhere.
		/// </summary>
		private void ClearTutorialState()
		{
			TutorialState = null;
			if (tutorialDialog != null)
				tutorialDialog.Hide();
			if (tutorialArrow != null)
				tutorialArrow.Hide();
			if (tutorialHighlight != null)
				tutorialHighlight.RemoveFromParent();
			if(blocker != null)
				blocker.RemoveFromParent();
		}

		/// <summary>
		/// Unsubscribes itself, so it fires once for each subscription made in LocationDialogShown.
		/// </summary>
		public void TutorialAdventureChosen(UserData e)
		{
			ClearTutorialState();
			CrusadersGame.User.UserData.Instance.EventDispatcher.ObjectiveChanged -= TutorialAdventureChosen;
		}

		/// <summary>
		/// Needs state.DialogHeroID to have a value. The tutorial pieces are created on first use,
		/// and OnClose is wired once to TutorialClosed. The X and Y positions come from
		/// GetPosition, which gets the screen size, 10 and the screen size minus 10 minus the
		/// dialog's size, plus the dialog's size.
		/// </summary>
		private void ShowFakeTutorialDialog(TutorialStateDef state, Func<string, string> textReplaceFunc = null)
		{
			var heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(state.DialogHeroID.Value);
			if (tutorialDialog == null)
			{
				tutorialDialog = new TutorialDialog(controller);
				tutorialDialog.OnClose = TutorialClosed;
			}

			if(tutorialArrow == null)
			{
				tutorialArrow = new TutorialArrow(controller);
			}

			if(tutorialHighlight == null)
			{
				tutorialHighlight = new TutorialHighlight();
			}

			string dialogText = state.DialogText;

			if(textReplaceFunc != null)
			{
				dialogText = textReplaceFunc(dialogText);
			}

			tutorialDialog.Init(heroDef.PortraitGraphic, heroDef.Name, dialogText,
				new Color(1f, (float) 0xe6 / (float) 255, (float) 0x40 / (float) 255));
			tutorialDialog.X = (float) state.DialogX.GetPosition(GameSettings.ScreenWidth, 10, GameSettings.ScreenWidth - 10 - tutorialDialog.CurrentWidth, tutorialDialog.CurrentWidth);
			tutorialDialog.Y = (float) state.DialogY.GetPosition(GameSettings.ScreenHeight, 10, GameSettings.ScreenHeight - 10 - tutorialDialog.CurrentHeight, tutorialDialog.CurrentHeight);

			DialogManager.Instance.GetTutorialLayer().addChild(tutorialDialog);
			// The blocker is added only when the first blocker entry is All and the dialog is
			// attached, because AddBlocker needs the dialog's parent.
			if(state.Blockers.Count > 0 && state.Blockers[0] == TutorialStateDef.BlockerMode.All && tutorialDialog.Parent != null)
			{
				AddBlocker();
			}

			// Shows the close button only when the state asks for it, using its wait timer when
			// one is set.
			tutorialDialog.Show(state.PopWizard);
			if (state.ShowCloseButton)
			{
				if (state.CloseButtonWaitTimer.HasValue)
				{
					tutorialDialog.ShowCloseButton((float) state.CloseButtonWaitTimer.Value);
				}
				else
				{
					tutorialDialog.ShowCloseButton();
				}
			}
		}

		/// <summary>
		/// Inserting at the dialog's own index pushes the dialog up one place, so the blocker sits
		/// directly beneath it. tutorialDialog must already be attached to a parent.
		/// </summary>
		private void AddBlocker()
		{
			if (blocker == null)
			{
				blocker = new Drawable();
			}
			ResizeBlocker();
			int index = tutorialDialog.Parent.getChildIndex(tutorialDialog);

			tutorialDialog.Parent.addChildAt(blocker, index);
		}

		/// <summary>
		/// Each final stage adds its own key to the completed prompts and sets isDirty. The alt
		/// stage moves to stage 2 without recording anything. Closing stage 2 records the stage 1
		/// key, so both ways into stage 1 count as done, and the close button comes back only when
		/// there is a current adventure. Closing new_campaign_available may go straight on to
		/// open_new_campaign.
		/// </summary>
		private void TutorialClosed()
		{
			if(TutorialState == "start_event_adventure_1_alt")
			{
				StartEventTutorialState2();
			}
			else if(TutorialState == "start_event_adventure_2")
			{
				CrusadersGame.User.UserData.Instance.CompletedProtipTutorialStates.Add("start_event_adventure_1");
				CrusadersGame.User.UserData.Instance.isDirty = true;
				//show standard UI again
				campaignMapDisplay.MapContainer.ScrollWheelEnabled = true;
				campaignMapDisplay.MapContainer.Enabled = true;

				ShowTutorialHiddenItems();

				campaignMapDisplay.MouseEnabled = true;
				campaignMapDisplay.MouseChildren = true;
				campaignSelector.ScrollWindow.ScrollBar.AllowScroll = true;
				if (CrusadersGame.User.UserData.Instance.ObjectiveHandler.CurrentAdventure != null)
				{
					addChild(close);
				}
				ClearTutorialState();
			}
			else if(TutorialState == "start_event_adventure_3")
			{
				CrusadersGame.User.UserData.Instance.CompletedProtipTutorialStates.Add("start_event_adventure_3");
				CrusadersGame.User.UserData.Instance.isDirty = true;
				ClearTutorialState();
			}
			else if(TutorialState == "start_event_adventure_4")
			{
				CrusadersGame.User.UserData.Instance.CompletedProtipTutorialStates.Add("start_event_adventure_4");
				CrusadersGame.User.UserData.Instance.isDirty = true;
				ClearTutorialState();
			}
			else if(TutorialState == "new_campaign_available")
			{
				AllowInteractionAfterSelectingNewCampaign();
				CrusadersGame.User.UserData.Instance.CompletedProtipTutorialStates.Add("new_campaign_available");
				CrusadersGame.User.UserData.Instance.isDirty = true;
				ClearTutorialState();
				CheckForOpenNewCampaignTutorial(currentCampaignDef);
			}
			else if(TutorialState == "open_new_campaign")
			{
				CrusadersGame.User.UserData.Instance.CompletedProtipTutorialStates.Add("open_new_campaign");
				CrusadersGame.User.UserData.Instance.isDirty = true;
				ClearTutorialState();
			}
		}

		private void ResizeBlocker()
		{
			// Covers the whole screen with black at 0.2 alpha, in both colours.
			blocker.GetSprite().SetAsBox(GameSettings.ScreenWidth, GameSettings.ScreenHeight, new Color(0f, 0f, 0f, 0.2f), new Color(0f, 0f, 0f, 0.2f));
		}

		/// <summary>
		/// Gamepad navigation is handed to the map display for both the element list and the
		/// default element.
		/// </summary>
		public override UnityGameEngine.GamePad.IGamepadElement[] GetAllGamepadElements()
		{
			return campaignMapDisplay.GetAllGamepadElements();
		}

		public override UnityGameEngine.GamePad.IGamepadElement GetDefaultGamepadElement()
		{
			return campaignMapDisplay.GetDefaultGamepadElement();
		}

		/// <summary>
		/// On button press, B is consumed when closing is not allowed, and the left and right
		/// bumpers move the selector to the previous or next campaign. While held, the left and
		/// right triggers zoom out and in by -1 and +1. Anything else goes to the base class.
		/// </summary>
		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Down)
			{
				switch (button)
				{
					case GamepadButton.B:
						if (!allowClose)
							return true;
						break;
					case GamepadButton.LeftBump:
					case GamepadButton.RightBump:
						int direction = button == GamepadButton.LeftBump ? -1 : 1;
						campaignSelector.GoToNextCampaign(direction);
						return true;
				}
			}
			if (mode == GamepadButtonMode.Hold)
			{
				switch (button)
				{
					case GamepadButton.LeftTrigger:
					case GamepadButton.RightTrigger:
						int direction = button == GamepadButton.LeftTrigger ? -1 : 1;
						campaignMapDisplay.MapContainer.ZoomByGamepad(direction);
						return true;
				}
			}
			return base.OnGamepadOwnerButton(button, mode);
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			// The stick's y value is flipped before it is used for selection or panning.
			vector.y = -vector.y;
			if (mode == GamepadAxisMode.Impulse)
			{
				if (axis == GamepadAxis.LeftStick)
				{
					GamepadManager.Instance.SelectNextElement(vector);
					LocationIndicator locationIndicator = GamepadManager.Instance.SelectedElement as LocationIndicator;
					//fix map pos
					float zoom = campaignMapDisplay.MapContainer.Zoom;
					// Each edge check moves the map by how far the selected indicator sits outside
					// the container. For example, ScreenX 30, width 40, zoom 1 and container
					// ScreenX 50 give 30 - 20 - 50 = -40, so the map moves 40 to the left. The top
					// check subtracts the full scaled height, while the other checks use half of
					// the scaled size.
					float dif = locationIndicator.ScreenX - locationIndicator.Width/2f*zoom - mapContainer.ScreenX;
					if (dif < 0)
						campaignMapDisplay.MapContainer.MoveByDistance(new Vector2(dif, 0));
					dif = locationIndicator.ScreenX + locationIndicator.Width / 2f * zoom - (mapContainer.ScreenX + mapContainer.Width);
					if (dif > 0)
						campaignMapDisplay.MapContainer.MoveByDistance(new Vector2(dif, 0));
					dif = locationIndicator.ScreenY - locationIndicator.Height*zoom - mapContainer.ScreenY;
					if (dif < 0)
						campaignMapDisplay.MapContainer.MoveByDistance(new Vector2(0, dif));
					dif = locationIndicator.ScreenY + locationIndicator.Height / 2f * zoom - (mapContainer.ScreenY + mapContainer.Height);
					if (dif > 0)
						campaignMapDisplay.MapContainer.MoveByDistance(new Vector2(0, dif));

					return true;
				}
			}
			if (mode == GamepadAxisMode.Sustain)
			{
				// Holding the right stick pans the map continuously.
				if (axis == GamepadAxis.RightStick)
				{
					campaignMapDisplay.MapContainer.MoveByGamepad(vector);
					return true;
				}
			}
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}

		protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
		{
			base.ChangeFocusEvent(newOwner);
			// The selector's console buttons are enabled only while this dialog owns gamepad
			// focus.
			campaignSelector.EnableConsoleButtons(this == newOwner);
		}
	}
}
