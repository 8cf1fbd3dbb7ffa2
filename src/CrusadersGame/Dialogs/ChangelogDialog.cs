/*
 * Builds and runs a full-screen changelog dialog that frames a scrolling ChangelogList with a
 * title and a close control. The constructor picks phone or desktop artwork and, on console, swaps
 * the close button for a bottom context menu. Show must follow Init: it attaches the dialog to its
 * parent clip, lays it out, centres the title, and registers the dialog with DialogManager for
 * updates. Show also stores the last changelog entry as seen when user data was given. Layout
 * sizes everything from the screen size and runs again on every resolution change, and each run
 * rebuilds the list contents.
 */
using System.Collections.Generic;
using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs
{
    class ChangelogDialog : Dialog
    {
        UnityGameEngine.Display.Drawable background;
        DrawableButton close;
        Drawable text = new Drawable();
        ChangelogList changelogList = new ChangelogList();
        CrusadersGame.User.UserData userData;
        UnityEngine.Vector2 textDims;

        public ChangelogDialog(UnityGameEngine.Display.Drawable parentClip)
            : base(parentClip)
        {
            name = "Change Log Dialog";

            // Each branch pairs its own background image with its own NineRect, so changing an
            // image here means checking its rectangle too.
            if (UISettings.MobileChangeLog)
            {
                background = new Drawable("UIPhone_TitledBackground");
                close = new DrawableButton("UIPhone_CloseButton");
                background.NineRect = new Rect(.45f, .79f, .46f, .8f);
            }
            else
            {
                background = new Drawable("TitledBackgroundBoxSolid");
                close = new DrawableButton("CornerCloseButton");
                background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.8f);
            }

            addChild(background);
            addChild(changelogList);
            addChild(text);
            addChild(close);
            
            close.OnClick += CloseClicked;

            // On console the close button is detached again right after being added, so closing
            // there does not go through CloseClicked.
            if (GameSettings.IsConsole)
            {
                this.removeChild(close);

                ConsoleButtonData[] buttonData = new ConsoleButtonData[] {
                };

                // The bottom context menu must exist before Layout runs, because the console
                // branch of Layout sizes and positions it.
                SetBottomContextMenu(buttonData, true, true);
                this.addChild(bottomContextMenu);
            }
        }

        public void CloseClicked()
        {
            Hide(false);
        }

        public delegate void MessageBoxCallback(bool doSomething);

        public void Init(CrusadersGame.User.UserData userData)
        {
            this.userData = userData; // can be null
        }

        public void Show()
        {
            Active = true;

            // The dialog is attached and laid out before the title text exists, so the centring
            // inside Layout uses the old text size; the title is therefore centred again below
            // once its text is set.
            parentClip.addChild(this);
            Layout();

            string titleFont = UISettings.MobileChangeLog || GameSettings.IsConsole ? "Tiamat36" : "Tiamat19";
            text.SetText(Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("change_log_dialog_title"), titleFont, "left");
            textDims = text.GetSprite().TextDimensions;
            // Centres the title. For example, DialogWidth 1280 and a title 300 wide gives X = 490.
            text.X = (DialogWidth - textDims.x) / 2;
            text.Y = 15;

            ShowDialog(null);
            DialogManager.Instance.AddDialogToUpdate(this);

            List<Defs.ChangeLogDef> changelog = Defs.CrusadersGameDataSet.Instance.ChangeLogDefines;
            // Only the last entry's ID is saved. ChangelogList walks the list from its end, so
            // this is the entry shown at the top.
            if (userData != null) userData.SetLastChangelogSeen(changelog[changelog.Count - 1].ID, null);
        }

        public override void ResolutionChanged(int width, int height)
        {
            base.ResolutionChanged(width, height);
            Layout();
        }

        /// <summary>
        /// Console layouts shrink the usable area by the unsafe margins on both sides, so a
        /// 1920-wide screen with UnsafeSpaceSide 96 gives a 1728-wide dialog.
        /// </summary>
        public void Layout()
        {
            // in console we need to account for safe space and extra space for the bottom context menu
            int width = GameSettings.ScreenWidth;
            int height = GameSettings.ScreenHeight;
            if (GameSettings.IsConsole)
            {
                width = GameSettings.ScreenWidth - (2 * GameSettings.UnsafeSpaceSide);
                height = GameSettings.ScreenHeight - (2 * GameSettings.UnsafeSpaceEnd);
            }

            DialogWidth = width;
            DialogHeight = height;
            int changelogSpacingX = 30;
            int changelogSpacingY = 70;

            changelogList.X = changelogSpacingX;
            changelogList.Y = changelogSpacingY;
            // The list is inset 30 on the left and keeps 15 on the right (1.5 × 30). With width
            // 1280 it gets 1235 wide, and with height 720 it gets 640 tall (720 − 70 − 10).
            changelogList.Layout(width - (int)(1.5f * changelogSpacingX), height - changelogSpacingY - 10);

            close.X = DialogWidth - close.Width;
            close.Y = 0;

            textDims = text.GetSprite().TextDimensions;
            text.X = (width - textDims.x) / 2;

            background.Width = DialogWidth;
            background.Height = DialogHeight;

            if (GameSettings.IsConsole)
            {
                bottomContextMenu.Layout(width, 60);

                bottomContextMenu.X = 0;
                // The background is shortened by the menu height so the menu sits below it, offset
                // by the menu's BackgroundOffset.
                background.Height -= bottomContextMenu.Height;
                bottomContextMenu.Y = background.Height - bottomContextMenu.BackgroundOffset;
                // The list is laid out a second time because its first height ignored the bottom
                // menu; each call rebuilds the list's items.
                changelogList.Layout(width - (int)(1.5f * changelogSpacingX), (int)background.Height - changelogSpacingY - 10);
            }
        }
        
        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);
        }

        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            // The list takes vertical stick input first, and other axis input falls through to the
            // base dialog.
            if (changelogList.OnGamepadAxis(axis, mode, vector)) return true;

            // Normal Behaviour
            return base.OnGamepadOwnerAxis(axis, mode, vector);
        }
    }
}
