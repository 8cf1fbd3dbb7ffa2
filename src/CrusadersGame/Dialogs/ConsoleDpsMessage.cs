/*
 * Shows a floating "DPS Increased/Decreased by" message with the absolute and percentage change
 * after a user action alters DPS, then fades it out. UserActionEvent marks the next DPSChanged
 * call as user-caused, and that call shows the message. Other DPSChanged calls either record DPS
 * drift the user did not cause, while a message is showing, or move the baseline. The baseline
 * stays fixed until the fade finishes, so repeated user actions during one message report the
 * total change since that baseline.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    public class ConsoleDPSMessage : Drawable
    {
        private double dps = 0;
        private double newDps = 0;
        private bool userAction = false;

        private double userActionDPSChange = 0;
        private double nonUserActionDPSChange = 0;

        /// <summary>
        /// Set when the baseline is 0, so that the next message reports a 100 percent increase
        /// instead of dividing by zero.
        /// </summary>
        private bool showHundred = false;

        private ConsoleCountingText dpsText = new ConsoleCountingText();
        private SimpleTimer fadeTimer = new SimpleTimer();
        private SimpleTween fadeTween = new SimpleTween();

        #region Properties

        /// <summary>
        /// True while the message is waiting to fade or is fading.
        /// </summary>
        public bool Active
        {
            get
            {
                if (fadeTimer.Active || fadeTween.Active)
                    return true;

                return false;
            }
        }

        private bool enabled = true;
        public bool Enabled { get { return enabled; } set { enabled = value; } }

        #endregion

        public ConsoleDPSMessage()
        {
            addChild(dpsText);
            dpsText.TextAreaWidth = GameSettings.ScreenWidth;
        }

        public void Init(ActiveCampaignData activeCampaignData)
        {
            dps = activeCampaignData.BaseDPS;
            if (dps == 0)
                showHundred = true;
        }

        public void UserActionEvent(ActiveCampaignData activeCampaignData)
        {
            // Disabling only stops new user actions from being flagged; an already flagged action
            // still shows.
            if (!Enabled)
                return;
            userAction = true;
        }

        public void DPSChanged(ActiveCampaignData activeCampaignData)
        {
            if (userAction)
            {
                ShowMessage(activeCampaignData);
            }
            else if (Active)
            {
                // This reduces to nonUserActionDPSChange = BaseDPS - newDps. With newDps 150 and
                // BaseDPS now 170 it becomes 20, so a later purchase that raises BaseDPS to 200
                // reports 180.
                nonUserActionDPSChange += activeCampaignData.BaseDPS - newDps - nonUserActionDPSChange;
            }
            else
            {
                dps = activeCampaignData.BaseDPS;
                if (dps == 0)
                    showHundred = true;
                nonUserActionDPSChange = 0;
            }
            
            // The flag covers just one DPSChanged call.
            userAction = false;
        }

        public void ShowMessage(ActiveCampaignData activeCampaignData)
        {
            // Work out the new DPS without changes the user didn't cause
            newDps = activeCampaignData.BaseDPS - nonUserActionDPSChange;

            // Kill the fade tween if it's running
            if (fadeTween.Active)
                fadeTween.Stop();

            // Set the starting alpha
            dpsText.Alpha = 1;

            //Check for decreased or increased
            bool increased = newDps >= dps;

            // Example: newDps 50 from a zero baseline sets dps to 25, which gives a change of 25
            // and exactly 100 percent.
            if (dps == 0 && showHundred)
            {
                // Starting from zero shows as a hundred percent increase
                dps = newDps / 2;
                showHundred = false;
            }

            // dps 200 and newDps 250 give 25.0 percent, rounded to one decimal place.
            double percent = ((newDps / dps) * 100) - 100;
            percent = Math.Round(percent, 1);

            dpsText.Prefix = "DPS " + (increased ? "Increased" : "Decreased") + " by ";
            dpsText.SetValues((newDps - dps), percent, true, "Tiamat36", "center");

            // Use a timer to start the fade tween
            float time = 5.0f;
            // When nothing changed, the fade starts at once.
            if (newDps - dps == 0)
                time = 0;
            fadeTimer.Start(time, () =>
            {
                fadeDPS(activeCampaignData);
            });
        }

        private void fadeDPS(ActiveCampaignData activeCampaignData)
        {
            // Fade the DPS message
            fadeTween.Init(
                (float alpha) =>
                {
                    dpsText.Alpha = alpha;
                },
                SimpleTween.EaseLinear,
                1f, 0f, 1f);

            // Reset the dps text
            fadeTween.OnFinish = () =>
                {
                    // After the fade, the text is cleared and the baseline is moved to the current
                    // BaseDPS with no recorded drift, so the next message measures from here.
                    dpsText.SetValues(0, 0, false);
                    dpsText.SetValues(0, 0, true);
                    dps = activeCampaignData.BaseDPS;
                    if (dps == 0)
                        showHundred = true;
                    nonUserActionDPSChange = 0;
                };
        }
    }
}
