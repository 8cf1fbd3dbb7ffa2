/*
 * Shows who invited the player and, depending on the referral's state, either a claim button with
 * the requirement for the current reward or a notice that rewards were claimed, under two chain
 * graphics above a framed background. Init picks which children are attached, Layout positions
 * them all, and pressing claim passes the stored referral to RewardClaim.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using System;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Referrals
{
    public class InvitedByPanel : Drawable
    {
        /// <summary>
        /// Called with the referral from the last Init when claim is pressed; nothing happens while
        /// it is null.
        /// </summary>
        public Action<Referral> RewardClaim;

        private Referral you;

        private Drawable background = new Drawable("BGStandard");

        private Drawable youWereInvitedBy = new Drawable();
        private Drawable toClaimReward = new Drawable();
        private Drawable youHaveAlreadyClaimed = new Drawable();
        private DrawableButton claimButton = new DrawableButton("Button_SimpleGreen", string.Empty);

        /// <summary>
        /// Two copies of one chain graphic; the constructor mirrors the left one and adds both
        /// before the background.
        /// </summary>
        private Drawable connectorChainLeft = new Drawable("UI_BorderChain_TopRight");
        private Drawable connectorChainRight = new Drawable("UI_BorderChain_TopRight");

        public InvitedByPanel()
        {
            claimButton.MatchTextSize = false;
            claimButton.SetButtonText("Claim", "Tiamat14");
            claimButton.OnClick = OnClaimClicked;

            youHaveAlreadyClaimed.SetText("You have claimed your reward(s)", "Verdana14");

            connectorChainLeft.ScaleX = -1;

            background.NineRect = Drawable.DefaultNineRect;

            addChild(connectorChainLeft);
            addChild(connectorChainRight);
            addChild(background);
            addChild(youWereInvitedBy);
            addChild(toClaimReward);
            addChild(claimButton);
        }

        /// <summary>
        /// Detaches the three state-dependent children before re-adding the right ones, so repeated
        /// calls never stack them. A complete referral shows only the claimed notice; otherwise the
        /// button is enabled only once progress at CurrentRewardIndex reaches its maximum, and the
        /// text uses that reward's first requirement via FirstOrDefault.
        /// </summary>
        public void Init(Referral you, ReferralRewardDef reward)
        {
            this.you = you;

            claimButton.RemoveFromParent();
            youHaveAlreadyClaimed.RemoveFromParent();
            toClaimReward.RemoveFromParent();

            youWereInvitedBy.SetText("You were invited by: " + you.WhoInvitedYou, "Tiamat16");
            if (you.IsComplete)
            {
                addChild(youHaveAlreadyClaimed);
            }
            else
            {
                addChild(claimButton);
                addChild(toClaimReward);

                claimButton.Enabled = you.GetProgress(you.CurrentRewardIndex) >= you.GetMaxProgress(you.CurrentRewardIndex);
                toClaimReward.SetText("To claim your reward you must " + GameUtils.ConditionUtil.GetShortConditionString(reward.Rewards[you.CurrentRewardIndex].Requirements.FirstOrDefault()), "Verdana14");
            }
        }

        private void OnClaimClicked()
        {
            if(RewardClaim != null)
            {
                RewardClaim(you);
            }
        }

        /// <summary>
        /// The background starts distanceBGDownChain below the top, leaving room for the chains at
        /// one eighth and seven eighths of its width. Example: width 400 puts the chains at X 50
        /// and 350 and the fixed 100-wide button at 400 - 8 - 15 - 100 = 277.
        /// </summary>
        public void Layout(int widthOfBackground, int heightOfBackground, int distanceBGDownChain)
        {
            connectorChainLeft.X = widthOfBackground / 8f;
            connectorChainLeft.Y = 0;

            connectorChainRight.X = widthOfBackground * 7 / 8f;
            connectorChainRight.Y = connectorChainLeft.Y;

            background.Y = distanceBGDownChain;
            background.Width = widthOfBackground;
            background.Height = heightOfBackground;

            youWereInvitedBy.X = 10;
            youWereInvitedBy.Y = background.Y + 10;

            toClaimReward.X = 15;
            
            //Vertical fun
            LayoutUtils.CenterVertically(toClaimReward, LayoutUtils.GetYMax(youWereInvitedBy), LayoutUtils.GetYMax(background) - LayoutUtils.GetYMax(youWereInvitedBy) - 8, toClaimReward.TextHeight);

            claimButton.SetHeight(40);
            claimButton.SetWidth(100);

            claimButton.X = widthOfBackground - 8 - 15 - claimButton.Width;

            LayoutUtils.CenterVerticallyOn(claimButton, toClaimReward);
            // The claimed notice is centered on the background even while detached, so it is
            // placed if Init attaches it later.
            LayoutUtils.CenterHorizontallyOn(youHaveAlreadyClaimed, background);
            LayoutUtils.CenterVerticallyOn(youHaveAlreadyClaimed, background);
        }
    }
}
