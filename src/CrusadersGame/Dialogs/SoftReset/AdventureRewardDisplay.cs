/*
 * Builds the adventure reward box for the soft-reset flow. It shows up to two reward items on the
 * left, the objective text with its status, and a check or cross icon on the right, or else only a
 * "Rewards Already Claimed." line. The constructor adds every part and lays them out once. Init
 * removes the optional children, re-adds those that apply to the given adventure and player data,
 * and calls Layout again. Layout reads HasParent to tell which pieces are present, so it must run
 * after Init has settled the child set.
 */
namespace CrusadersGame.Dialogs.SoftReset
{
    using CrusadersGame.Defs;
    using CrusadersGame.Dialogs.CampaignSelect;
    using CrusadersGame.User;
    using UnityEngine;
    using UnityGameEngine.Display;

    public class AdventureRewardDisplay : Drawable
    {
        protected UnderTitledPanel background = new UnderTitledPanel();
        protected Drawable objectiveCheckmark = new Drawable("SingleCheckIcon");
        protected Drawable objectiveIncomplete = new Drawable("AdventureIncompleteX");
        protected ObjectiveRewardItem objectiveRewardItem1 = new ObjectiveRewardItem();
        protected ObjectiveRewardItem objectiveRewardItem2 = new ObjectiveRewardItem();
        protected Drawable completionText = new Drawable();
        protected StringsWithStatus statuses = new StringsWithStatus();
        protected Drawable rewardsAlreadyClaimedText = new Drawable();

        public int BoxWidth = 460;
        public int BoxHeight = 92;

        public AdventureRewardDisplay()
        {
            this.addChild(this.background);
            this.addChild(this.objectiveRewardItem1);
            this.addChild(this.objectiveRewardItem2);
            this.addChild(this.objectiveCheckmark);
            this.addChild(this.objectiveIncomplete);

            // Setup components.
            this.background.Init("ADVENTURE REWARD", "Verdana11", "Verdana14");
            this.rewardsAlreadyClaimedText.SetText("Rewards Already Claimed.", "Tiamat14");
            this.completionText.SetText("Completed!", "Tiamat12");
            this.completionText.Tint = new Color(155f / 255f, 155f / 255f, 155f / 255f);
            this.rewardsAlreadyClaimedText.Tint = this.completionText.Tint;

            if (GameSettings.IsConsole)
            {
                // On console the panel is initialised a second time with a larger title font,
                // which replaces the first call.
                this.background.Init("ADVENTURE REWARD", "Tiamat16", "Verdana14");
            }

            this.Layout(this.BoxWidth, this.BoxHeight);
        }

        public void Init(UserData userData, AdventureDef adventureDef)
        {
            // Clearing the optional children first lets Init be called again for another adventure
            // without pieces left over from the last one.
            this.removeChild(this.objectiveCheckmark);
            this.removeChild(this.objectiveIncomplete);
            this.removeChild(this.rewardsAlreadyClaimedText);
            this.removeChild(this.objectiveRewardItem2);
            this.removeChild(this.statuses);

            // Always add the first reward of the first adventure.
            this.addChild(this.objectiveRewardItem1);
            // FirstRewards must hold at least one entry, because index 0 is read without a check.
            this.objectiveRewardItem1.Init(adventureDef.FirstRewards[0], true);
            if (adventureDef.FirstRewards.Count > 1)
            {
                this.addChild(this.objectiveRewardItem2);
                this.objectiveRewardItem2.Init(adventureDef.FirstRewards[1], true);
            }

            // Add additional rewards based on whether the campaign has been redone.

            if (adventureDef.PreviouslyCompleted && adventureDef.RepeatRewards.Count > 0)
            {
                // For a previously completed adventure the repeat rewards replace the first-time
                // ones. Item1 is re-initialised and item2 is dropped, then added back only if
                // there is a second repeat reward.
                this.objectiveRewardItem1.Init(adventureDef.RepeatRewards[0], true);
                this.removeChild(this.objectiveRewardItem2);

                if (adventureDef.RepeatRewards.Count > 1)
                {
                    this.addChild(this.objectiveRewardItem2);
                    this.objectiveRewardItem2.Init(adventureDef.RepeatRewards[1], true);
                }
            }

            // A previously completed adventure with no repeat rewards shows only the claimed text.
            // Every other case shows the objective status and an icon.
            if (adventureDef.PreviouslyCompleted && adventureDef.RepeatRewards.Count == 0)
            {
                // If this is a repeat adventure and there are no repeat rewards, skip to "Rewards claimed" text.
                this.addChild(this.rewardsAlreadyClaimedText);
                this.removeChild(this.objectiveRewardItem1);
                this.removeChild(this.objectiveRewardItem2);
                this.removeChild(this.statuses);
            }
            else
            {
                this.addChild(this.statuses);
                // The status list has one line, the objective text, marked Finished or Started from
                // the local objective state.
                this.statuses.Init(new[] { adventureDef.ObjectivesText }, "Verdana11", new[] { userData.ObjectiveHandler.ObjectiveCompletedLocal ? StringsWithStatus.Status.Finished : StringsWithStatus.Status.Started });

                if (GameSettings.IsConsole)
                {
                    // Console rebuilds the status line with a larger font, overriding the call
                    // above.
                    this.statuses.Init(new[] { adventureDef.ObjectivesText }, "Tiamat16", new[] { userData.ObjectiveHandler.ObjectiveCompletedLocal ? StringsWithStatus.Status.Finished : StringsWithStatus.Status.Started });
                }

                // The check or cross attached here is what Layout later detects through HasParent.
                if (userData.ObjectiveHandler.ObjectiveCompletedLocal)
                {
                    this.addChild(this.objectiveCheckmark);
                    this.completionText.SetText("Completed!", "Verdana12");
                }
                else
                {
                    this.addChild(this.objectiveIncomplete);
                    this.completionText.SetText("Incomplete", "Verdana12");
                }
            }

            this.Layout(this.BoxWidth, this.BoxHeight);
        }

