/*
 * A full-screen dialog for an exception raised during loading. Show displays a fixed apology
 * message beside an image, a support button, and the exception text below them. It reports the
 * exception to the server before opening, and clicking the background closes the dialog.
 */
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs{
    public class LoadingExceptionDialog : Dialog{

        Drawable background;
        Drawable backgroundBounds;
        Drawable text = new Drawable();
        Drawable errorText = new Drawable();
        Drawable sadFeng = new Drawable("SadFeng");

        DrawableButton supportButton = new DrawableButton("Button_SimpleGreen");

        /// <summary>
        /// Sized to the screen at construction, with a 90% black blocker and no dialog sounds.
        /// </summary>
        public LoadingExceptionDialog(Drawable parentClip) : base(parentClip){

            PlayDialogSounds = false;
            DialogWidth = GameSettings.ScreenWidth;
            DialogHeight = GameSettings.ScreenHeight;

            BlockerInfo.BlockerColor = new Color(0, 0, 0, 0.9f);

            text.TextAreaWidth = DialogWidth * 0.9f;
            text.TextAreaHeight = DialogHeight * 0.9f;


            this.name = "Exception Log";

            addChild(text);
            addChild(errorText);
            addChild(sadFeng);
            addChild(supportButton);

            errorText.TextAreaWidth = 600;

            var buttonText = CrusadersGameDataSet.Instance.GetTextDefineByKey("get_support_button_text");
            supportButton.SetButtonText(buttonText, "Tiamat14");
            // Clicking the background closes the dialog, which the on-screen message tells the
            // player to do.
            ClickBackgroundToClose = true;

            supportButton.OnClick = SupportClicked;

        }

        void SupportClicked() {
            CrusadersGame.User.UserData.Instance.GameRef.OpenSupportURL();
        }

        /// <summary>
        /// The image and the message are centred as one group with a 25 px gap. Example: a 200 px
        /// image and 400 px of text in a 1920-wide dialog give 625 total, so the image sits at X =
        /// 647.5 and the text at 872.5.
        /// </summary>
        public void Show(string exception) {

            Active = true;

            parentClip.addChild(this);

            var errorMessageString = "An error has occur. \n\n This error has been automatically reported to us.\n\n Click to dismiss this dialog. \n\nYou may have to restart your game to continue.\n\n Carry on nothing to see here <.<.";

            errorMessageString = errorMessageString.Replace("$(game_id)", "" + GameSettings.UserID);

            errorText.SetText(errorMessageString, "Tiamat16");

            var sfText = sadFeng.Width + errorText.TextWidth + 25;

            sadFeng.X = (DialogWidth - sfText) / 2;
            errorText.X = sadFeng.X + sadFeng.Width + 25;

            sadFeng.Y = DialogHeight * 0.05f;
            errorText.Y = 25;

            // The button is right-aligned with the message and bottom-aligned with the image.
            supportButton.X = errorText.X + errorText.TextWidth - supportButton.Width;
            supportButton.Y = sadFeng.Y + sadFeng.Height - supportButton.Height;

            text.SetText(exception, "Verdana14");

            text.X = DialogWidth * 0.05f;

            // The exception text starts 60 px below the message, inset 5% from the left.
            text.Y = errorText.Y + errorText.TextHeight + 60;

            // Reported before ShowDialog, so the report is sent even while the dialog is still
            // opening.
            ServerRequests.Instance.ReportException(exception);

            ShowDialog();
        }



    }

}
