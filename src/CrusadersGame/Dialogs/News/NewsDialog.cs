/*
 * Hosts a NewsPanel inside a fixed-width titled dialog. The constructor builds the background,
 * localized title, close button and panel. It wires the panel's ParentLayout to this dialog's
 * Layout so the frame resizes whenever the panel changes content. Show passes the user data to the
 * panel, lays out and opens the dialog. A panel button can close this dialog and open the
 * changelog dialog through ShowChangeLog. Gamepad buttons go to the panel first and fall back to
 * the base dialog. Focus changes enable or disable the panel's bumper hints.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using UnityGameEngine.Dialogs;
using System;
using CrusadersGame.User;
using CrusadersGame.GameScreen;
using BestHTTP;

namespace CrusadersGame.Dialogs.News
{
    public class NewsDialog : Dialog
    {
        private readonly int FixedWidth = 620;
        private readonly int FixedHeight = 585;

        private Drawable background = new Drawable("TitledBackgroundBoxSolid");

        private Drawable title;
        private DrawableButton closeButton = new DrawableButton("CornerCloseButton", string.Empty);

        private int selectedNews = 0;
        private UserData userData;
        private NewsPanel newsPanel = new NewsPanel();

        private const int button_width = 100;
        private const int button_height = 35;
        private const int button_spacing = 8;

        public NewsDialog(Drawable parentClip)
            : base(parentClip)
        {
            this.DialogWidth = FixedWidth;
            this.DialogHeight = FixedHeight;

            // Nine-slice split points for the background graphic, so it can stretch to any dialog
            // size without distorting its edges.
            background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
            background.Width = DialogWidth;
            background.Height = DialogHeight;

            this.addChild(background);

            title = new Drawable();
            title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("quick_button_news_tooltip"), "Tiamat36", "left", 1f);
            this.addChild(title);

            closeButton.MinimumClickRegionSize = 80;
            this.addChild(closeButton);

            closeButton.OnClick = CloseClicked;

            ClickBackgroundToClose = true;

            // The panel calls back into Layout whenever it shows a different news item, because
            // the background height depends on the panel height.
            newsPanel.ParentLayout = Layout;
            newsPanel.ShowChangeLog = ShowChangeLog;
            this.addChild(newsPanel);

            if(GameSettings.IsConsole)
            {
                // On console the close button is taken off screen and an empty bottom context menu
                // is shown instead.
                removeChild(closeButton);

                ConsoleButtonData[] buttons =
                {
                };
                SetBottomContextMenu(buttons);
                addChild(bottomContextMenu);
            }
        }

        private void ShowChangeLog()
        {
            // Closes this dialog before opening the changelog, using the userData stored by Show.
            CloseClicked();
            GameDialogs.Instance.ShowChangelogDialog(userData);
        }


        private void CloseClicked()
        {
            this.Hide();
        }

        public void Show(UserData userData)
        {
            this.userData = userData;
            newsPanel.Init(userData);
            Layout();
            ShowDialog();
        }

        #region Dialog

        public void Layout()
        {
            // Centres the title on the larger of its drawable width and its text width; title.Y is
            // fixed at 10.
            title.X = (background.Width - Math.Max(title.Width, title.TextWidth))/ 2;
            title.Y = 10;

            closeButton.X = background.Width - closeButton.Width;
            closeButton.Y = 0;

            // The panel is laid out first so its Width and Height are current before it is
            // centred; a panel 556 wide sits at (620 - 556) / 2 = 28.
            newsPanel.Layout();
            newsPanel.X = (FixedWidth - newsPanel.Width) / 2;
            newsPanel.Y = 70;
            
            // The background shrinks or grows to end 16 below the panel, replacing the fixed
            // height set in the constructor.
            background.Height = newsPanel.Y + newsPanel.Height + 16;

            if(GameSettings.IsConsole)
            {
                // Console uses its own height formula from the title text height, then hangs the
                // context menu from the bottom of the background.
                background.Height = title.TextHeight + newsPanel.Height + 38;
                bottomContextMenu.Layout(DialogWidth, 60);
                bottomContextMenu.X = background.X;
                bottomContextMenu.Y = background.Y + background.Height;
            }
        }

        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            // The panel gets first chance at each button; only buttons it does not consume reach
            // the base dialog.
            if (newsPanel.OnGamepadButton(button, mode))
                return true;

            return base.OnGamepadOwnerButton(button, mode);
        }

        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            // Axis input is never handled here.
            return false;
        }

        protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            base.ChangeFocusEvent(newOwner);

            // Bumper hints are enabled only while this dialog itself is the gamepad focus owner.
            newsPanel.ChangeFocusEvent(this == newOwner);
        }
        #endregion
    }
}
