/*
 * Shows the details of one adventure: title, description, rows of requirements, objectives and
 * restrictions, rewards, a formation preview, and either a start button or a status message in its
 * place. The constructor builds the child tree once. Init refills it for an adventure and ends
 * with Layout, which stacks the children from the top using measured text heights. In top-bar mode
 * the panel keeps its background and shows a "View Campaign Map" button; otherwise the background
 * is removed and the button area reflects the adventure's state. Clicks reach OnStart, and on
 * console a gamepad ConsoleButton takes the start button's place and position, so SetupButton
 * belongs after Init.
 */
namespace CrusadersGame.Dialogs.CampaignSelect
{
    using System;
    using System.Collections.Generic;

    using CrusadersGame.Defs;
    using CrusadersGame.GameScreen.UIComponents;
    using CrusadersGame.GameUtils;
    using CrusadersGame.User;

    using UnityEngine;

    using UnityGameEngine.Display;
    using UnityGameEngine.Dialogs;
    using UnityGameEngine.GamePad;

    public class CampaignObjectiveDetailsPanel : Drawable
    {
        /// <summary>
        /// Invoked by StartClicked; a click does nothing while this is null. SetupButton replaces
        /// it.
        /// </summary>
        public Action OnStart;

        /// <summary>
        /// Set by Init. In top-bar mode Layout can increase CurrentHeight, so read the final size
        /// after Init.
        /// </summary>
        public int CurrentWidth;

        public int CurrentHeight;

        /// <summary>
        /// Fixed size that Layout gives startButton. It is also used to place the icon, the texts
        /// and the event cost inside the button.
        /// </summary>
        private readonly int ButtonWidth = 200;

        private readonly int ButtonHeight = 70;

        private AdventureDef AdventureDef;

        /// <summary>
        /// Chooses between the two modes of Init and Layout and decides whether SetupButton changes
        /// the button caption.
        /// </summary>
        private bool fromTopBar;

        Drawable background = new Drawable("BGThick");

        GenericDialogBackground.FlairContainer backgroundFlair = new GenericDialogBackground.FlairContainer();

        Drawable backgroundGradient = new Drawable();

        DropShadowText title = new DropShadowText();

        Drawable titleFlair = new Drawable("DivineFavorGainBackground");

        DropShadowText description = new DropShadowText();

        UnderTitledPanel requirementsPanel = new UnderTitledPanel();

        UnderTitledPanel restrictionsPanel = new UnderTitledPanel();

        UnderTitledPanel objectivesPanel = new UnderTitledPanel();

        UnderTitledPanel rewardsPanel = new UnderTitledPanel();

        UnderTitledPanel formationPanel = new UnderTitledPanel();

        CampaignFormationBox formation = new CampaignFormationBox();

        ObjectiveRewardItem rewardItem = new ObjectiveRewardItem();

        ObjectiveRewardItem rewardItem2 = new ObjectiveRewardItem();

        /// <summary>
        /// Status message shown instead of the start button, such as locked, already completed or
        /// current adventure.
        /// </summary>
        Drawable buttonReplacementText = new Drawable();

        DrawableButton startButton = new DrawableButton("Button_SimpleBlue");

        ConsoleButton consoleStartButton = new ConsoleButton();

        Drawable startButtonIcon = new Drawable("Icon_PaperMap");

        DropShadowText startButtonText = new DropShadowText();

        /// <summary>
        /// The cost text and the token icon are shown on the button only for event adventures.
        /// SetUpStartButton adds them, and Layout stacks the icon above the cost.
        /// </summary>
        DropShadowText startButtonEventCost = new DropShadowText();

        UniformScaledGraphic startButtonEventIcon = new UniformScaledGraphic(32, 32);

        /// <summary>
        /// Added by SetUpStartButton when the user can't pay the event cost. Init detaches it at
        /// the start of each call.
        /// </summary>
        Drawable notEnoughEventTokensText = new Drawable();