        public void Layout(int width, int height)
        {
            // Make room for background's title.
            this.background.Layout(width, height);
            // The content height excludes half the panel's minimum height. For example, with
            // height 92 and a MinHeight of 40, everything below centres within 72.
            height -= this.background.MinHeight / 2;

            this.objectiveCheckmark.X = width - 50;
            this.objectiveCheckmark.Y = height / 2;
            this.objectiveIncomplete.X = width - 50;
            this.objectiveIncomplete.Y = height / 2;
            // Uses whichever icon is attached. When neither is, as in the claimed case, it falls
            // back to the cross, which was placed at the same spot.
            var completionItem = this.objectiveCheckmark.HasParent ? this.objectiveCheckmark : this.objectiveIncomplete;
            this.completionText.X = completionItem.X - (this.completionText.TextWidth / 2);
            this.completionText.Y = completionItem.Y + (completionItem.Height / 2) + 2;

            this.statuses.TextAreaWidth = 120;
            if (GameSettings.IsConsole)
            {
                this.statuses.TextAreaWidth = 180;
            }

            // The status text sits to the left of the icon: its right edge is 10 units left of the
            // icon's X minus half the icon's width. Its X therefore depends on its own width,
            // measured after the area width just set.
            this.statuses.X = completionItem.X - (completionItem.Width / 2) - 10 - this.statuses.GetWidth();
            this.statuses.Y = (height - this.statuses.GetHeight()) / 2;

            if (this.objectiveRewardItem2.HasParent)
            {
                // The items are centred as a group in the strip from 0 to statuses.X. With
                // statuses.X at 280 and two items 60 wide, item1 goes at (280 - 130) / 2 = 75 and
                // item2 at 75 + 60 + 10 = 145.
                this.objectiveRewardItem1.X = (this.statuses.X - (this.objectiveRewardItem1.GetWidth() + 10 + this.objectiveRewardItem2.GetWidth())) / 2;
                this.objectiveRewardItem2.X = this.objectiveRewardItem1.X + this.objectiveRewardItem1.GetWidth() + 10;
                this.objectiveRewardItem1.Y = (height - this.objectiveRewardItem1.GetHeight()) / 2;
                this.objectiveRewardItem2.Y = this.objectiveRewardItem1.Y;
            }
            else
            {
                // A single item centres on its own, for example (280 - 60) / 2 = 110.
                this.objectiveRewardItem1.X = (this.statuses.X - this.objectiveRewardItem1.GetWidth()) / 2;
                this.objectiveRewardItem1.Y = (height - this.objectiveRewardItem1.GetHeight()) / 2;
            }

            // The claimed text is centred across the full width because nothing else is shown
            // beside it.
            this.rewardsAlreadyClaimedText.X = (width - this.rewardsAlreadyClaimedText.TextWidth) / 2;
            this.rewardsAlreadyClaimedText.Y = (height - this.rewardsAlreadyClaimedText.TextHeight) / 2;
        }
    }
}
