/*
 * Shows one row of a stats list with up to two labelled stat values side by side. Every label and
 * value is drawn twice: a black copy sits one pixel down and right behind the visible text. The
 * four width fields must be set before Init. Init fills the text through UpdateText, then lays the
 * row out from those widths and the measured text sizes. AddChangeListener and
 * RemoveChangeListener hook StatChangedEvent to the campaign's dispatcher, so the text refreshes
 * when either named stat changes. Each add needs a matching remove, or the dispatcher keeps
 * calling this row.
 */
using System;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;
namespace CrusadersGame.Dialogs.Stats
{
    public class TwoStatsListItem : Drawable
    {
        public int DrawableWidth;
        public int DrawableHeight;
        public int LeftDisplayWidth;
        public int RightDisplayWidth;

        private TwoStatItemData statData;

        /// <summary>
        /// Supplies both the stat values and the StatChanged event this row listens to.
        /// </summary>
        public GameScreen.ActiveCampaignData activeCampaignData;

        private Drawable leftStatDisplay = new Drawable();
        private Drawable leftStatValue = new Drawable();

        private Drawable rightStatDisplay = new Drawable();
        private Drawable rightStatValue = new Drawable();

        private Drawable leftStatDisplayShadow = new Drawable();
        private Drawable leftStatValueShadow = new Drawable();

        private Drawable rightStatDisplayShadow = new Drawable();
        private Drawable rightStatValueShadow = new Drawable();

        public static string StatFont = "Verdana16";
        public static string SmallStatFont = "Verdana14";

        private static string valueFont = "Tiamat20";

        private Drawable background = new Drawable();
        /// <summary>
        /// Label width limit in pixels; a label measured wider than this is redrawn in
        /// SmallStatFont with tighter spacing.
        /// </summary>
        public static int MaxStatWidth = 300;
        public TwoStatsListItem(GameScreen.ActiveCampaignData activeCampaignData)
        {
            this.activeCampaignData = activeCampaignData;

            leftStatDisplayShadow.Tint = Color.black;
            leftStatValueShadow.Tint = Color.black;

            rightStatDisplayShadow.Tint = Color.black;
            rightStatValueShadow.Tint = Color.black;

            // Children take no mouse input themselves, so presses and flicks go to this row and to
            // the scroll pane handlers attached to it.
            this.MouseChildren = false;

            // Nine-slice centre region in normalised coordinates, which lets the background
            // stretch to the row size.
            background.NineRect = new Rect(.25f, .25f, .75f, .75f);

            // Shadows are added before the visible text so they draw underneath it.
            this.addChild(leftStatDisplayShadow);
            this.addChild(leftStatValueShadow);

            this.addChild(rightStatDisplayShadow);
            this.addChild(rightStatValueShadow);

            this.addChild(leftStatDisplay);
            this.addChild(leftStatValue);

            this.addChild(rightStatDisplay);
            this.addChild(rightStatValue);
        }

        public void Init(TwoStatItemData statData)
        {
            this.statData = statData;
            this.UpdateText();
            // Odd rows get a background and even rows drop it, giving alternating stripes. The
            // removal matters because the same item may be initialised again with different data.
            if (statData.Odd)
            {
                // Index 0 puts the background behind the shadows and the text.
                addChildAt(background, 0);
                background.LoadFromGraphicName("UIPhone_Stats_Background");
                background.Width = DrawableWidth - 10;
                background.Height = DrawableHeight - 2;
            }
            else
            {
                removeChild(background);
            }

            //Spacing for the left and right display columns
            int leftColumnWidth = LeftDisplayWidth + 20;

            // All operands are int, so the halving truncates before the float conversion. Example:
            // DrawableWidth 600, LeftDisplayWidth 200 and RightDisplayWidth 180 give
            // leftColumnWidth 220 and RightSpacing (600 - 220 - 180) / 2 = 100.
            float RightSpacing = ((DrawableWidth - leftColumnWidth - RightDisplayWidth) / 2);

            // Right-aligns the left label against the column edge, using the width UpdateText just
            // measured.
            leftStatDisplay.X = leftColumnWidth - leftStatDisplay.TextWidth;
            leftStatValue.X = leftColumnWidth + 10;

            // With the numbers above, the right value starts at 500 and its label ends 10 pixels
            // before it, at 490.
            rightStatDisplay.X = DrawableWidth - RightSpacing - rightStatDisplay.TextWidth - 10;
            rightStatValue.X = DrawableWidth - RightSpacing;

            // Each text is centred vertically in the row on its own height.
            leftStatDisplay.Y = (DrawableHeight - leftStatDisplay.TextHeight) / 2;
            leftStatValue.Y = (DrawableHeight - leftStatValue.TextHeight) / 2;

            rightStatDisplay.Y = (DrawableHeight - rightStatDisplay.TextHeight) / 2;
            rightStatValue.Y = (DrawableHeight - rightStatValue.TextHeight) / 2;

            // Shadows copy the final positions, so they must be set after the visible text is
            // placed.
            leftStatDisplayShadow.X = leftStatDisplay.X + 1;
            leftStatValueShadow.X = leftStatValue.X + 1;

            rightStatDisplayShadow.X = rightStatDisplay.X + 1;
            rightStatValueShadow.X = rightStatValue.X + 1;

            leftStatDisplayShadow.Y = leftStatDisplay.Y + 1;
            leftStatValueShadow.Y = leftStatValue.Y + 1;

            rightStatDisplayShadow.Y = rightStatDisplay.Y + 1;
            rightStatValueShadow.Y = rightStatValue.Y + 1;

            // The mouse area covers the whole row rectangle, not only the drawn text.
            AdditionalMouseRect = new Rect(0, 0, DrawableWidth, DrawableHeight);
        }