        /// <summary>
        /// Content for the tooltip on the rewards panel. Init rebuilds it with the campaign's reset
        /// currency name.
        /// </summary>
        private ToolTipData data = new ToolTipData(null);
        private ColoredGameToolTip tooltipForDivineFavor = new ColoredGameToolTip();

        /// <summary>
        /// Vertical gap between stacked panels. In top-bar mode Layout also keeps the button at
        /// least twice this far from the bottom.
        /// </summary>
        private float padding = 10f;

        public CampaignObjectiveDetailsPanel()
        {
            // Placeholder rows only. SetPanelInformation clears and refills all three panels on
            // every Init.
            requirementsPanel.AddRow("No Requirements");
            restrictionsPanel.AddRow("No objectives");
            objectivesPanel.AddRow("No Restrictions");

            requirementsPanel.Init("REQUIREMENTS", "Tiamat10", "Tiamat12");
            restrictionsPanel.Init("RESTRICTIONS", "Tiamat10", "Tiamat12");
            objectivesPanel.Init("OBJECTIVES", "Tiamat10", "Tiamat12");
            // The rewards and formation panels get no rows; their content is the reward items and
            // the formation box, which Layout places over them.
            rewardsPanel.Init("REWARDS", "Tiamat10", "Verdana14");
            formationPanel.Init("FORMATION", "Tiamat10", "Verdana14");

            startButton.UseDropShadow = true;
            startButton.DropShadowTint = UIConstants.ButtonColors.BlueShadow;

            startButton.MatchTextSize = false;

            this.startButton.OnClick = StartClicked;

            this.startButtonText.SetText("Start Objective", "Tiamat20", "left", 1.0f);

            this.rewardItem.MouseEnabled = false;
            this.rewardItem.MouseChildren = false;
            this.rewardItem2.MouseEnabled = false;
            this.rewardItem2.MouseChildren = false;

            // The tooltip follows the pointer over the rewards panel background, not over the
            // reward items, whose mouse input is turned off above.
            this.rewardsPanel.Background.Events.MouseEnter +=
                delegate(Drawable d)
                {
                    this.ShowTooltip();
                };
            this.rewardsPanel.Background.Events.MouseExit +=
                delegate(Drawable d)
                {
                    this.RemoveTooltip();
                };

            this.background.NineRect = Drawable.DefaultNineRect;
            this.backgroundFlair.Init();

            data.BuildFromDescription("The amount of Divine Favor earned is based on the amount of gold obtained while on the adventure");

            this.buttonReplacementText.TextAreaHeight = 40;
            this.buttonReplacementText.TextAreaWidth = 300;
            this.buttonReplacementText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_select_dialog_info_box_complete"), "Tiamat26", "left", 1.0f);
            this.titleFlair.Tint = UIConstants.GlowTints.DivineFavor;
            this.titleFlair.ScaleX = this.titleFlair.ScaleY = 1.25f;

            this.startButton.MatchTextSize = false;

            startButtonIcon.MouseEnabled = false;

            // Init re-inserts the three background layers at index 0, so they return to the front
            // of this order.
            this.addChild(background);
            this.addChild(backgroundGradient);
            this.addChild(backgroundFlair);
            this.addChild(titleFlair);
            this.addChild(title);
            this.addChild(description);
            this.addChild(objectivesPanel);
            this.addChild(requirementsPanel);
            this.addChild(restrictionsPanel);
            this.addChild(rewardsPanel);
            this.addChild(formationPanel);
            this.addChild(rewardItem);
            this.addChild(rewardItem2);
            this.addChild(formation);
            this.addChild(buttonReplacementText);
            this.addChild(startButton);
            this.startButton.addChild(startButtonIcon);

            // On console the mouse button is swapped for a gamepad A-button control, and the
            // panels are re-initialised with larger title and row fonts.
            if (GameSettings.IsConsole)
            {
                this.removeChild(this.startButton);
                requirementsPanel.Init("REQUIREMENTS", "Tiamat14", "Tiamat16");
                restrictionsPanel.Init("RESTRICTIONS", "Tiamat14", "Tiamat16");
                objectivesPanel.Init("OBJECTIVES", "Tiamat14", "Tiamat16");
                rewardsPanel.Init("REWARDS", "Tiamat14", "Verdana14");
                formationPanel.Init("FORMATION", "Tiamat14", "Verdana14");
                this.consoleStartButton.Init(new ConsoleButtonData(GamepadButton.A, "$Start Objective", "Tiamat26"));
                this.addChild(consoleStartButton);
            }

            this.isGamepadTraversible = true;
        }

