/*
 * Dialog that offers a choice between watching an ad and skipping, with the idol count each choice
 * yields and a fixed "+25%" bonus graphic. The constructor builds and places every child once,
 * using placeholder counts. Show fills in the two counts, stores the caller's callback and opens
 * the dialog. Each button passes its choice to that callback, true for Watch and false for Skip,
 * and then hides the dialog.
 */
using System;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Dialogs
{
    public class IdlesAdBuffPrompt : Dialog
    {
        private Drawable background;

        /// <summary>
        /// Set by Show and kept until the next Show; a button click calls it once, and when it is
        /// null the click only hides the dialog.
        /// </summary>
        private Action<bool> callbackFunction;

        private UniformScaledGraphic idolIcon = new UniformScaledGraphic(64, 64, 2f);
        private Drawable idolPercentText = new Drawable();

        private DrawableButton okButton = new DrawableButton("Button_SimpleGreen", "Watch");
        private DrawableButton cancelButton = new DrawableButton("UI_GenericRedButton", "Skip");

        private UniformScaledGraphic idolIconPass = new UniformScaledGraphic(32, 32, 1f);
        private Drawable idolCountPass = new Drawable();

        private UniformScaledGraphic idolIconWatch = new UniformScaledGraphic(32, 32, 1f);
        private Drawable idolCountWatch = new Drawable();

        private Drawable text = new Drawable();
        private Drawable title = new Drawable();

        public IdlesAdBuffPrompt(Drawable parentClip) : base(parentClip)
        {
            background = new Drawable("UIPhone_TitledBackground");

            DialogWidth = 400;
            DialogHeight = 280;

            text.TextAreaWidth = DialogWidth - 40;

            text.X = 20;

            name = "Idle Ad Prompt";

            background.NineRect = new Rect(0.5f, 0.6f, 0.6f, 0.7f);
            background.Width = DialogWidth;
            background.Height = DialogHeight;
            
            addChild(background);

            addChild(text);
            addChild(title);

            title.SetText(Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_ad_title"),
                "Tiamat36",
                "left",
                1f);
            title.SetTint(new Color(255 / 255f, 230 / 255f, 64 / 255f));
            // Centers the title horizontally, and vertically within the 60-pixel band at the top
            // of the background.
            title.X = (DialogWidth - title.TextWidth) / 2;
            title.Y = (60 - title.TextHeight) / 2;

            okButton.SetWidth(100);
            cancelButton.SetWidth(100);

            // Splits the width left after both 100-pixel buttons into three equal gaps: (400 − 100
            // − 100) / 3 = 66, so Watch sits at X 66 and Skip at 66 + 100 + 66 = 232.
            var paddingBetweenButtons = (int)(DialogWidth - okButton.Width - cancelButton.Width) / 3;

            // The buttons sit 2.5 button heights above the bottom edge, which leaves room for the
            // idol count rows placed beneath them.
            okButton.Y = DialogHeight - okButton.Height * 2.5f;
            okButton.X = paddingBetweenButtons;

            cancelButton.Y = okButton.Y;
            cancelButton.X = okButton.X + okButton.Width + paddingBetweenButtons;

            addChild(idolIcon);
            
            idolPercentText.SetText("+25%", "Tiamat36", "left", 1f);

            idolIcon.SetGraphicByName("Icon_Idol_Monkey", 1);
            // The icon is shifted left by half the bonus text's width so icon and "+25%" sit near
            // the middle together; the text starts 60 pixels right of the icon.
            idolIcon.X = (DialogWidth - (idolIcon.MaxWidth + idolPercentText.TextWidth / 2)) / 2;
            idolIcon.Y = 70;

            idolPercentText.X = idolIcon.X + 60;
            idolPercentText.Y = idolIcon.Y + 15;

            // The body text starts 10 pixels below the icon's full box height.
            text.Y = idolIcon.Y + idolIcon.MaxHeight + 10;

            text.SetText(Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("idol_ad_text"),
                "Verdana16",
                "left",
                1f);

            addChild(idolIconPass);
            addChild(idolCountPass);
            addChild(idolIconWatch);
            addChild(idolCountWatch);

            idolIconPass.SetGraphicByName("Icon_Idol_Monkey", 1);
            idolCountPass.SetText("x0 Idols", "Verdana16", "left", 1f);

            // The Skip row sits under the Skip button and shows the idols without the ad; the
            // Watch row below mirrors it under Watch.
            idolIconPass.X = cancelButton.X;
            idolIconPass.Y = cancelButton.Y + cancelButton.Height + 3;

            idolCountPass.X = idolIconPass.X + idolIconPass.MaxWidth + 3;
            idolCountPass.Y = idolIconPass.Y;

            idolIconWatch.SetGraphicByName("Icon_Idol_Monkey", 1);
            idolCountWatch.SetText("x0 Idols", "Verdana16", "left", 1f);

            idolIconWatch.X = okButton.X;
            idolIconWatch.Y = okButton.Y + okButton.Height + 3;

            idolCountWatch.X = idolIconWatch.X + idolIconWatch.MaxWidth + 3;
            idolCountWatch.Y = idolIconWatch.Y;

            idolIconWatch.SetGraphicByName("Icon_Idol_Monkey", 1);
            idolCountWatch.SetText("x0 Idols", "Verdana16", "left", 1f);

            addChild(idolPercentText);
            addChild(okButton);
            addChild(cancelButton);

            cancelButton.OnClick += ClickedCancel;
            okButton.OnClick += ClickedOK;
        }

        public void ClickedCancel()
        {
            if (callbackFunction != null)
            {
                callbackFunction(false);
            }
            
            Hide(false);
        }

        public void ClickedOK()
        {
            if (callbackFunction != null)
            {
                callbackFunction(true);
            }

            Hide(false);
        }

        /// <summary>
        /// idols goes under Skip and adIdols under Watch, replacing the "x0 Idols" placeholders;
        /// positions are not recomputed, so a longer count extends to the right.
        /// </summary>
        public void Show(int idols, int adIdols, Action<bool> callbackFunction)
        {
            this.callbackFunction = callbackFunction;
            idolCountWatch.SetText("x" + adIdols + " Idols", "Verdana16", "left", 1f);
            idolCountPass.SetText("x" + idols + " Idols", "Verdana16", "left", 1f);

            ShowDialog(null);
        }
    }
}
