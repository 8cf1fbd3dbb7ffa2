/*
 * Shows the end-of-adventure results as a chain of timed stages: the title fades in, the currency
 * counter fades in and counts up, objective rewards are shown if any were earned, the stats panel
 * slides in beside the counter, and last the continue control appears. Each stage starts the next
 * from a completion callback: a tween's OnFinish, or the callback handed to a child's Go, Show or
 * DisplayText. Show resets the children and slide state and restarts the chain. Layout stacks
 * everything vertically and re-applies the slide offset, so a resize after the slide keeps the
 * slid positions.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ResetScreen
{
    public class ResetAdventureCompletePanel : Drawable
    {
        public bool Active;
        public Action OnClose;

        private Drawable adventureCompleteText = new Drawable();

        private ObjectiveBox objectiveBox = new ObjectiveBox();
        private ObjectiveRewardBox objectiveRewardBox = new ObjectiveRewardBox();
        private ResetCurrencyCounter currencyCounter = new ResetCurrencyCounter();
        private ResetStatsDisplay statsDisplay = new ResetStatsDisplay();

        /// <summary>
        /// Set only once the console button has been added in RewardComplete; CloseButtonPressed
        /// checks and clears it, so a gamepad press closes only after the button is visible and
        /// only once per showing.
        /// </summary>
        private bool shownConsoleButton = false;
        private DrawableButton closeButton = new DrawableButton("Button_SimpleGreenLevelUp", string.Empty);
        private ConsoleButton consoleCloseButton = new ConsoleButton();

        private SimpleTimer autoCloseTimer = new SimpleTimer();
        /// <summary>
        /// Reused for two fades: first the title, then the currency counter.
        /// </summary>
        private SimpleTween fadeTween = new SimpleTween();
        private SimpleTween slide = new SimpleTween();

        private UserResetHandler.ResetInfo resetInfo;
        private AdventureDef AdventureDef;

        /// <summary>
        /// Horizontal gap between the currency counter and the stats display, used both by Layout
        /// and by the slide target in ShowStats.
        /// </summary>
        private int currencyStatsPadding = 60;

        /// <summary>
        /// Once the slide has finished, slided is true and Layout adds slideChangeX to the three
        /// slid children; Show clears both.
        /// </summary>
        private bool slided;
        private int slideChangeX;
        /// <summary>
        /// Remembered so Show can re-run Layout with the last size; they stay 0 until Layout is
        /// first called.
        /// </summary>
        private int layoutWidth;
        private int layoutHeight;

        public ResetAdventureCompletePanel()
        {
            isGamepadTraversible = true;
            addChild(adventureCompleteText);
            addChild(closeButton);
            closeButton.UseDropShadow = true;
            closeButton.SetButtonText("Continue", "Tiamat26");
            closeButton.OnClick = CloseClicked;

            consoleCloseButton.Init(new ConsoleButtonData(GamepadButton.A, "$ Continue", "Tiamat26"));

            // On console the mouse button is swapped for the gamepad button; Show removes both and
            // RewardComplete adds back the one for the platform.
            if (GameSettings.IsConsole)
            {
                removeChild(closeButton);
                addChild(consoleCloseButton);
            }

            adventureCompleteText.SetText("Adventure Complete!", "Tiamat36");
        }

        /// <summary>
        /// Only raises OnClose; it does not hide the panel, which is done by Hide.
        /// </summary>
        private void CloseClicked()
        {
            if (OnClose != null)
            {
                OnClose();
            }
        }

        public void CloseButtonPressed()
        {
            if (shownConsoleButton)
            {
                shownConsoleButton = false;
                CloseClicked();
            }
        }

        public void Show(UserResetHandler.ResetInfo resetInfo, AdventureDef AdventureDef, Drawable parentClip)
        {
            // Clears children added by a previous run so a re-shown panel starts with only the
            // title visible.
            removeChild(closeButton);
            removeChild(consoleCloseButton);
            removeChild(objectiveBox);
            removeChild(objectiveRewardBox);
            removeChild(currencyCounter);
            removeChild(statsDisplay);
            
            adventureCompleteText.Alpha = 0f;
            this.resetInfo = resetInfo;
            this.AdventureDef = AdventureDef;

            Active = true;
            parentClip.addChild(this);

            // The postfix goes through SetTextWithHighlightFormating with the tint, green when the
            // last reset met its objective and red otherwise, e.g. DisplayName() + "
            // {Incomplete!}" in red.
            string postfix = " {Complete!}";
            Color tint = new Color(0f, 1f, 0f);
            if (!CrusadersGame.User.UserData.Instance.ResetHandler.WasLastResetObjectiveComplete())
            {
                postfix = " {Incomplete!}";
                tint = new Color(1f, 0f, 0f);
            }

            // Clears colours left from an earlier showing before the new tint is applied.
            adventureCompleteText.GetSprite().ClearOverrideColors();
            adventureCompleteText.SetTextWithHighlightFormating(AdventureDef.DisplayName() + postfix, tint, "Tiamat36");

            statsDisplay.Init(resetInfo);

            // Reset so Layout does not add the previous run's slide offset to the fresh positions.
            slided = false;
            slideChangeX = 0;

            Start();
            // Layout runs again because the title's TextWidth changed with the new text, and its X
            // is centred from that width.
            Layout(layoutWidth, layoutHeight);
        }

        public void Start()
        {
            FadeInCompleteText();
        }

        private void FadeInCompleteText()
        {
            // Fades the title from 0 to 1 over 1 second with quadratic ease-in, then chains to
            // ShowCurrencyCounter.
            fadeTween.Init((t) => { adventureCompleteText.Alpha = t; }, SimpleTween.QuadEaseIn, 0f, 1f, 1f);
            fadeTween.OnFinish = ShowCurrencyCounter;
        }

        private void ShowCurrencyCounter()
        {
            // The counter is only added now, starting transparent; it fades in over 1 second while
            // its numbers count for 5 seconds, and ShowRewards runs when the count ends.
            addChild(currencyCounter);
            currencyCounter.Alpha = 0f;

            fadeTween.Init((t) => { currencyCounter.Alpha = t; }, SimpleTween.QuadEaseIn, 0f, 1f, 1f);
            // Cleared so that the end of this second fade does not chain into ShowCurrencyCounter
            // again.
            fadeTween.OnFinish = null;

            currencyCounter.Go(5f, resetInfo, ShowRewards);
        }

        public void ShowRewards()
        {
            List<AdventureRewardData> rewards = CrusadersGame.User.UserData.Instance.ResetHandler.GetLastResetObjectiveRewards();

            // The reward box is shown only for a completed objective with at least one reward;
            // otherwise the chain goes straight to the stats. rewards is read for Count, so it
            // must not be null.
            if (CrusadersGame.User.UserData.Instance.ResetHandler.WasLastResetObjectiveComplete() && rewards.Count > 0)
            {
                addChild(objectiveRewardBox);
                objectiveRewardBox.Go(1f, rewards, ShowStats);
            }
            else
            {
                ShowStats();
            }
        }

        /// <summary>
        /// Last stage, reached from the slide's OnFinish through statsDisplay.DisplayText. In
        /// Twitch Plays mode the panel closes itself after 5 seconds by calling CloseClicked
        /// directly.
        /// </summary>
        public void RewardComplete()
        {
            if (GameSettings.IsConsole)
            {
                addChild(consoleCloseButton);
                shownConsoleButton = true;
            }
            else
            {
                addChild(closeButton);
            }

            if (GameSettings.IsTwitchPlays)
            {
                autoCloseTimer.Start(5f, CloseClicked);
            }
        }

        private void ShowStats()
        {
            addChild(statsDisplay);
            
            statsDisplay.Show();

            // Centres the combined width of counter, padding and stats. Example: screen 1920,
            // counter 355, stats 500 gives (1920 - 355 - 60 - 500) / 2 = 502.5, truncated to 502;
            // with the counter at X 783, slideChangeX is -281.
            int finalPos = (int)((GameSettings.ScreenWidth - currencyCounter.Width - currencyStatsPadding - statsDisplay.Width) / 2f);
            slideChangeX = (int)(finalPos - currencyCounter.X);

            // Offsets are captured before the slide so the reward box and stats move as one group
            // with the counter.
            int objectiveCurrencyDifference = (int)(objectiveRewardBox.X - currencyCounter.X);
            int statsCurrencyDifference = (int)(statsDisplay.X - currencyCounter.X);

            // Linear slide over 0.5 seconds from the counter's current X to finalPos; the other
            // two keep their captured offsets.
            slide.Init((float x) =>
            {
                currencyCounter.X = x;
                objectiveRewardBox.X = x + objectiveCurrencyDifference;
                statsDisplay.X = x + statsCurrencyDifference;
            },
                SimpleTween.EaseLinear, currencyCounter.X, finalPos, 0.5f);

            slide.OnFinish = () =>
            {
                statsDisplay.DisplayText(RewardComplete);
                slided = true;
            };

        }

        public void Hide()
        {
            Active = false;

            if (Parent != null)
            {
                Parent.removeChild(this);
            }
        }


        /// <summary>
        /// totalHeight is the height left after the fixed sizes, spent as proportional gaps.
        /// Example, height 1080: 1080 - 360 = 720; title Y 216, counter Y 216 + 100 + 36 = 352,
        /// reward box Y 352 + 130 + 180 = 662, continue Y 662 + 70 + 108 = 840.
        /// </summary>
        public void Layout(int width, int height)
        {
            layoutWidth = width;
            layoutHeight = height;

            int completeH = 100;
            int closeButtonH = 60;
            int closeButtonW = 200;
            int spaceH = 130;
            int spaceW = 70;

            closeButton.SetWidth(closeButtonW);
            closeButton.SetHeight(closeButtonH);

            int totalHeight = height - (completeH + spaceH + closeButtonH + spaceW);

            adventureCompleteText.X = (width - adventureCompleteText.TextWidth)/2f;
            adventureCompleteText.Y = (int)(totalHeight * 0.3f);

            // Centres on the wider of the counter's two boxes rather than on the counter's own
            // Width.
            currencyCounter.X = width / 2 - Math.Max(currencyCounter.GoldDisplay.ActualWidth, currencyCounter.DivineDisplay.ActualWidth) / 2;
            currencyCounter.Y = adventureCompleteText.Y + completeH + (int)(totalHeight * 0.05f);

            objectiveRewardBox.X = (width - objectiveRewardBox.Width)/2f;
            objectiveRewardBox.Y = currencyCounter.Y + spaceH + (int)(totalHeight * 0.25f);

            // The stats panel is given the height from the counter's top down to the bottom of the
            // reward box's background.
            statsDisplay.Layout((int)(objectiveRewardBox.Y + objectiveRewardBox.BackgroundBox.Height - currencyCounter.Y));
            statsDisplay.X = currencyCounter.X + currencyCounter.Width + currencyStatsPadding;
            statsDisplay.Y = currencyCounter.Y;

            closeButton.X = (width - closeButton.Width)/2f;
            closeButton.Y = objectiveRewardBox.Y + spaceW + (int)(totalHeight * 0.15f);

            consoleCloseButton.X = (width - consoleCloseButton.Width) / 2f;
            consoleCloseButton.Y = objectiveRewardBox.Y + spaceW + (int)(totalHeight * 0.15f);
            

            // Re-applies the slide, because the lines above put the three children back at their
            // pre-slide positions.
            if (slided)
            {
                currencyCounter.X += slideChangeX;
                objectiveRewardBox.X += slideChangeX;
                statsDisplay.X += slideChangeX;
            }
        }

    }
}