        public DrawableButton StartButton
        {
            get
            {
                return this.startButton;
            }
        }

        private void ShowTooltip()
        {
            // Init runs on every hover, so the tooltip uses the text most recently rebuilt by this
            // panel's Init.
            this.tooltipForDivineFavor.Init(data);

            // The tooltip is centred horizontally on the rewards panel and anchored at its top
            // edge, above it.
            int x = (int)(rewardsPanel.ScreenX + rewardsPanel.Width / 2.0f);

            this.tooltipForDivineFavor.Show(DialogManager.Instance.GetUILayer(), x, this.rewardsPanel.ScreenY, ColoredGameToolTip.Position.Above);
        }

        private void RemoveTooltip()
        {
            this.tooltipForDivineFavor.Hide();
        }

        public void StartClicked()
        {
            if (OnStart != null)
                OnStart();
        }

        public void Init(AdventureDef AdventureDef, bool fromTopBar, bool showObjectiveAlreadyActiveWarning = false, int width = 390, int height = 450, List<CampaignDef> campaignsForRequirements = null)
        {
            this.AdventureDef = AdventureDef;
            this.fromTopBar = fromTopBar;

            data.BuildFromDescription("The amount of " + this.AdventureDef.CampaignDef.ResetCurrency.Name + " earned is based on the amount of gold obtained while on the adventure");

            this.CurrentWidth = width;
            this.CurrentHeight = height;

            background.Width = width;
            background.Height = height;

            // In top-bar mode the requirements panel is detached. Layout checks HasParent and
            // moves the objectives panel up into its place.
            if (this.fromTopBar)
            {
                this.removeChild(this.requirementsPanel);
            }
            else
            {
                this.addChild(this.requirementsPanel);
            }


            SetRewards(AdventureDef);

            // Fit limits: the title may be 105 px tall and the description 45 px. See
            // SetAndFitText.
            this.SetAndFitText(title, AdventureDef.Name, 105, "Tiamat36");

            this.SetAndFitText(description, AdventureDef.Description, 45, "Tiamat16");

            // Width 55 gives the formation box a scale of 55 / 70.
            this.formation.Init(AdventureDef.GetGameRules(), 55);

            // Everything that can occupy the button area is detached first, and the branches below
            // re-add only what applies, so repeated Init calls leave no stale button or message.
            buttonReplacementText.RemoveFromParent();
            startButton.RemoveFromParent();
            this.consoleStartButton.RemoveFromParent();
            this.notEnoughEventTokensText.RemoveFromParent();
            // The first matching case wins: current adventure, locked, completed and not
            // repeatable, startable, already completed, or blocked by another active adventure.
            // For example, an adventure that is both current and locked shows the
            // current-adventure message.
            if (!this.fromTopBar)
            {
                removeChild(background);
                removeChild(backgroundFlair);
                removeChild(backgroundGradient);
                startButtonIcon.RemoveFromParent();
                startButtonText.RemoveFromParent();
                if (CrusadersGame.User.UserData.Instance.ObjectiveHandler.CurrentAdventure != null && CrusadersGame.User.UserData.Instance.ObjectiveHandler.CurrentAdventure.ID == AdventureDef.ID)
                {
                    buttonReplacementText.SetText("This is your current adventure!", "Tiamat16", "center", 1.0f);
                    this.addChild(buttonReplacementText);
                }
                else if (this.AdventureDef.Locked)
                {
                    buttonReplacementText.SetText("Adventure Locked", "Tiamat16", "center", 1.0f);
                    this.addChild(buttonReplacementText);
                }
                else if (!this.AdventureDef.Repeatable && this.AdventureDef.PreviouslyCompleted)
                {
                    buttonReplacementText.SetText("You have already completed this adventure", "Tiamat16", "center", 1.0f);
                    this.addChild(buttonReplacementText);
                }
                else if (CrusadersGame.User.UserData.Instance.ObjectiveHandler.CurrentAdventure == null)
                {
                    // A status of NONE means the objective isn't complete yet, so the start button
                    // is offered.
                    if (this.AdventureDef.ObjectiveStatus.Complete == CampaignObjectiveStatus.NONE)
                    {
                        this.addChild(startButton);
                        if (GameSettings.IsConsole)
                        {
                            this.removeChild(this.startButton);
                            this.addChild(this.consoleStartButton);
                        }
                        SetUpStartButton(AdventureDef);
                    }
                    else
                    {
                        buttonReplacementText.SetText("Completed!", "Tiamat26", "center", 1.0f);
                        this.addChild(buttonReplacementText);
                    }
                }
                else
                {
                    buttonReplacementText.SetText("Please complete your current adventure to do this one!", "Tiamat16", "center", 1.0f);
                    this.addChild(buttonReplacementText);
                }
            }
            else
            {
                // Inserting at index 0 in reverse restores the constructor's back-to-front order:
                // background, then gradient, then flair.
                this.addChildAt(backgroundFlair, 0);
                this.addChildAt(backgroundGradient, 0);
                this.addChildAt(background, 0);

                startButton.addChild(startButtonIcon);
                // The button's own caption is emptied, and startButtonText is drawn beside the
                // icon instead. With button width 200 the text area is 175 px minus the icon
                // width.
                startButton.SetButtonText("", "Tiamat14", "left", 1.0f);
                startButtonText.TextAreaWidth = ButtonWidth - startButtonIcon.Width - 25.0f;
                startButtonText.SetText("View Campaign Map", "Tiamat16", "center", 1.0f);
                startButton.addChild(startButtonText);
                if (GameSettings.IsConsole)
                {
                    removeChild(backgroundFlair);
                }
            }

            // This runs after the branches, so the larger console font applies to whichever status
            // message was chosen, keeping its text and alignment.
            if (GameSettings.IsConsole)
            {
                this.SetAndFitText(description, description.GetText(), 45, "Tiamat20");
                this.buttonReplacementText.SetText(this.buttonReplacementText.GetText(), "Tiamat20", this.buttonReplacementText.GetAlignment(), 1.0f);
            }

            // The panels are filled before Layout because Layout stacks them by their heights.
            this.SetPanelInformation(AdventureDef, campaignsForRequirements);
            Layout(CurrentWidth, CurrentHeight);
        }

