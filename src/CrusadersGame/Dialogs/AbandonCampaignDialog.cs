/*
 * Builds a fixed 505 by 353 confirmation dialog for abandoning a campaign, with a warning strip,
 * two signs, localized description text and Abandon and Cancel buttons. Show stores a callback,
 * attaches the dialog to its parent clip and displays it. Either button then calls the callback,
 * with true for Abandon or false for Cancel, and hides the dialog.
 */
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Data;

namespace CrusadersGame.Dialogs
{
    public class AbandonCampaignDialog : Dialog
    {
        private Drawable background;

        private DrawableButton okButton = new DrawableButton("Button_SimpleGreen", "OK");
        private DrawableButton cancelButton = new DrawableButton("UI_GenericRedButton", "Cancel");

        private Drawable warningBG = new Drawable("UI_RoughBGBox");
        private Drawable yeildSign = new Drawable("ResetYieldSign");
        private Drawable noRewardsSign = new Drawable("ResetNoRewardsSign");
        private Drawable text = new Drawable();
        private int boxWidth = 505;
        private int boxHeight = 353;
        /// <summary>
        /// Replaced on every Show; while it is null, the buttons only hide the dialog.
        /// </summary>
        private Action<bool> callbackFunction;

        public AbandonCampaignDialog(Drawable parentClip)
            : base(parentClip)
        {
            background = new Drawable("BGStandard");
            text.X = 24;
            text.Y = 129;
            // The text area is 90% of the box width and 75% of its height, 454.5 by 264.75.
            text.TextAreaWidth = boxWidth * .9f;
            text.TextAreaHeight = boxHeight * .75f;
            this.name = "Abandon Campaign Box";
            
            background.NineRect = new Rect(.4f, .4f, .6f, .6f);
            background.Width = boxWidth;
            background.Height = boxHeight;

            warningBG.NineRect = new Rect(.4f, .4f, .6f, .6f);
            warningBG.X = 24;
            warningBG.Y = 36;
            warningBG.Width = 453;
            warningBG.Height = 72;

            yeildSign.X = 163;
            yeildSign.Y = 67;

            noRewardsSign.X = 321;
            noRewardsSign.Y = 67;

            addChild(background);
            addChild(text);
            addChild(warningBG);
            addChild(yeildSign);
            addChild(noRewardsSign);

            okButton.SetWidth(100);
            cancelButton.SetWidth(100);

            // Splits the leftover width into three equal gaps; with both buttons 100 wide this is
            // (505 - 200) / 3 = 101, so Abandon sits at x 101 and Cancel at 101 + 100 + 101 = 302.
            int padding = (int)(boxWidth - okButton.Width - cancelButton.Width) / 3;

            okButton.MatchTextSize = false;
            okButton.SetWidth(100);
            okButton.SetButtonText("Abandon", "Tiamat14", "left", 1);

            cancelButton.MatchTextSize = false;
            cancelButton.SetWidth(100);
            cancelButton.SetButtonText("Cancel", "Tiamat14", "left", 1);

            // Places the buttons so that their bottom edge leaves half a button height of margin
            // at the bottom of the box.
            okButton.Y = boxHeight - okButton.Height * 1.5f;
            okButton.X = padding;

            cancelButton.Y = okButton.Y;
            cancelButton.X = okButton.X + okButton.Width + padding;

            addChild(okButton);
            addChild(cancelButton);

            cancelButton.OnClick += ClickedCancel;
            okButton.OnClick += ClickedOK;
            DialogWidth = boxWidth;
            DialogHeight = boxHeight;

            // The text comes from the text definition keyed abandon_campaign_dialog_desc.
            text.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("abandon_campaign_dialog_desc"), "Tiamat26", "center", 1);
        }

        public void ClickedCancel()
        {
            if (callbackFunction != null)
            {
                callbackFunction(false);
            }
            Hide();
        }

        /// <summary>
        /// The callback runs before Hide is called.
        /// </summary>
        public void ClickedOK()
        {
            if (callbackFunction != null)
            {
                callbackFunction(true);
            }
            Hide();
        }

        /// <summary>
        /// Construction alone does not attach the dialog; this method stores the callback and adds
        /// the dialog to parentClip before ShowDialog runs.
        /// </summary>
        public void Show(Action<bool> callbackFunction)
        {
            this.Active = true;
            this.callbackFunction = callbackFunction;
            parentClip.addChild(this);
            ShowDialog();
        }
    }
}
