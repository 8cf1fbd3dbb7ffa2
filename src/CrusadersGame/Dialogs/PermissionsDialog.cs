/*
 * A modal dialog that asks the player to allow a permission. It shows a title, a description
 * chosen by text key, a screenshot, a settings note, an allow button and a close button. Show
 * stores the controller, description key and callback, pauses an active tutorial, lays out the
 * content for the current screen size and displays the dialog. Either button reports its result
 * through the callback and then hides the dialog, and hiding resumes an active tutorial.
 */
using CrusadersGame;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Dialogs
{
    public class PermissionsDialog : Dialog
    {
        /// <summary>
        /// Which button closed the dialog; passed to the callback given to Show.
        /// </summary>
        public enum PermissionsDialogResult
        {
            Allow,
            Close
        }

        protected Drawable background = new Drawable("UIPhone_TitledBackground");
        protected Drawable titleText = new Drawable();
        protected Drawable descText = new Drawable();
        protected Drawable noteText = new Drawable();
        protected Drawable screenshot = new Drawable("PermissionsScreenshot");
        protected DrawableButton allowButton =
            new DrawableButton("UIPhone_GenericGreenButton", String.Empty);

        protected DrawableButton closeButton =
          new DrawableButton("UIPhone_CloseButton", String.Empty);

        private CrusadersGameController controller;
        private Action<PermissionsDialogResult> callback;
        private string descTextKey;

        public PermissionsDialog(Drawable parentClip) : base(parentClip)
        {
            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);
            addChild(titleText);
            addChild(descText);
            addChild(noteText);
            addChild(screenshot);
            addChild(allowButton);
            addChild(closeButton);

            allowButton.OnClick = this.ClickedAllow;
            closeButton.OnClick = this.ClickedClose;

            // The allow button keeps a fixed 120 x 80 size instead of matching its label.
            allowButton.MatchTextSize = false;
            allowButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_allow"),
                "Tiamat20");
            allowButton.SetWidth(120);
            allowButton.SetHeight(80);
        }

        public void Show(CrusadersGameController controller, string descTextKey, Action<PermissionsDialogResult> callback)
        {
            this.controller = controller;
            this.descTextKey = descTextKey;
            this.callback = callback;

            // The tutorial is paused only when a controller is given and its tutorial is running.
            // Hide resumes it under the same check.
            if(controller != null && controller.TutorialActive)
            {
                controller.TutorialController.PauseForDialog();
            }

            this.Layout();
            ShowDialog(null);
        }

        private void ClickedAllow()
        {
            this.Close(PermissionsDialogResult.Allow);
        }

        private void ClickedClose()
        {
            this.Close(PermissionsDialogResult.Close);
        }

        /// <summary>
        /// The callback runs before the dialog is hidden, so it receives the result while the
        /// dialog is still shown.
        /// </summary>
        private void Close(PermissionsDialogResult result)
        {
            if(callback != null)
            {
                callback(result);
            }

            Hide(false);
        }

        /// <summary>
        /// Resumes the tutorial on any hide, including calls made from outside the dialog's
        /// buttons, whenever the controller's tutorial is active.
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
        /// Runs on each Show. Fonts and sizes are chosen for the screen, and the box height is the
        /// sum of the title, description, screenshot, note and close button heights plus 120 px of
        /// spacing.
        /// </summary>
        private void Layout()
        {
            string titleFont = "Tiamat36";
            string descFont = "Tiamat20";
            string noteFont = "Verdana18";
            int buffer = 150;
            // Scale is reset first, so a small-screen layout from an earlier Show does not carry
            // over.
            screenshot.ScaleX = 1;
            screenshot.ScaleY = 1;

            // Screens shorter than 600 px get smaller fonts, a 50 px side buffer instead of 150,
            // and the screenshot at 70% scale.
            if(GameSettings.ScreenHeight < 600)
            {
                titleFont = "Tiamat26";
                descFont = "Tiamat18";
                noteFont = "Verdana16";
                buffer = 50;
                screenshot.ScaleX = 0.7f;
                screenshot.ScaleY = 0.7f;
            }

            // Box width is the screen width minus the buffer, for example 1024 - 150 = 874 on a
            // screen at least 600 px tall.
            int r_iBoxWidth = GameSettings.ScreenWidth - buffer;

            titleText.SetTint(0xFF, 0xE8, 0x42);   // FFE842
            titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_title"),
                titleFont);
          
            descText.TextAreaWidth = r_iBoxWidth - 50;
            descText.TextAreaHeight = 1000;
            descText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey(this.descTextKey), descFont,
                "center");

            noteText.TextAreaWidth = r_iBoxWidth - 150;
            noteText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_settings_note"),
                noteFont);

            int m_iBoxHeight = (int)(titleText.TextHeight + descText.TextHeight + screenshot.Height + noteText.TextHeight +
                closeButton.Height + 120);

            // Layout Subviews
            Vector2 textDimensions = titleText.GetSprite().TextDimensions;
            // The title is centred horizontally from its measured text dimensions, 20 px from the
            // top.
            titleText.X = (r_iBoxWidth - textDimensions.x) * 0.5f;
            titleText.Y = 20f;

            noteText.X = 50;
            // The note's bottom is 15 px above the box bottom. The allow button is centred
            // horizontally with its bottom 10 px above the note.
            noteText.Y = m_iBoxHeight - 15 - noteText.TextHeight;
            
            // Bounds offsets are subtracted so placement uses the drawn edges rather than the
            // origin. This puts the close button 20 px in from the box's top-right corner.
            Rect closeBounds = closeButton.GetBounds();
            closeButton.X = r_iBoxWidth - closeBounds.xMax - 20;
            closeButton.Y = -closeBounds.yMin + 20;

            Rect buttonBounds = allowButton.GetBounds();
            allowButton.X = (r_iBoxWidth - buttonBounds.width) / 2f - buttonBounds.xMin;
            allowButton.Y = noteText.Y - buttonBounds.yMax - 10;

            descText.X = 25;
            descText.Y = 75;

            Rect screenshotBounds = screenshot.GetBounds();
            // The screenshot bounds are scaled by the 0.7 or 1 scale before the screenshot is
            // centred horizontally, 20 px below the description text.
            screenshotBounds = Utils.ScaleRect(screenshotBounds, screenshot.ScaleX, screenshot.ScaleY);
            screenshot.X = (r_iBoxWidth - screenshotBounds.width) / 2f - screenshotBounds.xMin;
            screenshot.Y = descText.Y + descText.TextHeight + 20 - screenshotBounds.yMin;

            // The dialog and its background both take the computed box size.
            DialogWidth = r_iBoxWidth;
            DialogHeight = m_iBoxHeight;

            background.Width = r_iBoxWidth;
            background.Height = m_iBoxHeight;
        }
    }
}
