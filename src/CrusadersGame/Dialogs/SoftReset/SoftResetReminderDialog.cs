/*
 * Shows a gold-bordered dialog saying the current objective is done. It offers to complete the
 * adventure now or keep playing for more Divine Favor. Show stores the controller, the adventure
 * and an optional confirm callback, fills in the texts, lays everything out and opens the dialog.
 * Accepting runs the callback and hides the dialog; refusing fires the tutorial's
 * reset-reminder-dismissed event and hides it. In Twitch Plays mode a 10-second timer takes the
 * refuse path by itself, and each exit stops that timer first. On console the flair and mouse
 * buttons give way to a bottom context menu with only gamepad A.
 */
namespace CrusadersGame.Dialogs.SoftReset
{
    using System;
    using CrusadersGame.Defs;
    using CrusadersGame.GameScreen;
    using CrusadersGame.GameUtils;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.Dialogs;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    public class SoftResetReminderDialog : Dialog
    {
        protected const int IconSize = 50;

        private AdventureDef adventureDef;
        private Action ConfirmCallback;
        private CrusadersGameController controller;

        private Drawable background = new Drawable("ContainerBox2");
        private Drawable iconHolder = new Drawable("AchievementNotificationIconHolder");
        private UniformScaledGraphic adventureIcon = new UniformScaledGraphic(IconSize, IconSize);
        private Drawable borderFlareLeft = new Drawable("Achievement_Flair");
        private Drawable borderFlareRight = new Drawable("Achievement_Flair");
        private GenericDialogBackground.FlairContainer backgroundFlair = new GenericDialogBackground.FlairContainer();
        private Drawable firstText = new Drawable();
        private Drawable secondText = new Drawable();
        private Drawable thirdText = new Drawable();
        private ResponseButtonsHolder responseButtons = new ResponseButtonsHolder("Complete", "Continue", "Tiamat16");
        protected int boxWidth = 450;
        protected int boxHeight = 255;

        // Twitch play only.
        private SimpleTimer twitchDismiss = new SimpleTimer();

        public SoftResetReminderDialog(Drawable parentClip)
            : base(parentClip)
        {
            this.background.NineRect = Drawable.DefaultNineRect;
            this.background.Width = this.boxWidth;
            this.background.Height = this.boxHeight;
            this.background.Tint = UIConstants.GoldBorder;
            // A negative X scale mirrors the left flare, so both sides can share one graphic.
            this.borderFlareLeft.ScaleX *= -1;
            this.backgroundFlair.Init();
            foreach (var flair in this.backgroundFlair.AllFlairs())
            {
                flair.Tint = UIConstants.GoldBorder;
            }

            this.responseButtons.AcceptButton.OnClick = this.OnConfirm;
            this.responseButtons.RefuseButton.OnClick = this.OnCancel;

            this.addChild(this.background);
            this.addChild(this.backgroundFlair);
            this.addChild(this.iconHolder);
            this.addChild(this.adventureIcon);
            this.addChild(this.borderFlareLeft);
            this.addChild(this.borderFlareRight);
            this.addChild(this.firstText);
            this.addChild(this.secondText);
            this.addChild(this.thirdText);
            this.addChild(this.responseButtons);

            if (GameSettings.IsConsole)
            {
                this.removeChild(this.backgroundFlair);
                this.removeChild(this.borderFlareLeft);
                this.removeChild(this.borderFlareRight);
                // The response buttons are detached on console, but Layout still positions them,
                // and the second text's centring uses their Y.
                this.removeChild(this.responseButtons);
                var buttonData = new[]
                {
                    new ConsoleButtonData(GamepadButton.A, "$Complete", "Tiamat22"),
                };
                this.SetBottomContextMenu(buttonData, true);
                this.addChild(this.bottomContextMenu);
            }
        }

        private void OnConfirm()
        {
            // Stopping the timer first keeps it from calling OnCancel later on a dialog that is
            // already closed.
            this.twitchDismiss.Stop();
            if (this.ConfirmCallback != null)
            {
                this.ConfirmCallback();
            }

            this.Hide();
        }

        private void OnCancel()
        {
            this.twitchDismiss.Stop();
            // The controller is set only in Show, so OnCancel, including the timer path, needs
            // Show to have run.
            this.controller.TutorialEvents.FireResetReminderDismissed();
            this.Hide();
        }

        public void Show(CrusadersGameController controller, AdventureDef adventureDef, Action confirmCallback = null)
        {
            this.controller = controller;
            this.adventureDef = adventureDef;
            this.ConfirmCallback = confirmCallback;
            this.adventureIcon.SetGraphicByID(adventureDef.GraphicID);

            // The wrap widths are set before the texts, so text heights and Layout use 85% of the
            // box width, which is 382.5 for 450.
            this.secondText.TextAreaWidth = this.boxWidth * 0.85f;
            this.thirdText.TextAreaWidth = this.boxWidth * 0.85f;
            this.firstText.SetText("You have completed the current objective!", "Tiamat20");
            this.secondText.SetText("Would you like to complete the adventure now and claim your reward or continue playing to increase your earned Divine Favor?", "Tiamat14", "center");
            this.thirdText.SetText("(Complete this adventure at any time from the top left menu)", "Tiamat12", "center");

            // Layout runs before ShowDialog, so the dialog appears already arranged.
            this.Layout(this.boxWidth, this.boxHeight);

            this.ShowDialog(null);

            if (GameSettings.IsTwitchPlays)
            {
                // After 10 seconds the dialog dismisses itself as if refused, unless a response
                // has stopped the timer first.
                this.twitchDismiss.Start(10f, this.OnCancel);
            }
        }

        public void Layout(int width, int height)
        {
            this.backgroundFlair.TopLeft.X = this.backgroundFlair.BottomLeft.X = -9f;
            this.backgroundFlair.TopRight.X = this.backgroundFlair.BottomRight.X = this.background.Width + 9f;
            this.backgroundFlair.TopLeft.Y = this.backgroundFlair.TopRight.Y = -9f;
            // The flair corners sit 9 units outside the box. The bottom pair is raised to Height -
            // 31, which is 224 for a box 255 high.
            this.backgroundFlair.BottomLeft.Y = this.backgroundFlair.BottomRight.Y = this.background.Height - 31f;
            this.iconHolder.X = (width - this.iconHolder.Width) / 2;
            // A negative Y places the icon holder over the top edge of the box.
            this.iconHolder.Y = -47;
            this.borderFlareLeft.X = this.iconHolder.X + 92;
            this.borderFlareLeft.Y = this.iconHolder.Y;
            this.borderFlareRight.X = this.iconHolder.X + 121;
            this.borderFlareRight.Y = this.iconHolder.Y;
            // The icon is centred in its holder, then nudged 2 units right and 10 down. The flares
            // at holder X + 92 and X + 121 sit alongside it.
            this.adventureIcon.X = this.iconHolder.X + 2 + ((this.iconHolder.Width - IconSize) / 2);
            this.adventureIcon.Y = this.iconHolder.Y + 10;

            this.firstText.X = (width - this.firstText.TextWidth) / 2;
            this.firstText.Y = 25;

            this.thirdText.X = (width - this.thirdText.TextAreaWidth) / 2;
            this.thirdText.Y = height - this.thirdText.TextHeight - 20;

            // The buttons sit one and a half button heights above the bottom line of text, which
            // leaves half a button height between them.
            this.responseButtons.Y = this.thirdText.Y - (3 * this.responseButtons.Height / 2);

            this.responseButtons.Layout(width);

            this.secondText.X = (width - this.secondText.TextAreaWidth) / 2;
            var secondTextOffset = this.firstText.Y + this.firstText.TextHeight;
            // The second text is centred between the bottom of the first text and the top of the
            // buttons. If the first text ends at 50, the buttons start at 180 and the block is 60
            // high, Y = 50 + (180 - 50 - 60) / 2 = 85.
            this.secondText.Y = secondTextOffset + ((this.responseButtons.Y - secondTextOffset - this.secondText.TextHeight) / 2);

            if (GameSettings.IsConsole)
            {
                this.bottomContextMenu.Layout(width, 60);
                this.bottomContextMenu.X = this.background.X;
                // On console the context menu, 60 high, hangs just below the box.
                this.bottomContextMenu.Y = this.background.Height;
            }
        }

        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    case GamepadButton.A:
                        // Gamepad A repeats OnConfirm's steps: stop the timer, run the callback,
                        // hide.
                        this.twitchDismiss.Stop();
                        if (this.ConfirmCallback != null)
                        {
                            this.ConfirmCallback();
                        }

                        this.Hide();
                        return true;
                }
            }

            // Every other button and every non-Down mode goes to the base Dialog.
            return base.OnGamepadOwnerButton(button, mode);
        }
    }
}
