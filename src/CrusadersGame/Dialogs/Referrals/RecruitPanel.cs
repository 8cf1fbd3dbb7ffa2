/*
 * Builds the top section of the recruit dialog: an email input row with a Send button, text
 * describing the two referral rewards, a countdown box and a recruits-left label, all placed
 * inside a fixed-size background image. Init stores the reward and the optional promotion and
 * activates the input; the owning dialog then calls Layout, and Update each frame. While the
 * promotion runs, Update shows its countdown and enables Send only for a valid email that is not
 * the placeholder. After that, if a reward is set, it shows the offer countdown and removes the
 * input row; otherwise it shows a fallback label. Invites leave through the OnInvite callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Referrals {
    public class RecruitPanel : Drawable {
        /// <summary>
        /// Receives the raw text of the email field; when unset, pressing Send or Enter only clears
        /// the field.
        /// </summary>
        public Action<string> OnInvite;

        Drawable background = new Drawable("RecruitAFriend_Top");

        Drawable description = new Drawable();
        Drawable friendsEmailText = new Drawable();
        TextField friendTextField = new TextField();
        DrawableButton sendButton = new DrawableButton("Button_SimpleGreen", string.Empty);

        Drawable whenTheyRedeemYouGet = new Drawable();
        Drawable whenTheyCompleteYouGet = new Drawable();
        Drawable countDown = new Drawable();

        Drawable countDownBox = new Drawable("RecruitAFriend_TextBox");
        Drawable referralsLeft = new Drawable();
        /// <summary>
        /// Placeholder shown in the empty field; Update keeps Send disabled while the field holds
        /// exactly this text.
        /// </summary>
        string defaultTextfieldText;
        MarketingPromotionDef promo;
        ReferralRewardDef reward;

        public RecruitPanel(string defaultTextfieldText) {
            this.defaultTextfieldText = defaultTextfieldText;
            this.description.SetText("Input a friend's email who doesn't have the game and we will send them a code."
                    , "Verdana12", "center");
            this.friendsEmailText.SetText("Friend's email address: ", "Verdana14", "left");
            // Pressing Enter in the field and clicking the Send button both run InvitePlayer.
            this.friendTextField.EnterPressed = InvitePlayer;
            this.friendTextField.SetDefaultText(defaultTextfieldText);

            this.sendButton.OnClick = InvitePlayer;
            this.sendButton.SetButtonText("Send", "Tiamat14", "left");

            // Count Down for end of recruitment
            this.countDown.SetText("Recruitment ends in:", "verdana12", "left");
            this.countDownBox.NineRect = Drawable.DefaultNineRect;

            // Starting text only; SetReferralsLeft replaces it with the live count.
            this.referralsLeft.SetText("Referrals Left: 5", "Verdana12", "left");

            this.addChild(background);
            this.addChild(whenTheyRedeemYouGet);
            this.addChild(whenTheyCompleteYouGet);
            this.addChild(description);

            this.addChild(friendsEmailText);
            this.addChild(friendTextField);
            this.addChild(sendButton);

            this.addChild(countDownBox);
            this.addChild(countDown);

            this.addChild(referralsLeft);
        }

        public void Init(ReferralRewardDef reward, MarketingPromotionDef promo) {
            this.promo = promo;
            this.reward = reward;
            SetDescriptions(reward);

            // The field is activated on every Init; the dialog deactivates it when hidden or when
            // recruitment is over.
            this.friendTextField.Activate();
        }

        /// <summary>
        /// Rebuilds all description text from the current promo and reward. It needs reward to hold
        /// at least two Rewards, and the second one needs at least one requirement, because First
        /// throws on an empty sequence.
        /// </summary>
        private void SetDescriptions(ReferralRewardDef reward) {
            // Only whether a promotion exists picks the text here; an expired but non-null
            // promotion still gets the invite wording.
            if (this.promo != null) {
                this.description.SetText("Input a friend's email who doesn't have the game and we will send them a code."
                        , "Verdana12", "center");
            } else {
                this.description.SetText("The recruitment weekend is over, but your invited friends can still participate!"
                        , "Tiamat18", "center");
            }

            string rewardText = "When they redeem the code in game you both get " + reward.Rewards[0].Description + "!";
            // Braces mark the part drawn in the highlight colour, the same form the countdown text
            // uses, so GOLD in a description is shown in gold.
            rewardText = rewardText.Replace("GOLD", "{GOLD}");
            this.whenTheyRedeemYouGet.SetTextWithHighlightFormating(
                    rewardText,
                    UIConstants.ShininessColors.BrightGold,
                    "Verdana12",
                    "center");

            string requirementString = ConditionUtil.GetShortConditionString(reward.Rewards[1].Requirements.First());

            rewardText = "When they " + requirementString + " you both get " + reward.Rewards[1].Description + "!";
            rewardText = rewardText.Replace("GOLD", "{GOLD}");
            // Two braced words can appear in this text, and the colour list supplies gold and then
            // silver.
            rewardText = rewardText.Replace("SHINY", "{SHINY}");
            this.whenTheyCompleteYouGet.SetTextWithHighlightFormating(
                    rewardText,
                    new List<Color>() { UIConstants.ShininessColors.BrightGold, UIConstants.ShininessColors.BrightSilver },
                    "Verdana12",
                    "center");
        }

        public void InvitePlayer() {
            if (OnInvite != null) {
                this.OnInvite(friendTextField.GetText());
            }
            // The field is cleared whether or not the invite was accepted.
            this.friendTextField.SetText(String.Empty);
        }

        public void Deactivate() {
            this.friendTextField.Deactivate();
        }

        /// <summary>
        /// Height and width come from the background's far edges, so the panel's size is set by its
        /// image and not by its text.
        /// </summary>
        public int GetHeight() {
            return background.GetYMax();
        }

        public int GetWidth() {
            return background.GetXMax();
        }

        public void Layout() {
            int width = (int)background.Width;
            // Centring within a span equal to the background's own width leaves it at X 0; the
            // stored width is then used for every text area below.
            LayoutUtils.CenterHorizontally(background, 0, width, background.Width);
            background.Y = 0;

            // The input row exists only until Update removes it after recruitment ends; without
            // the row, the description moves up to Y 75.
            if (this.friendTextField.HasParent) {
                this.friendTextField.Layout(286, 30);
                this.friendTextField.SetTextfieldOffset(new Vector2(2, 5));

                this.sendButton.SetWidth(121);
                this.sendButton.SetHeight(36);

                this.friendsEmailText.X = 0;
                // The row is laid out left to right with 10 px gaps (field 286 wide, button 121),
                // then shifted as a block. For a width of 700 and a 180 px label, the button ends
                // at 607, so the offset is 46 and the row is centred.
                this.friendTextField.X = this.friendsEmailText.GetXMax() + 10;
                this.sendButton.X = this.friendTextField.X + 286 + 10;

                int offset = (width - sendButton.GetXMax()) / 2;
                this.friendsEmailText.X += offset;
                this.friendTextField.X += offset;
                this.sendButton.X += offset;

                this.friendTextField.Y = 55;
                LayoutUtils.CenterVertically(this.friendsEmailText, friendTextField.Y, 30, this.friendsEmailText.TextHeight);
                LayoutUtils.CenterVertically(this.sendButton, friendTextField.Y, 30, this.sendButton.Height);
                // The button is nudged up one pixel after being centred on the 30 px field.
                this.sendButton.Y -= 1;

                // 36 is the button height, so the description starts 2 px below the row.
                this.description.Y = this.friendTextField.Y + 36 + 2;
            } else {
                this.description.Y = 75;
            }

            this.description.TextAreaWidth = width;
            this.description.X = 0;
            // Text is set again after each width change and before GetYMax is read for the next
            // block, so each block stacks directly under the one above.
            SetDescriptions(reward);

            this.whenTheyRedeemYouGet.TextAreaWidth = width;
            this.whenTheyRedeemYouGet.X = 0;
            this.whenTheyRedeemYouGet.Y = this.description.GetYMax();

            SetDescriptions(reward);

            this.whenTheyCompleteYouGet.TextAreaWidth = width;
            this.whenTheyCompleteYouGet.X = 0;
            this.whenTheyCompleteYouGet.Y = this.whenTheyRedeemYouGet.GetYMax();
            SetDescriptions(reward);

            this.countDownBox.Width = 400;
            this.countDownBox.Height = 37f;
            // A fixed 400 by 37 box is centred on the background, 2 px below the reward text, and
            // the countdown label is centred inside it.
            LayoutUtils.CenterHorizontallyOn(this.countDownBox, background);
            this.countDownBox.Y = this.whenTheyCompleteYouGet.GetYMax() + 2;

            this.countDown.TextAreaWidth = width;
            LayoutUtils.CenterHorizontallyOn(this.countDown, countDownBox, countDownBox.Width, countDown.TextAreaWidth);
            LayoutUtils.CenterVerticallyOn(this.countDown, countDownBox, countDownBox.Height, countDown.TextHeight);

            this.referralsLeft.X = 3;
            // The label is anchored at the left edge, 3 px above the bottom of the background.
            this.referralsLeft.Y = background.GetYMax() - 3 - referralsLeft.TextHeight;
        }

        public void Update(float time) {
            // This default is shown whenever no later branch finds a non-empty time.
            string timeStr = "0 seconds";
            if (promo != null && promo.GetTimeUntilEnd() > 0) {
                string email = this.friendTextField.GetText();
                // Send is enabled or disabled every frame from the current field text.
                this.sendButton.Enabled = Utils.IsValidEmail(email) && !email.Equals(defaultTextfieldText);
                // FormatTime is tried with its first flag off, then on, and "0 seconds" is used
                // when both give empty text.
                timeStr = Utils.FormatTime((long)promo.GetTimeUntilEnd(), false, false);
                if (timeStr.Equals(string.Empty)) {
                    timeStr = Utils.FormatTime((long)promo.GetTimeUntilEnd(), true, false);
                }
                if (timeStr.Equals(string.Empty)) {
                    timeStr = "0 seconds";
                }
                this.countDown.SetTextWithHighlightFormating(
                        "Recruitment ends in: {" + timeStr + "}.",
                        UIConstants.ShininessColors.BrightGold,
                        "Verdana12",
                        "center");
            } else if (reward != null) {
                timeStr = Utils.FormatTime((long)reward.GetTimeLeft(), false, false);
                if (timeStr.Equals(string.Empty)) {
                    timeStr = Utils.FormatTime((long)reward.GetTimeLeft(), true, false);
                }
                if (timeStr.Equals(string.Empty)) {
                    timeStr = "0 seconds";
                }
                this.countDown.SetTextWithHighlightFormating(
                        "Offer expires in: {" + timeStr + "}.",
                        UIConstants.ShininessColors.BrightGold,
                        "Verdana12",
                        "center");
                // The row is removed only once, guarded by HasParent, and Layout runs again so the
                // description and reward text move up into the freed space.
                if (this.friendTextField.HasParent) {
                    this.friendTextField.RemoveFromParent();
                    this.friendsEmailText.RemoveFromParent();
                    this.sendButton.RemoveFromParent();

                    this.Layout();
                }
            } else {
                this.countDown.SetTextWithHighlightFormating(
                        "??? ends in: {" + timeStr + "}.",
                        UIConstants.ShininessColors.BrightGold,
                        "Verdana12",
                        "center");
            }
            // Runs every frame, so the description follows the promotion state set by Init.
            SetDescriptions(reward);
        }

        public void SetReferralsLeft(int referralsLeft) {
            // Keeps the label's current font and shows the value exactly as given.
            this.referralsLeft.SetText("Recruits Left: " + referralsLeft, this.referralsLeft.GetFont(), "left");
        }
    }
}
