/*
 * Builds the top bar's row of icon buttons, each of which opens a dialog, and shows a tooltip
 * while a button is held down. AddMenuItem appends to two parallel lists, menuItems and
 * menuItemIcons, which share indexes. Layout places the enabled buttons left to right and detaches
 * the rest. UpdateObjective drives the prestige button's glow and the soft-reset reminder, using
 * an area-change listener when the reminder has to wait. The Complete Adventure tooltip subscribes
 * to gold and area events so it can rebuild itself while shown, and those subscriptions are
 * dropped when it hides.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox
{
    public class DPSBoxMenu : Drawable
    {
        protected CrusadersGameController controller;
        protected List<DrawableButton> menuItems = new List<DrawableButton>();
        protected List<UniformScaledGraphic> menuItemIcons = new List<UniformScaledGraphic>();
        private DrawableButton storeButton;
        private DrawableButton chestButton;
        private DrawableButton prestigeButton;
        /// <summary>
        /// A single glow instance, bound in AddMenuItem to the button created with addGlow set.
        /// </summary>
        protected ButtonGlowEffect prestigeGlow = new ButtonGlowEffect();
        private ToolTipData toolTipData = new ToolTipData(null);
        private ColoredGameToolTip coloredGameToolTip = new ColoredGameToolTip();
        /// <summary>
        /// True while OnAreaTransition is subscribed to AreaChanged; it prevents both a second
        /// subscription and an immediate reminder while one is pending.
        /// </summary>
        private bool areaListenerAdded = false;
        /// <summary>
        /// Set when prestige is clicked during the glow, so UpdateObjective does not restart the
        /// glow until the objective stops being complete.
        /// </summary>
        private bool prestigeClickedWhileGlowing = false;
        /// <summary>
        /// Button side length from the last Layout call.
        /// </summary>
        private int size;
        /// <summary>
        /// Background of the button whose tooltip is showing; it is cleared on mouse up.
        /// </summary>
        private Drawable clicked;
        /// <summary>
        /// Reset-currency payout last shown in the Complete Adventure tooltip; OnGoldGained
        /// compares new values against it.
        /// </summary>
        private double currentDFCount;
        /// <summary>
        /// Guards the gold and area-completed subscriptions so each is added only once.
        /// </summary>
        private bool compAdvListenersAdded;

        public DPSBoxMenu(CrusadersGameController controller)
        {
            this.controller = controller;
            // The order of these calls sets the left-to-right order of the buttons.
            AddMenuItem("Icon_Settings", OptionsClicked, "Main Menu");
            storeButton = AddMenuItem("Icon_Store", StoreClicked, "Shop");
            AddMenuItem("Icon_Achieve", AchieveClicked, "Achievements");
            AddMenuItem("Icon_Collection", CollectionClicked, "Collections");
            chestButton = AddMenuItem("Icon_Chests", ChestsClicked, "Chests");
            AddMenuItem("Icon_Divine", BlessingsClicked, "Blessings");
            AddMenuItem("Icon_Book", JournalClicked, "Journal");
            prestigeButton = AddMenuItem("Icon_Prestige", PrestigeClicked, "Complete Adventure", true);
            // size is still its default of 0 here, so the buttons start zero-sized until Layout
            // runs with a real height; Layout never reads its width argument.
            Layout(-1, size);
        }

        public void Init(ActiveCampaignData acd)
        {
            // Detaches a pending area listener and clears the flag so UpdateObjective can
            // subscribe again later.
            if (areaListenerAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.AreaChanged -= OnAreaTransition;
                areaListenerAdded = false;
            }
        }

        public UnityGameEngine.Display.DrawableButton ChestOpenButton
        {
            get
            {
                return chestButton;
            }
        }

        public Vector2 ChestButtonPosition
        {
            get
            {
                // Returns the button's centre in screen coordinates, nudged 5 pixels down.
                return new Vector2(this.ScreenX + chestButton.X + chestButton.Width / 2, this.ScreenY + chestButton.Y + chestButton.Height / 2 + 5);
            }
        }

        public UnityGameEngine.Display.DrawableButton StoreButton
        {
            get
            {
                return storeButton;
            }
        }

        public Vector2 StoreButtonPosition
        {
            get
            {
                return new Vector2(this.ScreenX + storeButton.X + storeButton.Width / 2, this.ScreenY + storeButton.Y + storeButton.Height / 2 + 5);
            }
        }

        protected DrawableButton GetButtonFromIcon(string iconName)
        {
            // Relies on menuItems and menuItemIcons sharing indexes. It returns the first match,
            // or null when no icon with a set graphic has that name.
            for (int i = 0; i < menuItemIcons.Count; i++)
            {
                UniformScaledGraphic icon = menuItemIcons[i];
                if (icon.Contents.Graphic != null && icon.Contents.GraphicName == iconName)
                {
                    return menuItems[i];
                }
            }

            return null;
        }

        private void PrestigeClicked()
        {
            // Remembering this click stops the next UpdateObjective call from restarting the glow.
            if (prestigeGlow.IsActive)
            {
                prestigeClickedWhileGlowing = true;
                prestigeGlow.StopGlow();
            }

            CrusadersGame.User.UserData.Instance.ResetHandler.ShowSoftResetWarningDialog();
        }

        private void ChestsClicked()
        {
            GameDialogs.Instance.ShowOpenChestDialog(controller, null);
        }
        
        private void CollectionClicked()
        {
            GameDialogs.Instance.ShowHeroEquipment(controller);
        }

        private void AchieveClicked()
        {
            GameDialogs.Instance.ShowAchievementsDialog(controller, null);
        }

        private void BlessingsClicked()
        {
            GameDialogs.Instance.ShowBlessingsDialog(controller, false, null);
        }

        private void JournalClicked()
        {
            GameDialogs.Instance.ShowJournalDialog(controller);
        }

        public void UpdateObjective(AdventureDef objective)
        {
            // determine prestige banner first
            if (objective.LocalComplete && !objective.IsFreePlay)
            {
                // A completed, non-free-play objective starts the glow once. The reminder then
                // shows immediately if nothing has been killed in this area, or waits for the next
                // area change otherwise. When ForceResetArea has a value, no reminder is set up.
                if (!prestigeGlow.IsActive && !prestigeClickedWhileGlowing)
                {
                    prestigeGlow.StartGlow(1.5f, .0f, .5f);

                    if (!controller.CurrentRules.ForceResetArea.HasValue)
                    {
                        // Both branches check areaListenerAdded, so no immediate reminder appears
                        // while a deferred one is pending.
                        if (controller.Area.MonstersKilledThisArea == 0 && !areaListenerAdded)
                        {
                            // player hasn't killed anything yet
                            GameDialogs.Instance.ShowSoftResetReminderDialog(controller, controller.ActiveCampaignData.AdventureDef, controller.UserData.ResetHandler.ShowSoftResetWarningDialog);
                        }
                        else if(!areaListenerAdded)
                        {
                            // since toggling pop-up on/off doesn't work if player walks back onto their last area (data shared on ACD instance), add area listener
                            controller.ActiveCampaignData.EventDispatcher.AreaChanged += OnAreaTransition;
                            areaListenerAdded = true;
                        }
                    }
                }
            }
            else
            {
                if (prestigeGlow.IsActive)
                {
                    prestigeGlow.StopGlow();
                }

                // Clearing the flag lets the glow start again the next time an objective
                // completes.
                prestigeClickedWhileGlowing = false;
            }
        }

        private void OnAreaTransition(ActiveCampaignData e, AreaLevel data1, bool data2)
        {
            // Fires once: it shows the reminder, then unsubscribes itself and clears the flag.
            GameDialogs.Instance.ShowSoftResetReminderDialog(controller, controller.ActiveCampaignData.AdventureDef, controller.UserData.ResetHandler.ShowSoftResetWarningDialog);
            controller.ActiveCampaignData.EventDispatcher.AreaChanged -= OnAreaTransition;
            areaListenerAdded = false;
        }

        public bool PrestigeEnabled
        {
            set
            {
                // Takes effect on the next Layout, which adds or removes buttons according to
                // Enabled.
                prestigeButton.Enabled = value;
            }
        }

        public void Layout(int width, int height)
        {
            size = height;
            // Example: a height of 40 puts enabled buttons at x 0, 45 and 90; a disabled button is
            // detached and takes no slot.
            int x = 0;
            for (int i = 0; i < menuItems.Count; i++)
            {
                if (menuItems[i].Enabled)
                {
                    addChild(menuItems[i]);
                    menuItems[i].SetWidth(size);
                    menuItems[i].SetHeight(size);
                    menuItems[i].X = x * (size + 5);
                    menuItemIcons[i].X = 2;
                    menuItemIcons[i].Y = 1;
                    // The icon is inset by 2 and 1 and shrunk by 4 so it sits inside the button
                    // frame.
                    menuItemIcons[i].SetSize(size - 4, size - 4);

                    x++;
                }
                else
                {
                    menuItems[i].RemoveFromParent();
                }
            }

            prestigeGlow.Resize();
        }

        private void StoreClicked()
        {
            GameDialogs.Instance.ShowShopDialog(controller.ActiveCampaignData, controller);
            controller.TutorialEvents.FireStoreClicked();
        }
        
        private void CharacterClicked()
        {
        }

        private void OptionsClicked()
        {
            GameDialogs.Instance.ShowMainMenuDialog(controller);
        }

        public DrawableButton AddMenuItem(string itemIcon, Action onClick, string tooltip, bool addGlow = false)
        {
            DrawableButton menuItem = new DrawableButton("Button_SimpleBlue", string.Empty);
            UniformScaledGraphic icon = new UniformScaledGraphic(20, 20);
            icon.SetGraphicByName(itemIcon);
            if (addGlow)
            {
                prestigeGlow.Init(menuItem);
            }
            
            icon.X = 2;
            icon.Y = 1;
            // The icon ignores the mouse, so presses and clicks reach the button beneath it.
            icon.MouseChildren = false;
            icon.MouseEnabled = false;
            menuItem.MinimumClickRegionSize = 40;
            menuItem.addChild(icon);
            menuItem.OnClick = delegate
            {
                onClick();
            };
            // Pressing the background shows the tooltip; this is separate from OnClick, which runs
            // the dialog action.
            menuItem.background.Events.MouseDown += delegate(Drawable e) {
                ShowToolTipAndWaitForMouseUp(e, menuItem, tooltip);
            };
            menuItemIcons.Add(icon);
            menuItems.Add(menuItem);
            return menuItem;
        }
        
        private void ShowToolTipAndWaitForMouseUp(Drawable e, DrawableButton menuItem, string tooltip)
        {
            ShowToolTip(e, menuItem, tooltip);
            clicked = menuItem.background;
            // Subscribes to the global mouse-up; the handler removes itself, so each press shows
            // the tooltip only until its release.
            MouseUpdater.Instance.MouseUp += HideTooltipAndStopMouseUp;
        }

        private void HideTooltipAndStopMouseUp(Vector2 e)
        {
            HideToolTip(clicked);
            clicked = null;
            MouseUpdater.Instance.MouseUp -= HideTooltipAndStopMouseUp;
        }
        
        private void ShowToolTip(Drawable e, DrawableButton menuItem, string tooltip)
        {
            // New data each time, so lines from an earlier tooltip are not carried over.
            toolTipData = new ToolTipData(null);

            // The label chooses the content builder; any label other than these four is shown as
            // plain text.
            if (tooltip.Equals("Chests"))
            {
                toolTipData.BuildFromItemListDescription(GetChestTooltipString());
            }
            else if (tooltip.Equals("Shop"))
            {
                toolTipData.BuildFromItemListDescription(GetShopTooltipString());
            }
            else if (tooltip.Equals("Complete Adventure"))
            {
                toolTipData.BuildFromItemListDescription(GetCompleteAdventureTooltipString(), 150);
                // While this tooltip is shown, gold and area-completed events rebuild it in place.
                AddCompAdvListeners();
            }
            else if (tooltip.Equals("Blessings"))
            {
                toolTipData.BuildFromItemListDescription(GetBlessingsTooltipString());
            }
            else
            {
                toolTipData.BuildFromDescription(tooltip);
            }
            
            coloredGameToolTip.Init(toolTipData);
            coloredGameToolTip.SetBackground("BGThin");
            
            // Anchors at the button's horizontal centre, 10 pixels above its bottom edge, with the
            // tooltip opening downward.
            int toolTipX = menuItem.ScreenX + (int)(0.5f * menuItem.Width);
            int toolTipY = menuItem.ScreenY + (int)menuItem.Height - 10;
            coloredGameToolTip.SetArrow(true, "ToolTip_AboveArrow");
            coloredGameToolTip.Show(DialogManager.Instance.GetUILayer(), toolTipX, toolTipY, ColoredGameToolTip.Position.Below);
            coloredGameToolTip.MouseChildren = false;
            coloredGameToolTip.MouseEnabled = false;
        }

        private void HideToolTip(Drawable e)
        {
            coloredGameToolTip.Hide();
            // Removing the listeners here stops the Complete Adventure tooltip from rebuilding
            // once it is hidden.
            RemoveCompAdvListeners();
        }
        
        private void OnAreaCompleted(ActiveCampaignData e, AreaLevel data)
        {
            // Rebuilds the tooltip when an area completes while the current objective is complete.
            if (e.CurrentObjective.LocalComplete)
            {
                ShowToolTip(null, prestigeButton, "Complete Adventure");
            }
        }

        private void OnGoldGained(ActiveCampaignData e, double data1, bool data2)
        {
            // Rebuilds only when the payout would exceed the last value shown. Each rebuild
            // updates currentDFCount, so gold gains that leave the payout unchanged cause no
            // redraw.
            if (controller.UserData.ResetHandler.CalculateResetCurrency() > currentDFCount)
            {
                ShowToolTip(null, prestigeButton, "Complete Adventure");
            }
        }

        private void AddCompAdvListeners()
        {
            if (!compAdvListenersAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.GoldGained += OnGoldGained;
                controller.ActiveCampaignData.EventDispatcher.AreaCompleted += OnAreaCompleted;
                compAdvListenersAdded = true;
            }
        }

        private void RemoveCompAdvListeners()
        {
            if (compAdvListenersAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.GoldGained -= OnGoldGained;
                controller.ActiveCampaignData.EventDispatcher.AreaCompleted -= OnAreaCompleted;
                compAdvListenersAdded = false;
            }
        }

        private string GetChestTooltipString()
        {
            string tooltipString = "Chests";

            // Each line after the header is a graphic ID and a text joined by "|". Chest types
            // with a count below 1 or no definition are skipped, so counts {1: 3, 2: 0} give the
            // header plus one line.
            foreach (KeyValuePair<int, int> chestPair in controller.UserData.ChestHandler.AllChestCounts)
            {
                int chestType = chestPair.Key;
                int chestCount = chestPair.Value;
                if (chestCount < 1)
                {
                    continue;
                }
                
                ChestTypeDef def = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestType);
                if (def == null)
                {
                    continue;
                }
                
                tooltipString += "\n" + def.GraphicID + "|" + def.ShortName + ": " + UnityGameEngine.Utilities.Utils.FormatBigNumber(chestCount, false);
            }

            return tooltipString;
        }

        private string GetShopTooltipString()
        {
            string tooltipString = "Shop";

            int gems = controller.UserData.RedRubies;
            // A ruby count below 1 is shown as 0.
            if (gems < 1)
            {
                gems = 0;
            }

            tooltipString += "\n557|Gems: " + UnityGameEngine.Utilities.Utils.FormatBigNumber(gems, false);
            
            return tooltipString;
        }

        private string GetBlessingsTooltipString()
        {
            string tooltipString = "Blessings";

            foreach (ResetCurrencyDef def in controller.UserData.ResetCurrencyHandler.ResetCurrencyDefs)
            {
                // Only currencies with an amount above 1 are listed.
                if (def.CurrentAmount > 1)
                {
                    tooltipString += "\n" + def.GraphicID + "|" + def.Name + ": "+ UnityGameEngine.Utilities.Utils.FormatBigNumber(def.CurrentAmount, false);
                }
            }
            
            return tooltipString;
        }

        public string GetCompleteAdventureTooltipString()
        {
            string tooltipString = "Complete Adventure";
            AdventureDef objective = controller.UserData.ObjectiveHandler.CurrentAdventure;
            int resetCurrencyGraphicID = objective.CampaignDef.ResetCurrency.GraphicID;
            string resetCurrencyName = objective.CampaignDef.ResetCurrency.Name;
            
            UserResetHandler.ResetInfo resetInfo = controller.UserData.ResetHandler.GenerateCurrentResetInfo();
            // The shown payout includes the bonus amount.
            double newResetCurrency = resetInfo.ResetCurrency + resetInfo.ResetCurrencyAmountBonus;
            double currentResetCurrency = controller.UserData.CurrentCampaignResetCurrency.CurrentAmount;
            // The divisor is clamped to at least 1 so that zero current currency does not divide
            // by zero. Example: new 50 against current 200 gives 25, shown as "(25% increase)";
            // new 1 against current 500 gives 0.2, truncated to 0, shown as "(< 1% increase)".
            double percentIncrease = 100 * (newResetCurrency / System.Math.Max(1d, currentResetCurrency));
            // Side effect: records the shown payout for OnGoldGained to compare against later.
            currentDFCount = newResetCurrency;
            string percentString = string.Empty;
            if (newResetCurrency == 0)
            {
                percentString = "(0% increase)";
            }
            else if ((int)percentIncrease == 0)
            {
                percentString = "(< 1% increase)";
            }
            else
            {
                percentString = "(" + UnityGameEngine.Utilities.Utils.FormatBigNumber(percentIncrease, true) + "% increase)";
            }
            
            tooltipString += "\n" + resetCurrencyGraphicID + "|" + resetCurrencyName + ": +" + UnityGameEngine.Utilities.Utils.FormatBigNumber(newResetCurrency, false);
            // When the current currency is 0, the percentage is left off.
            tooltipString += currentResetCurrency == 0 ? string.Empty : " " + percentString;

            // Repeatable adventures list their repeat rewards and others their first rewards;
            // rewards appear only once the objective is complete.
            List<AdventureRewardData> rewards = objective.Repeatable ? objective.RepeatRewards : objective.FirstRewards;
            if (objective.LocalComplete)
            {
                foreach (AdventureRewardData rewardData in rewards)
                {
                    tooltipString += "\n" + rewardData.GraphicID + "|" + rewardData.Description;
                    // Crusader rewards show only their description, with no amount.
                    if (rewardData.Type != AdventureRewardData.RewardType.Crusader)
                    {
                        tooltipString += ": +" + UnityGameEngine.Utilities.Utils.FormatBigNumber(rewardData.Amount, false);
                    }
                }
            }
            
            return tooltipString;
        }
    }
}
