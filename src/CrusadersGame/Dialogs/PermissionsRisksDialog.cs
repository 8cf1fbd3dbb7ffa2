/*
 * Shows a modal warning with a title, a risk description looked up by text key, and two buttons
 * that report Allow or Close to the caller's callback. Show stores the key and callback, pauses an
 * active tutorial, lays out and shows the dialog. Either button invokes the callback, if there is
 * one, and then Hide, which resumes the tutorial. Layout scales with screen width and switches to
 * smaller fonts and margins on screens under 600 pixels tall.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    public class PermissionsRisksDialog : Dialog
    {
        protected Drawable background = new Drawable("UIPhone_TitledBackground");
        protected Drawable titleText = new Drawable();
        protected Drawable descText = new Drawable();
        protected DrawableButton allowButton = new DrawableButton("UIPhone_GenericGreenButton", String.Empty);
        protected DrawableButton closeButton = new DrawableButton("UIPhone_GenericRedButton", String.Empty);

        private CrusadersGameController controller;
        private Action<PermissionsDialog.PermissionsDialogResult> callback;
        private string risksTextKey;

        /// <summary>
        /// With MatchTextSize off, both buttons stay 200 by 100 whatever their labels.
        /// </summary>
        public PermissionsRisksDialog(Drawable parentClip) : base(parentClip)
        {
            background.NineRect = Drawable.DefaultNineRect;
            this.addChild(background);
            this.addChild(titleText);
            this.addChild(descText);
            this.addChild(allowButton);
            this.addChild(closeButton);
            this.allowButton.OnClick = this.ClickedAllow;
            this.closeButton.OnClick = this.ClickedClose;

            this.allowButton.MatchTextSize = false;
            this.allowButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_allow"), "Tiamat20", "left", 1.0f);
            this.allowButton.SetWidth(200);
            this.allowButton.SetHeight(100);

            this.closeButton.MatchTextSize = false;
            this.closeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_understand"), "Tiamat20", "left", 1.0f);
            this.closeButton.SetWidth(200);
            this.closeButton.SetHeight(100);
        }

        /// <summary>
        /// The controller may be null; then tutorial pausing is skipped.
        /// </summary>
        public void Show(CrusadersGameController controller, string risksTextKey, Action<PermissionsDialog.PermissionsDialogResult> callback)
        {
            this.controller = controller;
            this.risksTextKey = risksTextKey;
            this.callback = callback;

            if (controller != null && controller.TutorialActive)
            {
                controller.TutorialController.PauseForDialog();
            }

            this.Layout();
            this.ShowDialog(null);
        }

        private void ClickedAllow()
        {
            Close(PermissionsDialog.PermissionsDialogResult.Allow);
        }

        private void ClickedClose()
        {
            Close(PermissionsDialog.PermissionsDialogResult.Close);
        }

        /// <summary>
        /// The callback is invoked before Hide and the tutorial resume; without a callback the
        /// dialog simply closes.
        /// </summary>
        private void Close(PermissionsDialog.PermissionsDialogResult result)
        {
            if (this.callback != null)
            {
                this.callback.Invoke(result);
            }

            Hide();
        }

        /// <summary>
        /// TutorialActive is read again here, so a tutorial that ended while the dialog was open is
        /// not resumed.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            if (controller != null && controller.TutorialActive)
            {
                controller.TutorialController.ResumeAfterDialog();
            }

            base.Hide(instant);
        }

        /// <summary>
        /// Width is the screen width minus 300, or minus 50 on screens under 600 tall, so a
        /// 1280-wide screen gives 980. The description wraps with 25 pixels on each side, and the
        /// height is the title and description heights plus one button height plus 80.
        /// </summary>
        private void Layout()
        {
            string titleFont = "Tiamat36";
            string descFont = "Tiamat20";

            int marginSide = 300;
            if (GameSettings.ScreenHeight < 600) // smallest iphone
            {
                titleFont = "Tiamat26";
                descFont = "Tiamat18";
                marginSide = 50;
            }

            int dialogWidth = GameSettings.ScreenWidth - marginSide;

            this.titleText.SetTint(255, 232, 66);
            this.titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_warning"), titleFont, "left", 1.0f);

            this.descText.TextAreaWidth = dialogWidth - 50;
            this.descText.TextAreaHeight = 1000;
            this.descText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey(risksTextKey), descFont, "center", 1.0f);

            // Read after both SetText calls so the text heights match the new fonts and width.
            int dialogHeight = (int)(this.titleText.TextHeight + this.descText.TextHeight + this.closeButton.Height + 80);

            Vector2 titleSize = this.titleText.GetSprite().TextDimensions;
            this.titleText.X = (dialogWidth - titleSize.x) / 2;
            this.titleText.Y = 20;

            this.descText.X = 25;
            this.descText.Y = 75;

            Rect allowButtonRect = this.allowButton.GetBounds();
            // Allow's right edge ends 10 pixels left of centre and Close starts 10 pixels right of
            // it. Subtracting yMin places each button's top 20 pixels below the description.
            this.allowButton.X = (dialogWidth / 2f) - allowButtonRect.xMax - 10;
            this.allowButton.Y = this.descText.Y + this.descText.TextHeight - allowButtonRect.yMin + 20;

            Rect closeButtonRect = this.closeButton.GetBounds();
            this.closeButton.X = (dialogWidth / 2f) - allowButtonRect.xMin + 10;
            this.closeButton.Y = this.descText.Y + this.descText.TextHeight - closeButtonRect.yMin + 20;

            this.DialogWidth = dialogWidth;
            this.DialogHeight = dialogHeight;

            this.background.Width = dialogWidth;
            this.background.Height = dialogHeight;
        }
    }
}
