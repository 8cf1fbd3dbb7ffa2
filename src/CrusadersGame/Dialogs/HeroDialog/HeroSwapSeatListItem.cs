/*
 * Shows one hero as a 300 by 100 card with a portrait, name, level, compact equipment and a Swap
 * button, used to pick a hero to swap into a seat. Init binds the controller, slot, hero and
 * callback, fills in the texts, and enables Swap only when the current rules and formation tags
 * allow it. On a click, SwapSeatedHero rechecks the same conditions before invoking the callback
 * with this item. A PortraitHandler drives the portrait graphic and its overlay through
 * SetHeroGraphic and PositionOverlay, and it is laid out last in Layout.
 */
using System;
using System.Linq;
using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.UIComponents;
using static CrusadersGame.GameUtils.UIConstants;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs.HeroDialog {
		public class HeroSwapSeatListItem : Drawable {
				public static readonly int FixedWidth = 300;
				public static readonly int FixedHeight = 100;

				/// <summary>
				/// Set by Init. It receives this item when a click passes every swap check.
				/// </summary>
				protected Action<HeroSwapSeatListItem> OnSwapped;

				protected Drawable background = new Drawable("ContainerBox1");

				protected Drawable portraitBG = new Drawable("ContainerBox2");
				protected UniformScaledGraphic portrait = new UniformScaledGraphic();
				protected Drawable gradient = new Drawable();
				protected Drawable nameText = new Drawable();
				protected Drawable levelText = new Drawable();

				protected DrawableButton swapButton = new DrawableButton("Button_SimpleBlue", string.Empty);

				protected HeroEquipmentCompactDisplay equipment = new HeroEquipmentCompactDisplay();
				private Hero hero;
				private CrusadersGameController controller;
				private PortraitHandler portraitHandler;

				private int slotId;

				public HeroSwapSeatListItem () {
						background.NineRect = Drawable.DefaultNineRect;
						portraitBG.NineRect = Drawable.DefaultNineRect;

						background.Width = FixedWidth;
						background.Height = FixedHeight;
						// The portrait frame is square and 12 pixels smaller than the card height
						// (88), and the portrait inside it is 6 pixels smaller again (82).
						portraitBG.Width = FixedHeight - 12;
						portraitBG.Height = portraitBG.Width;

						portrait.SetSize((int) portraitBG.Width - 6, (int) portraitBG.Height - 6);

						// The gradient covers the card inside a 2-pixel inset (296 by 95), fading
						// from translucent dark red to fully transparent.
						gradient.GetSprite().SetAsBox(FixedWidth - 4, FixedHeight - 5, new Color(0.4f, 0f, 0f, 0.3f), new Color(0.4f, 0, 0, 0));
						gradient.X = 2;
						gradient.Y = 2;

						levelText.Tint = new Color(0.85f, 0.85f, 0.85f);

						swapButton.UseDropShadow = true;
						swapButton.DropShadowTint = CrusadersGame.GameUtils.UIConstants.ButtonColors.BlueShadow;
						swapButton.MatchTextSize = false;
						// With integer math, 2 * 88 / 3 gives a 58-pixel square button.
						swapButton.SetWidth((2 * (int) portraitBG.Width) / 3);
						swapButton.SetHeight((int) swapButton.Width);
						swapButton.SetButtonText("Swap", "Tiamat14", "left");

						addChild(background);
						addChild(gradient);
						addChild(portraitBG);
						addChild(portrait);
						addChild(nameText);
						addChild(levelText);

						addChild(swapButton);
						addChild(equipment);

						swapButton.OnClick = SwapSeatedHero;

						// The handler gets the portrait plus callbacks for choosing its graphic
						// and placing overlays, so both stay under this item's control.
						portraitHandler = new PortraitHandler(portrait, this, PositionOverlay, SetHeroGraphic);
				}

				public DrawableButton SwapButton {
						get { return swapButton; }
				}

				public Hero Hero {
						get { return hero; }
				}

				/// <summary>
				/// An override graphic, when given, takes precedence over the hero definition's
				/// portrait.
				/// </summary>
				private void SetHeroGraphic (Hero hero, GraphicDef overrideGraphic) {
						if (overrideGraphic != null) {
								portrait.SetGraphicByID(overrideGraphic.ID);
						} else {
								portrait.SetGraphicByID(hero.Def.PortraitGraphic);
						}
				}

				/// <summary>
				/// Returns without calling OnSwapped in any of these cases: there is no hero, there
				/// is no controller or no rules, the slot is locked, the hero already in this
				/// hero's seat is one the rules force to be used, or the formation tags don't
				/// match.
				/// </summary>
				public void SwapSeatedHero () {
						if (hero == null) {
								return;
						}

						if (controller == null || controller.CurrentRules == null) {
								return;
						}

						if (controller.CurrentRules?.LockedSlots != null && controller.CurrentRules.LockedSlots.Contains(slotId)) {
								return;
						}

						// The seated hero is looked up by this hero's seat, not by slotId.
						Hero seatedHero = controller.UserData.HeroHandler.GetHeroInSeat(hero.Def.SeatID);

						if (seatedHero != null && controller.CurrentRules?.ForceUseHeroes != null && controller.CurrentRules.ForceUseHeroes.Contains(seatedHero.Def.ID)) {
								return;
						}

						if (!controller.Formation.CheckMatchingTags(seatedHero, hero)) {
								return;
						}

						if (OnSwapped != null) {
								OnSwapped(this);
						}
				}

				/// <summary>
				/// hero must be non-null, because its definition is read for the name, the level
				/// and the seat lookup.
				/// </summary>
				public void Init (CrusadersGameController controller, int slotId, Hero hero, Action<HeroSwapSeatListItem> onSwapped = null) {
						this.controller = controller;
						this.slotId = slotId;

						this.hero = hero;
						this.OnSwapped = onSwapped;

						portraitHandler.Init(hero);

						nameText.SetText(hero.Def.Name, "Tiamat18", "left");
						levelText.SetText("Level " + hero.Level, "Tiamat14", "left");

						equipment.Init(controller, hero);

						// Starts enabled and stays enabled when there is no controller or no
						// rules. Each failing rule check below disables it, mirroring the checks
						// in SwapSeatedHero.
						bool canSelect = true;

						if (controller != null && controller.CurrentRules != null) {
								if (controller.CurrentRules.LockedSlots != null && controller.CurrentRules.LockedSlots.Contains(slotId)) {
										canSelect = false;
								}

								Hero seatedHero = controller.UserData.HeroHandler.GetHeroInSeat(hero.Def.SeatID);

								if (seatedHero != null && controller.CurrentRules.ForceUseHeroes != null && controller.CurrentRules.ForceUseHeroes.Contains(seatedHero.Def.ID)) {
										canSelect = false;
								}

								if (!controller.Formation.CheckMatchingTags(seatedHero, hero)) {
										canSelect = false;
								}
						}

						swapButton.Enabled = canSelect;

						// Always lays out at the fixed card size.
						Layout(FixedWidth, FixedHeight);
				}

				public void Layout (float width, float height) {
						// With the 88-pixel frame this is 6, which puts the frame at (6, 6). The
						// swap button then lands at X = 300 - 58 - 6 = 236 and Y = (100 - 58) / 2
						// = 21.
						float buffer = (FixedHeight - portraitBG.Height) / 2;

						portraitBG.X = buffer;
						portraitBG.Y = buffer;

						swapButton.X = width - swapButton.Width - buffer;
						swapButton.Y = (height - swapButton.Height) / 2;

						// Reused as the inset of the portrait within its frame. With the 82 set in
						// the constructor, (88 - 82) / 2 = 3 puts the portrait at (9, 9).
						buffer = (portraitBG.Height - portrait.MaxHeight) / 2;

						portrait.X = portraitBG.X + buffer;
						portrait.Y = portraitBG.Y + buffer;

						// Name, level and equipment are centered in the strip between the frame's
						// right edge and the button. topRight is that strip's width: 236 - 94 =
						// 142 at the fixed size.
						float topLeftItemX = portraitBG.X + portraitBG.Width;
						float topRight = swapButton.X - topLeftItemX;

						float topBuffer = 5f;

						nameText.X = topLeftItemX + (topRight - nameText.TextWidth) / 2;
						nameText.Y = portraitBG.Y + topBuffer;

						levelText.X = topLeftItemX + (topRight - levelText.TextWidth) / 2;
						levelText.Y = nameText.Y + nameText.TextHeight + 3;

						equipment.Layout(105);

						equipment.X = topLeftItemX + (topRight - equipment.CurrentWidth) / 2;
						// Equipment sits with its bottom edge 5 pixels above the frame's bottom
						// edge.
						equipment.Y = portraitBG.Y + portraitBG.Height - equipment.CurrentHeight - topBuffer;

						portraitHandler.Layout();
				}

				/// <summary>
				/// Places the overlay at the portrait's center, for example 9 + 82 * 0.5 = 50 on
				/// each axis.
				/// </summary>
				private void PositionOverlay (Drawable overlayClip) {
						overlayClip.X = portrait.X + portrait.MaxWidth * 0.5f;
						overlayClip.Y = portrait.Y + portrait.MaxHeight * 0.5f;
				}
		}
}