        /// <summary>
        /// Lets a containing scroll pane receive flicks and presses that land on this row. Pass the
        /// same delegates to RemoveScrollPaneEvents to detach them.
        /// </summary>
        public void AddScrollPaneEvents(DrawableEventDispatcher.FlickEventHandler flicked, DrawableEventDispatcher.EventHandler beginTouch)
        {
            this.Events.MouseFlick += flicked;
            this.Events.MouseDown += beginTouch;
        }

        public void RemoveScrollPaneEvents(DrawableEventDispatcher.FlickEventHandler flicked, DrawableEventDispatcher.EventHandler beginTouch)
        {
            this.Events.MouseFlick -= flicked;
            this.Events.MouseDown -= beginTouch;
        }
        
        public void AddChangeListener()
        {
            activeCampaignData.EventDispatcher.StatChanged += StatChangedEvent;
        }

        public void RemoveChangeListener()
        {
            activeCampaignData.EventDispatcher.StatChanged -= StatChangedEvent;
        }

        /// <summary>
        /// Changes to any other stat are ignored. A matching change redraws only the text; the
        /// positions set in Init stay as they are.
        /// </summary>
        private void StatChangedEvent(GameScreen.ActiveCampaignData activeCampaign, string statName)
        {
            if (statName == statData.LeftStatName || statName == statData.RightStatName)
            {
                UpdateText();
            }
        }

        /// <summary>
        /// Sets label and value text for both columns from the current stat values. Each label is
        /// first measured in a wide 500 pixel area, so its natural width can be compared with
        /// MaxStatWidth.
        /// </summary>
        private void UpdateText()
        {
            //Left Stat
            double statValue = activeCampaignData.UserData.StatHandler.GetStatValue(statData.LeftStatName);

            leftStatDisplay.TextAreaWidth = 500;
            leftStatDisplayShadow.TextAreaWidth = 500;

            string font = StatFont;

            leftStatDisplay.SetText(statData.LeftDisplayName + ":", StatFont);
            leftStatDisplayShadow.SetText(statData.LeftDisplayName + ":", font);

            // Example: a label measuring 340 pixels exceeds 300, so it is redrawn with
            // SmallStatFont, 0.75 spacing and a 300 pixel area.
            if (leftStatDisplay.TextWidth > MaxStatWidth)
            {
                leftStatDisplay.TextAreaWidth = MaxStatWidth;
                leftStatDisplayShadow.TextAreaWidth = MaxStatWidth;
                leftStatDisplay.SetText(statData.LeftDisplayName + ":", SmallStatFont, "left", .75f);
                leftStatDisplayShadow.SetText(statData.LeftDisplayName + ":", SmallStatFont, "left", .75f);
                font = SmallStatFont;
            }

            // Time stats are cast to long, dropping any fraction, before formatting.
            leftStatValue.SetText(statData.isTime ? Utils.FormatTime((long)statValue) : Utils.FormatBigNumber(statValue, false), valueFont);
            leftStatValueShadow.SetText(statData.isTime ? Utils.FormatTime((long)statValue) : Utils.FormatBigNumber(statValue, false), valueFont);

            // An empty RightStatName makes this a single-stat row. When a name is present, the
            // right children are added again so a reused row that had hidden them shows them.
            if (statData.RightStatName != String.Empty)
            {
                addChild(rightStatDisplayShadow);
                addChild(rightStatValueShadow);
                addChild(rightStatDisplay);
                addChild(rightStatValue);

                statValue = activeCampaignData.UserData.StatHandler.GetStatValue(statData.RightStatName);
                font = StatFont;

                rightStatDisplay.TextAreaWidth = 500;
                rightStatDisplayShadow.TextAreaWidth = 500;

                rightStatDisplay.SetText(statData.RightDisplayName + ":", StatFont);
                rightStatDisplayShadow.SetText(statData.RightDisplayName + ":", font);

                if (rightStatDisplay.TextWidth > MaxStatWidth)
                {
                    rightStatDisplay.TextAreaWidth = MaxStatWidth;
                    rightStatDisplayShadow.TextAreaWidth = MaxStatWidth;

                    rightStatDisplay.SetText(statData.RightDisplayName + ":", SmallStatFont, "left", .75f);
                    rightStatDisplayShadow.SetText(statData.RightDisplayName + ":", SmallStatFont, "left", .75f);

                    font = SmallStatFont;
                }

                rightStatValue.SetText(statData.isTime ? Utils.FormatTime((long)statValue) : Utils.FormatBigNumber(statValue, false), valueFont);
                rightStatValueShadow.SetText(statData.isTime ? Utils.FormatTime((long)statValue) : Utils.FormatBigNumber(statValue, false), valueFont);
            }
            else
            {
                removeChild(rightStatDisplayShadow);
                removeChild(rightStatValueShadow);
                removeChild(rightStatDisplay);
                removeChild(rightStatValue);
            }
        }
    }
}