        private void SetPanelInformation(AdventureDef AdventureDef, List<CampaignDef> campaignsForRequirements)
        {
            // do requirements
            this.requirementsPanel.ClearRows();
            this.objectivesPanel.ClearRows();
            this.restrictionsPanel.ClearRows();

            UnderTitledPanel.IconType iconType;
            // With a campaign list there is one row per requirement, ticked or crossed by its
            // flag; an empty result shows a single ticked "No Requirements".
            if (campaignsForRequirements != null)
            {
                var requirements = AdventureDef.GetRequirements(campaignsForRequirements);
                if (requirements.Count > 0)
                {
                    foreach (var requirementPair in requirements)
                    {
                        iconType = requirementPair.Value ? UnderTitledPanel.IconType.Complete : UnderTitledPanel.IconType.Incomplete;
                        this.requirementsPanel.AddRow(requirementPair.Key, iconType);
                    }
                }
                else
                {
                    this.requirementsPanel.AddRow("No Requirements", UnderTitledPanel.IconType.Complete);
                }
            }
            else
            {
                // && binds tighter than ||: the row is ticked when the requirements are met and
                // the adventure is unlocked, or when it was completed before outside free play.
                // Example: a locked adventure completed before, not free play, shows Complete.
                iconType = AdventureDef.CheckRequirements() && !AdventureDef.Locked || (AdventureDef.PreviouslyCompleted && !AdventureDef.IsFreePlay) ?
                    UnderTitledPanel.IconType.Complete : UnderTitledPanel.IconType.Incomplete;
                this.requirementsPanel.AddRow(AdventureDef.RequirementsText, iconType);
            }

            // do objectives
            iconType = AdventureDef.ObjectiveStatus.Complete > CampaignObjectiveStatus.NONE ? UnderTitledPanel.IconType.Complete : UnderTitledPanel.IconType.Pending;
            this.objectivesPanel.AddRow(AdventureDef.ObjectivesText, iconType);

            // do restrictions
            iconType = UnderTitledPanel.IconType.Bullet;
            // RestrictionsText must not be null, since Equals is called on it.
            string restrictionText = AdventureDef.RestrictionsText;
            if (restrictionText.Equals(string.Empty))
            {
                restrictionText = "No restrictions";
            }
            this.restrictionsPanel.AddRow(restrictionText, iconType);
        }

