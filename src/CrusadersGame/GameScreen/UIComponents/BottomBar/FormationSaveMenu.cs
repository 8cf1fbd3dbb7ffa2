/*
 * Lets the player save the hero formation into three slots and load it back, through a column of
 * buttons and a pop-up row of save-slot buttons. formationButtons keeps a fixed order that the
 * handlers and loops index into: 0 is the save toggle, 1–3 are load slots, 4–6 are save slots and
 * 7 is cancel. SaveButtonClicked shows the pop-up parts, and ResetButtons hides them again and
 * tints the labels of occupied load slots yellow. Saving stores one hero ID per formation slot, or
 * -1 for an empty slot, through FormationSaveHandler at index slotNumber - 1. Loading checks the
 * saved list against the battle state, the locks, seats and rules in several passes before it
 * clears and refills slots.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System.Linq;
using CrusadersGame.GameScreen.Familiars;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class FormationSaveMenu : Drawable
	{
		private CrusadersGameController controller;

		private List<DrawableButton> formationButtons = new List<DrawableButton>();
		private Drawable saveBackground = new Drawable("BGThin");
		private Drawable saveText = new Drawable();
		private Drawable topLeftGarnish = new Drawable("BorderFlair_4");
		private Drawable topRightGarnish = new Drawable("BorderFlair_4");
		private Drawable toolTipArrow = new Drawable("Tooltip_Arrow");
		private DrawableButton saveButton = new DrawableButton("Button_SaveFormationTop", string.Empty);
		private UniformScaledGraphic saveButtonIcon = new UniformScaledGraphic("Icon_SaveFormation");
		private DrawableButton firstLoadSlot = new DrawableButton("Button_SaveFormationMid", string.Empty);
		private DrawableButton secondLoadSlot = new DrawableButton("Button_SaveFormationMid", string.Empty);
		private DrawableButton thirdLoadSlot = new DrawableButton("Button_SaveFormationBot", string.Empty);
		private DrawableButton firstSaveSlot = new DrawableButton("Button_SimpleYellow", string.Empty);
		private DrawableButton secondSaveSlot = new DrawableButton("Button_SimpleYellow", string.Empty);
		private DrawableButton thirdSaveSlot = new DrawableButton("Button_SimpleYellow", string.Empty);
		private DrawableButton cancelButton = new DrawableButton("Button_SimpleRed", string.Empty);

		public FormationSaveMenu(CrusadersGameController controller)
		{
			this.controller = controller;


			topRightGarnish.ScaleX *= -1;
			addChild(saveBackground);
			addChild(saveText);
			addChild(topLeftGarnish);
			addChild(topRightGarnish);
			addChild(toolTipArrow);

			saveBackground.NineRect = Drawable.DefaultNineRect;

			firstSaveSlot.UseDropShadow = thirdSaveSlot.UseDropShadow = secondSaveSlot.UseDropShadow = true;
			firstSaveSlot.DropShadowTint = thirdSaveSlot.DropShadowTint = secondSaveSlot.DropShadowTint = UIConstants.ButtonColors.YellowShadow;

			firstLoadSlot.SetButtonText("1", "Tiamat14", "left");
			secondLoadSlot.SetButtonText("2", "Tiamat14", "left");
			thirdLoadSlot.SetButtonText("3", "Tiamat14", "left");

			firstSaveSlot.SetButtonText("1", "Tiamat14", "left");
			secondSaveSlot.SetButtonText("2", "Tiamat14", "left");
			thirdSaveSlot.SetButtonText("3", "Tiamat14", "left");

			cancelButton.UseDropShadow = true;
			cancelButton.DropShadowTint = UIConstants.ButtonColors.RedShadow;
			cancelButton.SetButtonText("Cancel", "Tiamat14", "left");

			saveButton.NineRect = new Rect(0.3f, 0.5f, (1 - 0.3f), (1 - 0.3f));
			firstLoadSlot.NineRect = Drawable.DefaultNineRect;
			secondLoadSlot.NineRect = Drawable.DefaultNineRect;
			thirdLoadSlot.NineRect = Drawable.DefaultNineRect;

			firstSaveSlot.NineRect = Drawable.DefaultNineRect;
			secondSaveSlot.NineRect = Drawable.DefaultNineRect;
			thirdSaveSlot.NineRect = Drawable.DefaultNineRect;
			cancelButton.NineRect = Drawable.DefaultNineRect;

			formationButtons.Add(saveButton);

			formationButtons.Add(firstLoadSlot);
			formationButtons.Add(secondLoadSlot);
			formationButtons.Add(thirdLoadSlot);

			formationButtons.Add(firstSaveSlot);
			formationButtons.Add(secondSaveSlot);
			formationButtons.Add(thirdSaveSlot);
			formationButtons.Add(cancelButton);

			formationButtons.ForEach(b =>
			{
				b.MatchTextSize = false;
			});

			// Handlers are bound by list index, so the Add order above must not change.
			formationButtons[0].OnClick = SaveButtonClicked;
			formationButtons[1].OnClick = () => LoadFormation(1);
			formationButtons[2].OnClick = () => LoadFormation(2);
			formationButtons[3].OnClick = () => LoadFormation(3);

			formationButtons[4].OnClick = () => { SaveFormationCheck(1); };
			formationButtons[5].OnClick = () => { SaveFormationCheck(2); };
			formationButtons[6].OnClick = () => { SaveFormationCheck(3); };
			formationButtons[7].OnClick = ResetButtons;

			formationButtons.ForEach((b) =>
			{
				addChild(b);
			});

			// Removes the pop-up parts that were just added, so the menu starts closed with the
			// load-slot tints set.
			ResetButtons();

			addChild(saveButtonIcon);

			saveButtonIcon.MouseEnabled = false;
			saveButtonIcon.MouseChildren = false;
		}

		void ResetButtons()
		{
			removeChild(saveBackground);
			removeChild(saveText);
			removeChild(topLeftGarnish);
			removeChild(topRightGarnish);
			removeChild(toolTipArrow);

			// Indices 4–7 are the three save-slot buttons and cancel, which belong to the pop-up.
			for (int i = 4; i < 8; i++)
				removeChild(formationButtons[i]);

			UpdateOccupiedTints();
		}

		void SaveButtonClicked()
		{
			addChild(saveBackground);
			addChild(saveText);
			addChild(topLeftGarnish);
			addChild(topRightGarnish);
			addChild(toolTipArrow);

			for (int i = 4; i < 8; i++)
				addChild(formationButtons[i]);
		}

		/// <summary>
		/// All eight buttons are first stacked in one column, each height/4 tall; with height 160
		/// the first four land at Y 0, 40, 80 and 120. The second loop then moves indices 4–7 into
		/// the pop-up row, so only the save and load buttons stay in the column.
		/// </summary>
		public void Layout(int width, int height)
		{
			int w = 37;
			int h = 37;

			saveText.TextAreaWidth = 250;
			saveText.SetText("Select a slot to save your formation", "Tiamat14", "center");

			saveBackground.Height = 5 + saveText.TextHeight + 5 + formationButtons[4].Height + 7;
			saveBackground.Width = 260;

			// The pop-up sits above the menu's origin with a 20 px gap, so its bottom edge is at Y
			// = -20.
			saveBackground.Y = 0 - 20 - saveBackground.Height;
			saveBackground.X = 0;

			saveText.Y = saveBackground.Y + 5;
			saveText.X = saveBackground.X + 5;

			toolTipArrow.X = saveBackground.X + w / 2;
			toolTipArrow.Y = saveBackground.Y + saveBackground.Height - 2;

			topLeftGarnish.X = saveBackground.X - 6;
			topLeftGarnish.Y = saveBackground.Y - 5;

			topRightGarnish.X = saveBackground.X + saveBackground.Width + 6;
			topRightGarnish.Y = topLeftGarnish.Y;

			int nextY = 0;
			for (int i = 0; i < formationButtons.Count; i++)
			{
				formationButtons[i].SetWidth(width);
				formationButtons[i].SetHeight(height / 4);
				formationButtons[i].Y = nextY;

				nextY += (int)formationButtons[i].Height;
			}

			thirdLoadSlot.TextOffsetY = -2;

			saveButtonIcon.X = saveButton.X + (saveButton.Width - saveButtonIcon.MaxWidth) / 2;
			saveButtonIcon.Y = saveButton.Y + (saveButton.Height - saveButtonIcon.MaxHeight) / 2;

			// Centers a row taken as 215 px wide inside the 260 px background, so the row starts
			// at X = 22.
			int nextX = (int)(saveBackground.X + (saveBackground.Width - 215) / 2);
			for (int i = 4; i < 8; i++)
			{
				formationButtons[i].Y = saveText.Y + saveText.TextHeight + 5;
				formationButtons[i].X = nextX;

				formationButtons[i].TextOffsetY = -1;

				// The three save slots are 37 px squares and cancel is 80 px wide, with 5 px
				// between them.
				if (formationButtons[i] != cancelButton)
				{
					formationButtons[i].SetWidth(w);
					formationButtons[i].SetHeight(h);
				}
				else
				{
					formationButtons[i].SetWidth(80);
					formationButtons[i].SetHeight(h);
				}

				nextX += (int)(formationButtons[i].Width + 5);
			}

			UpdateOccupiedTints();
		}

		void UpdateOccupiedTints()
		{
			formationButtons[1].Text.Tint = IsSaveSlotOccupied(1) ? Color.yellow : Color.white;
			formationButtons[2].Text.Tint = IsSaveSlotOccupied(2) ? Color.yellow : Color.white;
			formationButtons[3].Text.Tint = IsSaveSlotOccupied(3) ? Color.yellow : Color.white;
		}

		/// <summary>
		/// Any exception thrown while reading the slot counts as an empty slot.
		/// </summary>
		bool IsSaveSlotOccupied(int slotNumber)
		{
			List<int> data = null;
			try
			{
				data = controller.UserData.FormationSaveHandler.GetFormationData(slotNumber - 1);
			}
			catch { }

			return data != null && data.Count > 0;
		}

		/// <summary>
		/// An empty slot is saved at once. An occupied slot asks for confirmation first; "No"
		/// changes nothing and leaves the pop-up open.
		/// </summary>
		void SaveFormationCheck(int formationNumber)
		{
			if (!IsSaveSlotOccupied(formationNumber))
			{
				SaveFormation(formationNumber);
				ResetButtons();
				return;
			}

			Action<bool> checkOverwriteAction = (shouldOverwrite) =>
			{
				if (shouldOverwrite)
				{
					SaveFormation(formationNumber);
					ResetButtons();
				}
			};

			Dialogs.GameDialogs.Instance.ShowGenericConfirmationDialog("Overwrite formation save data?", string.Empty, "Yes",
			 "No", string.Empty, null, null, () => { checkOverwriteAction.Invoke(true); }, () => { checkOverwriteAction.Invoke(false); });
		}

		/// <summary>
		/// Entry i belongs to formation slot i, and LoadFormation relies on this
		/// position-for-position match.
		/// </summary>
		void SaveFormation(int formationNumber)
		{
			var data = new List<int>();
			for (int i = 0; i < controller.Formation.Slots.Count; i++)
			{
				FormationSlot currentSlot = controller.Formation.Slots[i];
				if (currentSlot.HasHero)
					data.Add(currentSlot.HeroDef.ID);
				else
					data.Add(-1);
			}

			controller.UserData.FormationSaveHandler.SetFormationData(formationNumber - 1, data);
			ResetButtons();
		}

		public void LoadFormation(int formationNumber)
		{
			var data = controller.UserData.FormationSaveHandler.GetFormationData(formationNumber - 1);
			if (data == null || data.Count == 0)
				return; //Can't load formation data that doesn't exist.

			// Later copies of a hero ID become -1, so each hero is placed once, in its first slot:
			// [5, 7, 5] becomes [5, 7, -1].
			var uniqueCounts = new HashSet<int>();
			for (int i = 0; i < data.Count; i++)
			{
				if (data[i] == -1)
					continue;

				if (uniqueCounts.Contains(data[i]))
					data[i] = -1;
				else
					uniqueCounts.Add(data[i]);
			}

			// Slots are checked in order. The method returns with no change once it reaches a slot
			// whose attacking monsters have arrived, or a slot with a saved hero that stands ahead
			// of the nearest monster's X. If no monster is found, these checks stop.
			Monster monster = controller.Area.GetNearestMonster(true, true, true, false);

			for (int i = 0; i < controller.Formation.Slots.Count; i++)
			{
				FormationSlot formationSlot = controller.Formation.Slots[i];

				if (formationSlot.HaveAttackingMonstersReached)
					return;

				if(monster == null)
					break;

				var heroIDInSlot = data[i];
				
				Hero savedFormationHero = controller.UserData.HeroHandler.GetHeroByID(heroIDInSlot);
				if (savedFormationHero == null)
					continue;
				

				if(formationSlot.SlotPosition.x > monster.X) 
				{
					//Hero is too far in front, trying to prevent suicide
					return;
				}
			}

			// validHeroSetForSlot says the saved hero may be placed; overwriteHeroSetForSlot says
			// the slot may be cleared. Locked slots, escort slots and forced-use heroes missing
			// from the save block both. A saved hero that can't be bought, is level 0 or is
			// blocked only blocks placement, so that slot is cleared and left empty.
			bool[] validHeroSetForSlot = new bool[controller.Formation.Slots.Count];
			bool[] overwriteHeroSetForSlot = new bool[controller.Formation.Slots.Count];
			for (int i = 0; i < controller.Formation.Slots.Count; i++)
			{
				validHeroSetForSlot[i] = true;
				overwriteHeroSetForSlot[i] = true;
				FormationSlot formationSlot = controller.Formation.Slots[i];

				Hero currentHeroInSlot = formationSlot.GetHero();

				if (formationSlot.Locked || (currentHeroInSlot != null && currentHeroInSlot.IsEscort))
				{
					validHeroSetForSlot[i] = false;
					overwriteHeroSetForSlot[i] = false;
					continue;
				}

				if (controller.CurrentRules != null && controller.CurrentRules.ForceUseHeroes != null && currentHeroInSlot !=null && controller.CurrentRules.ForceUseHeroes.Contains(currentHeroInSlot.Def.ID))
				{
					if(!data.Contains(currentHeroInSlot.Def.ID))
					{
						validHeroSetForSlot[i] = false;
						overwriteHeroSetForSlot[i] = false;
						continue;
					}
				}

				var heroIDInSlot = data[i];
				Hero savedFormationHero = controller.UserData.HeroHandler.GetHeroByID(heroIDInSlot);
				if (savedFormationHero == null)
				{
					continue;
				}
				if (!controller.UserData.HeroHandler.CanPurchaseHero(savedFormationHero.Def.ID))
				{
					validHeroSetForSlot[i] = false;
					continue;
				}

				if (savedFormationHero.Level == 0 || savedFormationHero.Blocked)
				{
					validHeroSetForSlot[i] = false;
					continue;
				}

				continue;
			}

			//Only validate heroes if they weren't already invalid
			for (int i = 0; i < controller.Formation.Slots.Count; i++)
			{
				if (!validHeroSetForSlot[i])
				{
					continue;
				}

				FormationSlot formationSlot = controller.Formation.Slots[i];
				var heroIDInSlot = data[i];
				Hero savedFormationHero = controller.UserData.HeroHandler.GetHeroByID(heroIDInSlot);

				//Addtional check for erroring on settings a slot to have a hero that isn't in a seat already, but the seat is occupied by another hero
				if (savedFormationHero != null && !savedFormationHero.InSeat)
				{
					// A saved hero out of its seat needs the seat freed. Only the first seated
					// hero with that seat ID is examined. If that hero sits in a slot that can't
					// be cleared, or is in the save itself, the saved hero is dropped.
					List<Hero> heroesInSameSeat = controller.UserData.HeroHandler.GetHeroesBySeatID(savedFormationHero.Def.SeatID);

					foreach (var hero in heroesInSameSeat)//find the one someone else has
					{
						if (hero.InSeat)
						{
							if (hero.Slot!=null && !overwriteHeroSetForSlot[hero.SlotID])//someone else has a locked slot, leave the fingers alone
							{
								validHeroSetForSlot[i] = false;
							}

							int index = data.IndexOf(hero.Def.ID);
							if (index != -1)
							{
								validHeroSetForSlot[i] = false;
							}

							break;
						}
					}

				}
			}
			

			// Builds the lineup that would result: valid saved heroes plus heroes kept in slots
			// that can't be cleared. It is checked against the tag rules before any change, so a
			// failed check leaves the formation as it was and only shows the message.
			List<Hero> checkHeroes = new List<Hero>();
			for ( int i = 0; i < controller.Formation.Slots.Count; i++)
			{
				if (validHeroSetForSlot[i])
				{
					var heroIDInSlot = data[i];
					Hero hero = controller.UserData.HeroHandler.GetHeroByID(heroIDInSlot);


					if (hero != null)
					{
						checkHeroes.Add(hero);
					}
				}
				else
				{
					if (controller.Formation.Slots[i].HasHero && !overwriteHeroSetForSlot[i])
						checkHeroes.Add(controller.Formation.Slots[i].GetHero());
				}

				
			}

			if (!controller.Formation.CheckHeroSetHasMatchingTags(checkHeroes))
			{

				Dialogs.GameDialogs.Instance.ShowPrettyMessageBox("This Formation save doesn't match the requirements of " + controller.ActiveCampaignData.CurrentObjective.Name, string.Empty, "OK");

				return;
			}
			

			// Every slot that may be overwritten is emptied and its hero benched, including slots
			// whose saved hero was rejected.
			for (int i = 0; i < controller.Formation.Slots.Count; i++)
			{
				if (!overwriteHeroSetForSlot[i])
				{
					continue;
				}

				FormationSlot formationSlot = controller.Formation.Slots[i];

				Hero existingHero = formationSlot.GetHero ();
				formationSlot.Init(null);
				if (existingHero != null)//bench the hero
					existingHero.HeroBeingBenched();
			}

			for (int i = 0; i < controller.Formation.Slots.Count; i++)
			{
				//Get our set hero for the formation save.
				Hero savedFormationHero = null;
				if (data[i] != -1 && validHeroSetForSlot[i])
				{
					savedFormationHero = controller.UserData.HeroHandler.GetHeroByID(data[i]);
					if (savedFormationHero != null)
					{
						// The first seated hero who shares the seat and is not in the save gives
						// up the seat, and the seat events fire. If no such hero exists, the saved
						// hero is still placed without taking the seat.
						if(!savedFormationHero.InSeat)
						{
							//Attempt to swap heroes in seats
							List<Hero> heroesInSameSeat = controller.UserData.HeroHandler.GetHeroesBySeatID(savedFormationHero.Def.SeatID);
							foreach (var hero in heroesInSameSeat)//find the one someone else has
							{
								if (hero.InSeat && data.IndexOf(hero.Def.ID)==-1)
								{
									hero.InSeat = false;
									savedFormationHero.InSeat = true;

									controller.ActiveCampaignData.EventDispatcher.FireSeatChanged(hero.Def.SeatID);
									controller.ActiveCampaignData.EventDispatcher.FireSeatSwapped(hero.Def.SeatID);

									break;
								}
							}
							
						}
					}
				}
				
				if(!validHeroSetForSlot[i])
				{
					continue;
				}

				FormationSlot formationSlot = controller.Formation.Slots[i];

			
				if (savedFormationHero != null)
				{
					formationSlot.Init(savedFormationHero);
					savedFormationHero.SlotUpdated(formationSlot);
				}
			}

			// Display values are refreshed once, after all slot changes.
			controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);
		}
	}
}
