/*
 * Shows the details of one hero upgrade: its icon, title, description, effect text, cost and level
 * requirement, each drawn over a black copy offset by 2 pixels. It also shows a buy button built
 * from a holder that carries the button, price, header and coin icon. Init rebuilds the child list
 * and calls UpdateDetails, which recomputes cost, affordability and the level requirement, picks
 * which texts to show, shrinks the description font when the text would be too tall, and finishes
 * with Layout. Pressing buy disables the button, invokes the callback given to Init, then re-runs
 * Init to refresh. InitEmpty clears the view, and InitSimpleMessage shows a single centered
 * message in place of the details.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using static CrusadersGame.GameUtils.UIConstants;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Effects;
namespace CrusadersGame.Dialogs {
		public class HeroInfoUpgradeDetails : Drawable {
				/// <summary>
				/// Used as the details box height when the upgrade is purchased, and as the
				/// description-shrink threshold in that case.
				/// </summary>
				private const int MAX_TEXTBOX_HEIGHT = 380;

				private Drawable upgradeBG = new Drawable("UIPhone_Character_SkillContainer");
				private Drawable upgradeDetailsBG = new Drawable("UIPhone_Character_InfoContainer");
				private Drawable buyButtonHolder = new Drawable();
				private DrawableButton buyButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
				private Drawable buyButtonPrice = new Drawable();
				private Drawable buyButtonHeader = new Drawable();
				private Drawable buyButtonPriceShadow = new Drawable();
				private Drawable buyButtonHeaderShadow = new Drawable();
				private Drawable buyButtonCoinIcon = new Drawable("UIPhone_HeroBench_GoldIcon");
				private UniformScaledGraphic upgradeIcon = new UniformScaledGraphic(60, 60);

				private Drawable titleText = new Drawable();
				private Drawable descriptionText = new Drawable();
				private Drawable effectText = new Drawable();
				private Drawable emptyDescriptionMessage = new Drawable();
				private Drawable costText = new Drawable();
				private Drawable requirementsText = new Drawable();


				// shadows
				private Drawable titleTextShadow = new Drawable();
				private Drawable descriptionTextShadow = new Drawable();
				private Drawable effectTextShadow = new Drawable();
				private Drawable emptyDescriptionMessageShadow = new Drawable();
				private Drawable costTextShadow = new Drawable();
				private Drawable requirementsTextShadow = new Drawable();

				private string titleFont = "Tiamat26";
				private string descriptionFont = "Verdana16";
				private string smallDescriptionFont = "Verdana14";
				private string costFont = "Verdana14";
				private string requirementsFont = "Verdana16";
				private string effectFont = "Verdana16";
				private string smallEffectFont = "Verdana14";

				private UpgradeDef upgradeDef;

				private CrusadersGame.GameScreen.Hero hero;
				private CrusadersGame.GameScreen.CrusadersGameController controller;

				/// <summary>
				/// Holds the last size given to Layout. UpdateDetails reuses it on every refresh.
				/// </summary>
				private int layoutWidth	= 270;
				private int layoutHeight = 210;

				private Action<UpgradeDef> BuyButtonPressed;
				/// <summary>
				/// Both are set by UpdateDetails. costMet picks the yellow or red price tint, and
				/// requirementsMet is also read by Layout to decide whether the requirement line
				/// pushes the effect text down.
				/// </summary>
				private bool costMet;
				private bool requirementsMet;

				private Effect activeFormationAbility;

				private SimpleTween	shakeTween	= new SimpleTween();

				public HeroInfoUpgradeDetails () {
						upgradeDetailsBG.NineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
						upgradeDetailsBG.Width = layoutWidth;
						upgradeDetailsBG.Height = layoutHeight;

						titleText.TextAreaWidth = upgradeDetailsBG.Width;
						titleTextShadow.TextAreaWidth = upgradeDetailsBG.Width;
						descriptionText.TextAreaWidth = upgradeDetailsBG.Width;
						descriptionTextShadow.TextAreaWidth = upgradeDetailsBG.Width;
						effectText.TextAreaWidth = upgradeDetailsBG.Width;
						effectTextShadow.TextAreaWidth = upgradeDetailsBG.Width;
						emptyDescriptionMessage.TextAreaWidth = upgradeDetailsBG.Width;
						emptyDescriptionMessageShadow.TextAreaWidth = upgradeDetailsBG.Width;

						descriptionText.SetTint(new Color(0.73f, 0.73f, 0.73f));
						effectText.SetTint(new Color(1.0f, 0.917f, 0));
						requirementsText.SetTint(Color.red);

						titleTextShadow.SetTint(Color.black);
						descriptionTextShadow.SetTint(Color.black);
						effectTextShadow.SetTint(Color.black);
						emptyDescriptionMessageShadow.SetTint(Color.black);
						costTextShadow.SetTint(Color.black);
						requirementsTextShadow.SetTint(Color.black);

						// The button is 165 by 75. Layout subtracts its height from the box height
						// while it is shown.
						buyButton.SetHeight(75);
						buyButton.SetWidth(165);
						buyButtonHeader.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_word"), "Tiamat19", "left");
						buyButtonHeaderShadow.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_word"), "Tiamat19", "left");
						buyButtonHeaderShadow.SetTint(new Color(0.2f, 0.8f, 0.5f) * 0.7f);
						// UpdateDetails overwrites both price texts with the formatted cost for
						// any unpurchased upgrade.
						buyButtonPrice.SetText("?", "Tiamat26", "left");
						buyButtonPriceShadow.SetText("123M", "Tiamat26", "left");
						buyButtonPrice.SetTint(Color.yellow);
						buyButtonPriceShadow.SetTint(Color.yellow * 0.3f);

						buyButton.OnClick += OnBuyButtonPressed;
				}

				public DrawableButton BuyButton {
						get { return buyButton; }
				}

				public UpgradeDef UpgradeDef {
						get { return upgradeDef; }
				}

				/// <summary>
				/// The button is disabled before the callback runs. The Init call afterwards
				/// re-derives Enabled from hero.CanPurchaseUpgrade.
				/// </summary>
				public void OnBuyButtonPressed () {
						buyButton.Enabled = false;
						if (BuyButtonPressed != null) {
								BuyButtonPressed(upgradeDef);
						}

						// refresh the dialog
						Init(upgradeDef, hero, controller);
				}

				/// <summary>
				/// controller and hero must be non-null: gold is read from controller here, and
				/// UpdateDetails asks hero whether the upgrade can be bought.
				/// </summary>
				public void Init (UpgradeDef upgradeDef, CrusadersGame.GameScreen.Hero hero, CrusadersGame.GameScreen.CrusadersGameController controller, Action<UpgradeDef> BuyButtonPressed = null) {
						this.hero				= hero;
						this.controller			= controller;

						// Removing before adding lets Init run repeatedly without doubling
						// children, and it restores everything InitEmpty or InitSimpleMessage took
						// away. The cost and requirement texts are handled in UpdateDetails
						// instead.
						removeChild(upgradeBG);
						removeChild(upgradeDetailsBG);
						removeChild(buyButtonHolder);
						removeChild(upgradeIcon);
						removeChild(titleText);
						removeChild(titleTextShadow);
						removeChild(descriptionText);
						removeChild(descriptionTextShadow);
						removeChild(effectText);
						removeChild(effectTextShadow);
						removeChild(emptyDescriptionMessage);
						removeChild(emptyDescriptionMessageShadow);

						addChild(upgradeBG);
						addChild(upgradeDetailsBG);
						addChild(buyButtonHolder);
						// The button and its labels are children of the holder, so they move
						// together and ShakeBuyButton can scale them as one.
						buyButtonHolder.addChild(buyButton);
						buyButtonHolder.addChild(buyButtonPriceShadow);
						buyButtonHolder.addChild(buyButtonHeaderShadow);
						buyButtonHolder.addChild(buyButtonPrice);
						buyButtonHolder.addChild(buyButtonHeader);
						buyButtonHolder.addChild(buyButtonCoinIcon);

						addChild(upgradeIcon);
						// Each shadow is added just before its text so that the text is drawn over
						// it.
						addChild(titleTextShadow);
						addChild(titleText);
						addChild(descriptionTextShadow);
						addChild(descriptionText);
						addChild(effectTextShadow);
						addChild(effectText);

						this.upgradeDef = upgradeDef;
						this.BuyButtonPressed = BuyButtonPressed;

						SetUpgradeIconBackground();
						upgradeIcon.SetGraphicByID(upgradeDef.Graphic);

						titleText.SetText(upgradeDef.Name, titleFont, "center");
						titleTextShadow.SetText(titleText.GetText(), titleFont, "center");

						// Gold comes from the active campaign, so the affordability check uses the
						// current balance.
						UpdateDetails(controller.ActiveCampaignData.Gold);
				}

				public void Hide () {
						activeFormationAbility = null;
				}

				public void ShakeBuyButton () {
						// t runs from 0 to 2π with quadratic ease-out. The holder's scale goes
						// from 1 up to 1.2 at π/2, back to 1 at π, down to 0.8 at 3π/2, and back
						// to 1. Because Layout centers the button on the holder's origin, it
						// pulses around its own center.
						shakeTween.Init((t) => {
								buyButtonHolder.ScaleX = buyButtonHolder.ScaleY = 1 + (float) Math.Sin(t) * 0.2f;
						}, SimpleTween.QuadEaseOut, 0, Mathf.PI *2f, 0.5f);
				}

				public void SendTutorialEvents () {
						// The tutorial clip fires only when the button is enabled and a tutorial
						// is active.
						if (buyButton.Enabled) {
								if (controller.TutorialActive) {
										controller.TutorialEvents.FireTutorialClipAvailable("hero_info_upgrade_confirm");
								}
						}
				}

				/// <summary>
				/// InitEmpty runs first, so upgradeDef is null afterwards and UpdateDetails does
				/// nothing until Init runs again.
				/// </summary>
				public void InitSimpleMessage(string message, string font = "Tiamat26") {
						InitEmpty();

						addChild(emptyDescriptionMessageShadow);
						addChild(emptyDescriptionMessage);

						emptyDescriptionMessage.SetText(message, font, "center");
						emptyDescriptionMessageShadow.SetText(message, font, "center");

						emptyDescriptionMessage.SetTint(Color.white);

						emptyDescriptionMessage.X = 0;
						emptyDescriptionMessage.Y = 100;

						// The shadow is offset 2 pixels right and down, as with every other text.
						emptyDescriptionMessageShadow.X = emptyDescriptionMessage.X + 2;
						emptyDescriptionMessageShadow.Y = emptyDescriptionMessage.Y + 2;
				}
				/// <summary>
				/// Clears upgradeDef and removes every detail child, including the cost and
				/// requirement texts, leaving a blank view.
				/// </summary>
				public void InitEmpty() {
						upgradeDef = null;
						removeChild(upgradeBG);
						removeChild(upgradeDetailsBG);
						removeChild(buyButtonHolder);
						removeChild(titleText);
						removeChild(titleTextShadow);
						removeChild(descriptionText);
						removeChild(descriptionTextShadow);
						removeChild(effectText);
						removeChild(effectTextShadow);
						removeChild(upgradeIcon);
						removeChild(emptyDescriptionMessage);
						removeChild(emptyDescriptionMessageShadow);
						removeChild(costText);
						removeChild(costTextShadow);
						removeChild(requirementsText);
						removeChild(requirementsTextShadow);
				}

				/// <summary>
				/// Does nothing when no upgrade is set. Otherwise textHeight adds up the title,
				/// cost, requirement and effect heights, and the description is then checked
				/// against that total.
				/// </summary>
				public void UpdateDetails(double gold) {
						if (upgradeDef != null) {
								buyButton.Enabled = hero.CanPurchaseUpgrade(upgradeDef.ID);
								float textHeight = 0;

								textHeight += titleText.TextHeight;

								// clean up details
								removeChild(costTextShadow);
								removeChild(costText);
								removeChild(requirementsText);
								removeChild(requirementsTextShadow);

								double cost = upgradeDef.GetFinalCost(controller.ActiveCampaignData);
								// Equal gold counts as affordable, so 100 gold against a cost of
								// 100 sets costMet.
								costMet = gold >= cost;
								requirementsMet = upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData);

								if (!upgradeDef.IsPurchased) {
										addChild(costTextShadow);
										addChild(costText);

										costText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_cost") + " " + Utils.FormatBigNumber(cost), costFont, "left");
										buyButtonPrice.SetText(Utils.FormatBigNumber(cost), "Tiamat26", "left");
										buyButtonPriceShadow.SetText(buyButtonPrice.GetText(), "Tiamat26", "left");
										costTextShadow.SetText(costText.GetText(), costFont, "left");
										textHeight += costText.TextHeight;

										// The price on the button shares the cost tint: yellow
										// when affordable, red when not.
										costText.Tint = costMet ? Color.yellow : Color.red;
										buyButtonPrice.SetTint(costText.Tint);

										if (!requirementsMet) {
												addChild(requirementsTextShadow);
												addChild(requirementsText);

												requirementsText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_requires_level") + " " + upgradeDef.RequiredLevel, requirementsFont, "left");
												requirementsTextShadow.SetText(requirementsText.GetText(), requirementsFont, "left");
												textHeight += requirementsText.TextHeight;
										}
								} else if (activeFormationAbility == null && upgradeDef.EffectDef.BaseEffectKeyParams.OriginalEffectKey == "unlock_formation_ability") {
								}

								// The effect text must be set here before its height is added on
								// the next line.
								UpdateDescriptionText();

								textHeight += effectText.TextHeight;
								descriptionText.SetText(upgradeDef.Description, descriptionFont);
								descriptionTextShadow.SetText(descriptionText.GetText(), descriptionFont);

								// Unpurchased upgrades get a tighter limit (280) than purchased
								// ones (380), since Layout makes the box shorter while the buy
								// button shows. A description past the limit is re-set once in the
								// smaller font, with no further check.
								if (upgradeDef.IsPurchased && textHeight + descriptionText.TextHeight > MAX_TEXTBOX_HEIGHT) {
										// shrink the font and try again
										descriptionText.SetText(upgradeDef.Description, smallDescriptionFont);
										descriptionTextShadow.SetText(descriptionText.GetText(), smallDescriptionFont);
								} else if (!upgradeDef.IsPurchased && textHeight + descriptionText.TextHeight > 280f) {
										descriptionText.SetText(upgradeDef.Description, smallDescriptionFont);
										descriptionTextShadow.SetText(descriptionText.GetText(), smallDescriptionFont);
								}

								if (upgradeDef.IsPurchased) {
										// Purchased upgrades show no buy button.
										removeChild(buyButtonHolder);
								}

								Layout(layoutWidth, layoutHeight);
						}
				}

				private void UpdateDescriptionText() {
						// All three must be set. Otherwise the previous effect text stays as it
						// was.
						if (controller != null && hero != null && upgradeDef != null) {
								string desc = upgradeDef.EffectDef.GetEffectDescription(controller, upgradeDef, hero);

								effectText.SetText(desc, effectFont);
								effectTextShadow.SetText(desc, effectFont);
						}
				}

				private void FormationAbilityUpdated(Effect ability) {
						UpdateDescriptionText();
				}

				public void UpdateBuyButtonState(double gold) {
						UpdateDetails(gold);
				}

				public void SetUpgradeIconBackground() {
						// Stops the icon background clip on frame 2.
						upgradeBG.gotoAndStop(2);
				}

				/// <summary>
				/// Positions everything from the current text heights, so the texts must be set
				/// first. UpdateDetails calls this as its last step.
				/// </summary>
				public void Layout(int width, int height) {
						float textHeight	= 0;
						float heightNeeded = 0;

						layoutWidth = width;
						layoutHeight = height;

						upgradeDetailsBG.Width = width;
						upgradeDetailsBG.Height = height;

						emptyDescriptionMessage.TextAreaWidth = upgradeDetailsBG.Width;
						emptyDescriptionMessageShadow.TextAreaWidth = upgradeDetailsBG.Width;

						// The icon background sits 2 pixels left of the horizontal middle, so a
						// width of 270 gives X = 133 at Y = 20. The 60-pixel icon then centers on
						// that point at (103, -10), and the details box starts 40 pixels lower, at
						// Y = 60.
						upgradeBG.X = (upgradeDetailsBG.Width / 2f) - 2f;
						upgradeBG.Y = 20;

						upgradeIcon.X = upgradeBG.X - upgradeIcon.MaxWidth / 2;
						upgradeIcon.Y = upgradeBG.Y - upgradeIcon.MaxHeight / 2;

						upgradeDetailsBG.Y = upgradeBG.Y + 40;

						titleText.X = upgradeDetailsBG.X + 5;
						titleText.Y = upgradeDetailsBG.Y + 15;
						titleTextShadow.X = titleText.X + 2;
						titleTextShadow.Y = titleText.Y + 2;

						textHeight += titleText.TextHeight;

						// Rounds the title height to the nearest 10, with halves going up: 27
						// gives 30, 25 gives 30 and 24 gives 20. The description starts that
						// distance plus 10 below the title.
						int roundedHeight = (int) Math.Round(titleText.TextHeight / 10f, MidpointRounding.AwayFromZero) * 10;

						descriptionText.X = titleText.X;
						descriptionText.Y = titleText.Y + roundedHeight + 10;

						descriptionTextShadow.X = descriptionText.X + 2;
						descriptionTextShadow.Y = descriptionText.Y + 2;

						textHeight += descriptionText.TextHeight + 10;

						costText.X = titleText.X;
						costText.Y = descriptionText.Y + descriptionText.TextHeight + 5;

						// The cost line adds to the offset only while the upgrade is unpurchased,
						// and the requirement line only while the level requirement is unmet. Both
						// texts are still positioned either way.
						if (upgradeDef != null && !upgradeDef.IsPurchased) {
								textHeight += costText.TextHeight;
						}

						costTextShadow.X = costText.X + 2;
						costTextShadow.Y = costText.Y + 2;

						requirementsText.X = titleText.X;
						requirementsText.Y = costText.Y + costText.TextHeight;

						requirementsTextShadow.X = requirementsText.X + 2;
						requirementsTextShadow.Y = requirementsText.Y + 2;

						if (!requirementsMet) {
								textHeight += requirementsText.TextHeight;
						}

						effectText.X = titleText.X;
						// The effect text goes below everything counted in textHeight (title,
						// description plus 10, then cost and requirement when shown), with another
						// 10 pixels of gap.
						effectText.Y = titleText.Y + textHeight + 10;

						effectTextShadow.X = effectText.X + 2;
						effectTextShadow.Y = effectText.Y + 2;

						heightNeeded = titleText.TextHeight + descriptionText.TextHeight + effectText.TextHeight + costText.TextHeight + requirementsText.TextHeight + 20;

						// The box height is fixed rather than measured: 380 when purchased,
						// otherwise 380 minus the button height minus 5, which is 300 with the
						// 75-pixel button.
						upgradeDetailsBG.Height = upgradeDef != null && upgradeDef.IsPurchased? MAX_TEXTBOX_HEIGHT : MAX_TEXTBOX_HEIGHT - buyButton.Height - 5;

						// The button is centered on the holder's origin so that scaling the holder
						// keeps it in place.
						buyButton.X = -buyButton.Width / 2f;
						buyButton.Y = -buyButton.Height / 2f;

						// The price is centered, then shifted left by half the coin width plus 3,
						// and the coin goes after it. With a 60-wide price and a 20-wide coin,
						// price X = -43 and coin X = -43 + 10 + 60 + 3 = 30.
						buyButtonPrice.X = -(buyButtonPrice.TextWidth / 2f) - buyButtonCoinIcon.Width / 2f - 3;
						buyButtonPrice.Y = -buyButtonPrice.TextHeight / 2f + 10;

						buyButtonHeader.X = -buyButtonHeader.TextWidth / 2f;

						buyButtonHeader.Y = -buyButtonHeader.TextHeight / 2f - 19;

						buyButtonHeaderShadow.X = buyButtonHeader.X + 2;
						buyButtonHeaderShadow.Y = buyButtonHeader.Y + 2;

						buyButtonPriceShadow.X = buyButtonPrice.X + 2;
						buyButtonPriceShadow.Y = buyButtonPrice.Y + 2;

						buyButtonCoinIcon.X = buyButtonPrice.X + buyButtonCoinIcon.Width / 2f + buyButtonPrice.TextWidth + 3f;
						buyButtonCoinIcon.Y = buyButtonPrice.Y + buyButtonPrice.TextHeight / 2f;

						// The holder offsets cancel the button's centering: the button's top edge
						// lands 10 pixels below the box, and its left edge at (width - 165) / 2.
						// With a width of 270 the holder sits at X = 52.5 + 82.5 = 135, the center
						// of the box.
						buyButtonHolder.Y = upgradeDetailsBG.Y + upgradeDetailsBG.Height + 10 - buyButton.Y;
						buyButtonHolder.X = ((upgradeDetailsBG.Width - buyButton.Width) / 2f) - buyButton.X;
				}
		}
}