        /// <summary>
        /// Fits text in up to three tries, each with a wider area and a smaller scale: 80% at 0.9,
        /// 85% at 0.82 and 90% at 0.77 of CurrentWidth. It stops once TextHeight is within the
        /// limit, and the third try is kept even if the text is still taller. Example: CurrentWidth
        /// 390 gives areas of 312, 331.5 and 351 px. CurrentWidth must be set before this runs.
        /// </summary>
        private void SetAndFitText(DropShadowText text, string content, float limit, string font)
        {
            text.TextAreaWidth = CurrentWidth * 0.8f;
            text.SetText(content, font, "center", 0.9f);
            if (text.TextHeight > limit)
            {
                text.TextAreaWidth = CurrentWidth * 0.85f;
                text.SetText(content, font, "center", 0.82f);
            }
            if (text.TextHeight > limit)
            {
                text.TextAreaWidth = CurrentWidth * 0.9f;
                text.SetText(content, font, "center", 0.77f);
            }
        }

        public void SetupButton(string text, string font, int width, int height, Action OnClick)
        {
            // startButton is re-added even if Init chose a status message, so callers control when
            // a button appears.
            this.addChild(startButton);

            // In top-bar mode the caption stays empty, because startButtonText shows the label
            // there.
            if (!this.fromTopBar)
            {
                this.startButton.SetButtonText(text, font, "left", 1.0f);
            }

            this.OnStart = OnClick;

            if (GameSettings.IsConsole)
            {
                this.removeChild(this.startButton);
                this.addChild(this.consoleStartButton);
                if (this.fromTopBar)
                {
                    this.consoleStartButton.Init(new ConsoleButtonData(GamepadButton.Y, "$View Campaign Map", "Tiamat26"));
                    // Centred on startButton's X as placed by Layout, which is why this call comes
                    // after Init.
                    this.consoleStartButton.X = this.startButton.X + (this.startButton.Width  - this.consoleStartButton.Width) / 2;
                }
            }
        }

        private void SetUpStartButton(AdventureDef adventureDef)
        {
            this.startButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_select_dialog_info_box_start_button"), "Tiamat18", "left", 1.0f);
            this.startButton.Enabled = true;
            if (GameSettings.IsConsole)
            {
                this.consoleStartButton.Enabled = true;
            }

            // The event parts are detached first, so an adventure without an event shows only the
            // caption set above.
            startButtonText.RemoveFromParent();
            startButtonEventCost.RemoveFromParent();
            startButtonEventIcon.RemoveFromParent();
            // An EventID of null or 0 means no event. For an event, EventTokenCost must have a
            // value.
            if (AdventureDef.EventID.HasValue && AdventureDef.EventID.Value != 0)
            {
                startButton.SetButtonText("", "Tiamat14", "left", 1.0f);
                startButtonEventCost.SetText("x" + AdventureDef.EventTokenCost.Value, "Tiamat12", "left", 1.0f);
                SpecialEvent.SpecialEventHandler specialEvent = CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(AdventureDef.EventID.Value);
                startButtonEventIcon.SetGraphicByID(specialEvent.EventToken.GraphicID);

                // When the cost can't be paid, the button is disabled, its contents are tinted
                // gray and a shortfall message is added. Layout places that message just below the
                // button.
                bool satisfiesCosts = adventureDef.UserSatisfiesCosts();
                Color color = satisfiesCosts ? Color.white : Color.gray;
                this.startButton.Enabled = satisfiesCosts;
                if (GameSettings.IsConsole)
                {
                    this.consoleStartButton.Enabled = satisfiesCosts;
                }
                this.startButtonText.Tint = color;
                this.startButtonEventCost.Tint = color;
                this.startButtonEventIcon.Tint = color;
                if (!satisfiesCosts)
                {
                    addChild(notEnoughEventTokensText);
                    this.notEnoughEventTokensText.SetText("You need more " + specialEvent.EventToken.NamePlural + " to start this event", "Verdana12", "left", 1.0f);
                }

                this.startButton.addChild(startButtonText);
                this.startButton.addChild(startButtonEventCost);
                this.startButton.addChild(startButtonEventIcon);
            }
        }

