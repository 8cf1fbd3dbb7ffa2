/*
 * Shows every language definition as a grid of buttons, and picking one saves that language and
 * shows a message box. Show reuses buttons from earlier calls and creates new ones only when there
 * are more languages. It lays them out three per row and disables the button for the current
 * language. Layout then positions the background, title and close button before the dialog is
 * shown.
 */
using CrusadersGame.Defs;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityEngine;


namespace CrusadersGame.Dialogs
{
    class SelectLanguageDialog : Dialog
    {
        private Drawable title;
        private Drawable background = new Drawable("UIPhone_TitledBackground");
        private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

        private List<DrawableButton> languageOptions = new List<DrawableButton>();

        public SelectLanguageDialog(Drawable parentClip)
            : base(parentClip)
        {
            DialogWidth = 460;
            DialogHeight = 260;

            background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
            background.Width = DialogWidth;
            background.Height = DialogHeight;

            title = new Drawable();
            title.Tint = Color.yellow;
            title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("select_language_title"), "Tiamat36", "left");

            addChild(background);
            addChild(title);
            addChild(closeButton);

            closeButton.OnClick = OnCloseButtonClicked;

            // Clicking outside the dialog closes it as well as the close button.
            ClickBackgroundToClose = true;
        }

        void OnCloseButtonClicked()
        {
            Hide(false);
        }

        public void Show()
        {
            // Every previous button is detached first, and those still needed are re-added below,
            // so extra buttons from a longer list stay off the dialog.
            for (int curChild = 0; curChild < languageOptions.Count; ++curChild)
            {
                removeChild(languageOptions[curChild]);
            }

            const int leftMargin = 25;
            const int topMargin = 80;

            int currentX = leftMargin;
            int currentY = topMargin;

            const int NUM_ITEMS_PER_ROW = 3;

            const int BUTTON_WIDTH = 130;
            const int BUTTON_HEIGHT = 45;
            const int SPACER = 10;

            List<LanguageDef> languageDefines = CrusadersGameDataSet.Instance.LanguageDefines;
            for (int i = 0; i < languageDefines.Count; ++i)
            {
                // A new row starts at every third language: buttons sit at X 25, 165 and 305, and
                // rows at Y 80, 135, 190.
                if ((i > 0) && ((i % NUM_ITEMS_PER_ROW) == 0))
                {
                    currentX = leftMargin;
                    currentY += BUTTON_HEIGHT + SPACER;
                }

                // Buttons are reused by position, so the same button may show a different language
                // on a later call.
                DrawableButton languageOptionButton = null;
                if (languageOptions.Count > i)
                {
                    languageOptionButton = languageOptions[i];
                }
                else
                {
                    languageOptionButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
                    languageOptions.Add(languageOptionButton);
                }

                addChild(languageOptionButton);
                languageOptionButton.X = currentX;
                languageOptionButton.Y = currentY;
                languageOptionButton.MatchTextSize = false;
                languageOptionButton.SetWidth(BUTTON_WIDTH);
                languageOptionButton.SetHeight(BUTTON_HEIGHT);

                languageOptionButton.SetButtonText(languageDefines[i].Name, "Tiamat16", "left");
                // The current language's button is disabled, so it cannot be chosen again.
                languageOptionButton.Enabled = (languageDefines[i].ID != GameSettings.LanguageID);

                AddClickClosure(languageOptionButton, languageDefines[i]);

                currentX += BUTTON_WIDTH + SPACER;
            }

            Layout();
            ShowDialog();
        }

        /// <summary>
        /// Passing def as a parameter gives each button's lambda its own value; a lambda over the
        /// loop index i would see its final value.
        /// </summary>
        public void AddClickClosure(DrawableButton button, LanguageDef def)
        {
            button.OnClick = () => LanguageSelected(def);
        }

        void LanguageSelected(LanguageDef def)
        {
            // The choice is saved at once, and the message text comes from the data set's text
            // keys.
            GameSettings.Instance.SaveLocalLanguage(def.ID);
            GameDialogs.Instance.ShowPrettyMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("restart_language_text"), string.Empty, CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"));
        }

        public void Layout()
        {
            background.Width = DialogWidth;
            background.Height = DialogHeight;

            // The close button sits one and a half button widths from the right edge and is
            // centred vertically in a 70-pixel band at the top.
            closeButton.X = DialogWidth - (closeButton.Width * 3 / 2);
            closeButton.Y = (70 - closeButton.Height) / 2;

            // The title is centred using the larger of its drawable width and its measured text
            // width.
            title.X = (background.Width - Math.Max(title.Width, title.TextWidth)) / 2;
            title.Y = 10;
        }
    }
}
