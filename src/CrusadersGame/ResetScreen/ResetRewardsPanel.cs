/*
 * Runs a reset results sequence: the currency counter counts up, then an objective box shows
 * whether the adventure's objective was met, then a reward box appears if it was met and has
 * rewards, and last a close button appears. Each stage starts the next from its completion
 * callback. Show clears children left from a previous run and restarts the sequence, but it does
 * not call Layout, so positions stay as the last Layout call left them.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityGameEngine.Display;

namespace CrusadersGame.ResetScreen
{
    public class ResetRewardsPanel : Drawable
    {
        public bool Active;
        public Action OnClose;

        /// <summary>
        /// Added once in the constructor and never removed, so it stays visible across runs; Go
        /// restarts its count.
        /// </summary>
        private ResetCurrencyCounter idolCounter = new ResetCurrencyCounter();

        private ObjectiveBox objectiveBox = new ObjectiveBox();
        private ObjectiveRewardBox objectiveRewardBox = new ObjectiveRewardBox();

        private DrawableButton closeButton = new DrawableButton("UI_GenericRedButton", string.Empty);

        private UserResetHandler.ResetInfo resetInfo;
        private AdventureDef AdventureDef;

        public ResetRewardsPanel()
        {
            addChild(idolCounter);
            addChild(closeButton);
            closeButton.SetButtonText("Close", "Tiamat26");
            closeButton.OnClick = CloseClicked;
        }

        private void CloseClicked()
        {
            if (OnClose != null)
            {
                OnClose();
            }
        }

        public void Show(UserResetHandler.ResetInfo resetInfo, AdventureDef AdventureDef, Drawable parentClip)
        {
            // Removes what a previous run added so only the counter is shown at the start.
            removeChild(closeButton);
            removeChild(objectiveBox);
            removeChild(objectiveRewardBox);

            this.resetInfo = resetInfo;
            this.AdventureDef = AdventureDef;

            Active = true;
            parentClip.addChild(this);

            Start();
        }

        public void Start()
        {
            // Counts up over 5 seconds, then CounterComplete starts the objective stage.
            idolCounter.Go(5f, resetInfo, CounterComplete);
        }

        public void CounterComplete()
        {
            addChild(objectiveBox);
            // The objective box is told whether the last reset met its objective and calls
            // ObjectiveComplete when its 1 second animation ends.
            objectiveBox.Go(1f, AdventureDef, CrusadersGame.User.UserData.Instance.ResetHandler.WasLastResetObjectiveComplete(), ObjectiveComplete);
        }

        public void ObjectiveComplete()
        {
            List<AdventureRewardData> rewards = CrusadersGame.User.UserData.Instance.ResetHandler.GetLastResetObjectiveRewards();

            // The reward box is skipped unless the objective was met and there is at least one
            // reward; rewards must not be null.
            if (CrusadersGame.User.UserData.Instance.ResetHandler.WasLastResetObjectiveComplete() && rewards.Count > 0)
            {
                addChild(objectiveRewardBox);
                objectiveRewardBox.Go(1f, rewards, RewardComplete);
            }
            else
            {
                RewardComplete();
            }
        }
        /// <summary>
        /// Only adds the button; closing is left to whoever handles OnClose.
        /// </summary>
        public void RewardComplete()
        {
            addChild(closeButton);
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
        /// Horizontal centring uses the fixed widths 375, 430 and 340 rather than measured sizes.
        /// Example, height 1080: totalHeight = 1080 - 400 = 680, counter Y 204, objective Y 204 +
        /// 160 + 136 = 500, reward Y 500 + 80 + 136 = 716, close Y 716 + 70 + 68 = 854.
        /// </summary>
        public void Layout(int width, int height)
        {
            int idolH = 160;
            int objectiveH = 80;
            int spaceH = 70;
            int closeButtonW = 200;
            int closeButtonH = 90;

            closeButton.SetWidth(closeButtonW);
            closeButton.SetHeight(closeButtonH);

            int totalHeight = height - (idolH + objectiveH + spaceH + closeButtonH);

            idolCounter.X = (width - 375)/2;
            idolCounter.Y = (int)(totalHeight*0.3f);

            objectiveBox.X = (width - 430)/2;
            objectiveBox.Y = idolCounter.Y + idolH + (int)(totalHeight * 0.2f);

            objectiveRewardBox.X = (width - 340)/2;
            objectiveRewardBox.Y = objectiveBox.Y + objectiveH + (int)(totalHeight * 0.2f);

            closeButton.X = (width - closeButton.Width)/2f;
            closeButton.Y = objectiveRewardBox.Y + spaceH + (int)(totalHeight * 0.1f);
        }

    }
}