        /// <summary>
        /// Reward items are detached first and re-added only for zero, one or two rewards. An
        /// adventure completed before uses its repeat rewards.
        /// </summary>
        private void SetRewards(AdventureDef AdventureDef)
        {
            this.removeChild(rewardItem);
            this.removeChild(rewardItem2);

            List<AdventureRewardData> rewards;
            if (AdventureDef.PreviouslyCompleted)
                rewards = AdventureDef.RepeatRewards;
            else
                rewards = AdventureDef.FirstRewards;

            // With no listed rewards a single item is shown, built from the campaign. With one
            // reward, a campaign item is shown next to it.
            if (rewards.Count == 0)
            {
                addChild(rewardItem);
                this.rewardItem.Init(AdventureDef.CampaignDef, true);
            }
            else if (rewards.Count == 1)
            {
                addChild(rewardItem);
                addChild(rewardItem2);
                this.rewardItem.Init(rewards[0], false);
                this.rewardItem2.Init(AdventureDef.CampaignDef, false);
            }
            else if (rewards.Count == 2)
            {
                addChild(rewardItem);
                addChild(rewardItem2);
                this.rewardItem.Init(rewards[0], false);
                this.rewardItem2.Init(rewards[1], false);
            }
        }

        private void Layout(int width, int height)
        {
            // The flair corners reach 9 px past each side of the background, and the bottom
            // corners sit 31 px above its bottom edge.
            this.backgroundFlair.TopLeft.X = this.backgroundFlair.BottomLeft.X = -9.0f;
            this.backgroundFlair.TopRight.X = this.backgroundFlair.BottomRight.X = background.Width + 9.0f;
            this.backgroundFlair.TopLeft.Y = this.backgroundFlair.TopRight.Y = 0;
            this.backgroundFlair.BottomLeft.Y = this.backgroundFlair.BottomRight.Y = background.Height - 31.0f;

            // title
            float titleWidth = titleFlair.Width + 2.0f;
            titleFlair.X = (width - titleWidth) / 2.0f;
            titleFlair.Y = 5.0f;

            title.X = (width - title.TextAreaWidth) / 2.0f;
            title.Y = titleFlair.Y + (titleFlair.Height - title.TextHeight) / 2.0f;
            if (title.Y < 4.0f)
            {
                title.Y = 4.0f;
            }

            description.X = (width - description.TextAreaWidth) / 2.0f;
            // The description starts 5 px below whichever ends lower, the title text or the flair.
            description.Y = Math.Max(title.Y + title.TextHeight, titleFlair.Y + titleFlair.Height) + 5.0f;

            // The panels take 90% of the width and are centred. Example: 390 gives 351 px with an
            // offset of 19.
            int panelWidth = (int)(this.CurrentWidth * 0.9f);
            int panelOffset = (this.CurrentWidth - panelWidth) / 2;

            // The content area starts at least 150 px down. The gradient box fills the rest, inset
            // 5 px, going from the tint at alpha 0.12 to the same tint at alpha 0.
            float topHeight = Math.Max(150, description.Y + description.TextHeight);
            Color gradientColor = UIConstants.GlowTints.DivineFavor;
            gradientColor.a = 0.12f;
            backgroundGradient.GetSprite().SetAsBox(width - 10, height - (int)topHeight - 6, gradientColor, new Color(gradientColor.r, gradientColor.g, gradientColor.b, 0.0f));
            backgroundGradient.X = 5.0f;
            backgroundGradient.Y = topHeight;

            this.requirementsPanel.X = panelOffset;
            this.requirementsPanel.Y = topHeight + padding;
            this.requirementsPanel.Layout(panelWidth, -1);

            this.objectivesPanel.X = panelOffset;
            if (this.requirementsPanel.HasParent)
            {
                this.objectivesPanel.Y = this.requirementsPanel.Y + this.requirementsPanel.Height + padding;
            }
            else
            {
                this.objectivesPanel.Y = this.requirementsPanel.Y;
            }
            this.objectivesPanel.Layout(panelWidth, -1);

            this.restrictionsPanel.X = panelOffset;
            this.restrictionsPanel.Y = this.objectivesPanel.Y + this.objectivesPanel.Height + padding;
            this.restrictionsPanel.Layout(panelWidth, -1);

            // The rewards and formation panels share one height: the larger title MinHeight, plus
            // the tallest content, plus padding. rewardItem2 counts only while it is a child.
            int panelHeight = Math.Max(this.rewardsPanel.MinHeight, this.formationPanel.MinHeight);
            int dragonItemHeight = GetMaxOfThreeConditional(this.contains(rewardItem2), (int)this.rewardItem.Height, (int)this.formation.Height, (int)this.rewardItem2.Height);
            float gap = 5.0f;

            this.rewardsPanel.X = panelOffset;
            this.rewardsPanel.Y = this.restrictionsPanel.Y + this.restrictionsPanel.Height + padding;
            // Rewards take 67% of the panel width, and formation gets the rest minus the gap.
            // Example: 351 gives rewards 235 and formation 111.
            int rewardsWidth = (int)(panelWidth * 0.67f);
            this.rewardsPanel.Layout(rewardsWidth, panelHeight + dragonItemHeight + (int)padding);

            // A single item is centred (spare width / 2). With two items, the left edges sit at
            // one quarter and three quarters of the spare width.
            rewardItem.X = this.rewardsPanel.X + (this.rewardsPanel.Width - rewardItem.Width) / (this.contains(rewardItem2) ? 4 : 2);
            // Items are centred vertically in the panel area above its title, which
            // UnderTitledPanel places at the bottom.
            rewardItem.Y = this.rewardsPanel.Y + (this.rewardsPanel.Height - rewardsPanel.MinHeight - rewardItem.Height) / 2.0f;

            this.rewardItem2.X = this.rewardsPanel.X + (this.rewardsPanel.Width - this.rewardItem2.Width) * 3 / 4;
            this.rewardItem2.Y = this.rewardsPanel.Y + (this.rewardsPanel.Height - rewardsPanel.MinHeight - this.rewardItem2.Height) / 2.0f;

            this.formationPanel.X = this.rewardsPanel.X + this.rewardsPanel.Width + gap;
            this.formationPanel.Y = this.rewardsPanel.Y;
            int formationWidth = (int)(panelWidth - rewardsWidth - gap);
            this.formationPanel.Layout(formationWidth, panelHeight + dragonItemHeight + (int)padding);

            // Centred using the formation box's scaled size.
            this.formation.X = this.formationPanel.X + ((formationWidth - this.formation.ActualWidth) / 2.0f);
            this.formation.Y = this.formationPanel.Y + ((this.formationPanel.Height - this.formationPanel.MinHeight - this.formation.ActualHeight) / 2.0f);

            float bottomHeight = this.rewardsPanel.Y + this.rewardsPanel.Height;
            this.startButton.SetWidth(this.ButtonWidth);
            this.startButton.SetHeight(this.ButtonHeight);
            this.startButton.X = (width - ButtonWidth) / 2;
            // The button is centred vertically between the bottom of the rewards panel and
            // CurrentHeight.
            this.startButton.Y = bottomHeight + (CurrentHeight - bottomHeight - this.ButtonHeight) / 2.0f;
            // In top-bar mode, if the button ends within 2 * padding (20 px) of the bottom, the
            // panel grows by twice the overflow, rounded up, since the centred button moves down by
            // half the growth, and the layout runs again with the new height, which re-checks this
            // condition.
            if (fromTopBar && this.startButton.Y + this.ButtonHeight > this.CurrentHeight - 2.0f * this.padding)
            {
                this.CurrentHeight += (int)Math.Ceiling(2.0f * (this.startButton.Y + this.ButtonHeight - (this.CurrentHeight - 2.0f * this.padding)));
                this.background.Height = this.CurrentHeight;
                this.Layout(this.CurrentWidth, this.CurrentHeight);
            }

            // The status message is centred in the same space below the rewards panel.
            this.buttonReplacementText.X = (width - this.buttonReplacementText.TextAreaWidth) / 2.0f;
            this.buttonReplacementText.Y = bottomHeight + (CurrentHeight - bottomHeight - this.buttonReplacementText.TextHeight) / 2.0f;

            // The icon sits 15 px inside the button and is centred vertically. The text follows
            // the icon, or starts 9 px in when the icon is detached.
            startButtonIcon.X = 15;
            startButtonIcon.Y = (ButtonHeight - startButtonIcon.Height) / 2;

            if (startButtonIcon.HasParent)
            {
                startButtonText.X = startButtonIcon.X + startButtonIcon.Width;
            }
            else
            {
                startButtonText.X = 9;
            }
            startButtonText.Y = (ButtonHeight - startButtonText.TextHeight) / 2;

            // The event column is as wide as the wider of the cost text and the icon, and starts 7
            // px after the label. The icon and the cost below it are centred in that column and,
            // as a pair, vertically on the label.
            int eventWidth = (int)Math.Max(startButtonEventCost.TextWidth, startButtonEventIcon.MaxWidth);
            startButtonEventIcon.X = startButtonText.X + startButtonText.TextWidth + 7 + (eventWidth - startButtonEventIcon.MaxWidth) / 2;
            startButtonEventIcon.Y = startButtonText.Y + (startButtonText.TextHeight - (startButtonEventIcon.MaxHeight + startButtonEventCost.TextHeight)) / 2;
            startButtonEventCost.X = startButtonEventIcon.X + (startButtonEventIcon.MaxWidth - startButtonEventCost.TextWidth) / 2;
            startButtonEventCost.Y = startButtonEventIcon.Y + startButtonEventIcon.MaxHeight;

            notEnoughEventTokensText.X = startButton.X + (ButtonWidth - notEnoughEventTokensText.TextWidth) / 2;
            notEnoughEventTokensText.Y = startButton.Y + ButtonHeight + 3;

            // The console button is centred on the rectangle Layout gave startButton, even though
            // startButton itself is detached on console.
            if (GameSettings.IsConsole)
            {
                this.consoleStartButton.X = this.startButton.X + (this.startButton.Width - this.consoleStartButton.Width) / 2;
                this.consoleStartButton.Y = this.startButton.Y + (this.startButton.Height - this.consoleStartButton.Height) / 2;
            }
        }

        /// <summary>
        /// Returns the larger of a and b, and also takes c into account only when condition is
        /// true. Example: false, 60, 80, 100 gives 80; true gives 100.
        /// </summary>
        private int GetMaxOfThreeConditional(bool condition, int a, int b, int c)
        {
            int maxOfAB = Math.Max(a, b);
            if (condition)
            {
                maxOfAB = Math.Max(maxOfAB, c);
            }
            return maxOfAB;
        }

        /// <summary>
        /// This affects only the console button; startButton's Enabled is left as it was.
        /// </summary>
        public void EnableConsoleButtons(bool enable)
        {
            this.consoleStartButton.Enabled = enable;
        }
    }
}
