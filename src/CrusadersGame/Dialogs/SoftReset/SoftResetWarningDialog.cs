/*
 * Shows a confirmation before the current adventure is completed and reports the player's choice
 * through a callback: true for Complete and false for cancel or close. Show fills the dialog from
 * a ResetInfo and lays out the text, the Divine Favor display and the reward display, which
 * appears only when the adventure has first-clear rewards. While the dialog is open it listens for
 * gold gains and refreshes the Divine Favor figure. Hide removes that listener, clears the static
 * IsOpen flag and fires the Twitch close hook. On console the mouse buttons are replaced by a
 * gamepad Complete button and a bottom context menu. When completion is forced, the cancel and
 * close paths are removed.
 */
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using CrusadersGame.User;
using CrusadersGame.Defs;
using UnityGameEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.GamePad;
using CrusadersGame.Effects;

namespace CrusadersGame.Dialogs.SoftReset
{
    public class SoftResetWarningDialog : Dialog
    {
        /// <summary>
        /// Shared by every instance. Show sets it to true as its last step, and Hide sets it back
        /// to false.
        /// </summary>
        public static bool IsOpen = false;

        protected GenericDialogBackground background;

        protected DrawableButton okButton, cancelButton;
        protected DropShadowText okText, cancelText;

        protected Drawable firstTextChunk;
        protected Drawable secondTextChunk;

        private DivineFavorIncreaseDisplay divineFavorDisplay;
        private AdventureRewardDisplay rewardDisplay;

        private TwitchPlaysInstrumentedWindow twitch;

        /// <summary>
        /// Set on each Show. ClickedOK, AdConfirmed(false) and VideoWatched call it with true, and
        /// Dismiss calls it with false.
        /// </summary>
        private Action<bool> callbackFunction;

        private UserResetHandler.ResetInfo resetInfo;

        /// <summary>
        /// boxHeight is the full height used when rewards are shown. Layout treats any smaller
        /// height it receives as the no-rewards case.
        /// </summary>
        protected int boxWidth = 500;
        protected int boxHeight = 470;

        /// <summary>
        /// Stored by Show before it calls Layout, because Layout uses it to decide whether the OK
        /// button is centred alone or paired with Cancel.
        /// </summary>
        private bool forceComplete = false;

#region gamepad
        /// <summary>
        /// Stops OnGoldGained from being subscribed twice when Show is called again without a Hide
        /// in between.
        /// </summary>
        private bool goldListenerAdded;
        private ConsoleButton completeButton = new ConsoleButton();
        private SimpleTimer buttonEnabledTimer = new SimpleTimer();
#endregion

        public SoftResetWarningDialog(Drawable parentClip) : base(parentClip)
        {
            twitch = new TwitchPlaysInstrumentedWindow();

            // The background's close button goes through Dismiss, so closing the dialog counts as
            // declining.
            background = new GenericDialogBackground("Complete Adventure", boxWidth, boxHeight, new Action(Dismiss));
            addChild(background);

            firstTextChunk = new Drawable();
            secondTextChunk = new Drawable();
            addChild(firstTextChunk);
            addChild(secondTextChunk);

            divineFavorDisplay = new DivineFavorIncreaseDisplay();
            addChild(divineFavorDisplay);

            rewardDisplay = new AdventureRewardDisplay();
            addChild(rewardDisplay);

            okButton = new DrawableButton("Button_SimpleGreen", "");
            okButton.addChild(okText = new DropShadowText());
            addChild(okButton);

            cancelButton = new DrawableButton("Button_SimpleRed", "");
            cancelButton.addChild(cancelText = new DropShadowText());
            addChild(cancelButton);

            this.SetGameObjectName("Soft Reset Warning");

            background.chainFlair.BottomLeft.RemoveFromParent();
            background.chainFlair.BottomRight.RemoveFromParent();

            // The label is a separate DropShadowText child. Layout centres it inside the fixed
            // 130x60 button.
            okButton.MatchTextSize = false;
            okText.SetText("Complete", "Tiamat18", "left", 1);

            cancelButton.MatchTextSize = false;
            cancelText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("cancel_button"), "Tiamat18", "left", 1);

            cancelButton.OnClick += this.Dismiss;
            okButton.OnClick += ClickedOK;


            // On console the mouse buttons leave the display list but still exist. Layout still
            // sizes them, and the console Complete button copies okButton.Y.
            if(GameSettings.IsConsole)
            {
                removeChild(okButton);
                removeChild(cancelButton);

                ConsoleButtonData data = new ConsoleButtonData(GamepadButton.A, "$Complete", "Tiamat22");
                completeButton.Init(data);
                addChild(completeButton);

                ConsoleButtonData[] buttonData = new ConsoleButtonData[]{

                };

                // At construction forceComplete is still false, so the second argument here is
                // always true.
                SetBottomContextMenu(buttonData, !forceComplete);
                addChild(bottomContextMenu);
            }

            // This first Layout runs before any text is set, so the text heights are empty. Show
            // calls Layout again once the text is present.
            Layout(boxWidth, boxHeight);

            firstTextChunk.SetText("Completing your current adventure will send\nyou back to the Realm Map.", "Verdana12", "center");
            secondTextChunk.SetText("Your champions' levels will reset for your next adventure, but all equipment, inventory items, and Divine Favor will be carried over.", "Verdana12", "center");

            twitch.TwitchButtons.Add(okButton);
            twitch.TwitchButtons.Add(cancelButton);

            if (GameSettings.IsConsole)
            {
                // Re-sets the same strings in a console font. The text heights change, and the
                // next Layout picks them up.
                firstTextChunk.SetText(firstTextChunk.GetText(), "Tiamat16", "center");
                secondTextChunk.SetText(secondTextChunk.GetText(), "Tiamat16", "center");
            }
        }

        public DrawableButton OKButton
        {
            get { return okButton; }
        }

        /// <summary>
        /// The callback gets false before the dialog hides. The cancel button and the background
        /// close button both use this path.
        /// </summary>
        public void Dismiss()
        {
            if (callbackFunction != null)
            {
                callbackFunction(false);
            }

            Hide();
        }

        /// <summary>
        /// This does not hide the dialog; the callback decides what happens next. Both buttons are
        /// disabled so a second click or an A press cannot fire the callback again, and Show
        /// enables them again.
        /// </summary>
        public void ClickedOK()
        {
            SoundPlayer.Instance.PlaySound(Sounds.UIConfirm);
            if (callbackFunction != null)
            {
                callbackFunction(true);
            }

            okButton.Enabled = false;
            cancelButton.Enabled = false;
        }

        /// <summary>
        /// With true, an ad plays and VideoWatched finishes the flow. With false, completion goes
        /// ahead at once without the bonus.
        /// </summary>
        protected void AdConfirmed(bool watch)
        {
            if (watch)
            {
                IncentivizedAdsManager.Instance.WatchAvailableVideo(VideoWatched, "Soft Reset Ad Bonus");
            }
            else
            {
                if (callbackFunction != null)
                    callbackFunction(true);
            }
        }

        private void VideoWatched()
        {
            resetInfo.BonusAdWatched = true;
            // The reward is raised by a quarter. For example, 7 becomes 8.75, which rounds to 9.
            // Math.Round uses banker's rounding by default, so 10 becomes 12.5, which rounds to
            // 12.
            resetInfo.ResetCurrency = (int)Math.Round(1.25 * resetInfo.ResetCurrency);
            CrusadersGame.User.UserData.Instance.AdWatched();
            if (callbackFunction != null)
                callbackFunction(true);
        }

        public override void Hide(bool instant = false)
        {
            // Unsubscribes from whatever ActiveCampaignData is current at the time Hide runs.
            RemoveGoldListener(CrusadersGame.User.UserData.Instance.ActiveCampaignData);
            IsOpen = false;
            if (twitch.OnClose != null)
            {
                twitch.OnClose();
            }
            base.Hide(instant);
        }

        /// <summary>
        /// The steps must stay in this order. forceComplete and the reward state have to be known
        /// before Layout, and IsOpen is set just before the dialog appears.
        /// </summary>
        public virtual void Show(UserResetHandler.ResetInfo resetInfo, Action<bool> callbackFunction, bool forceComplete)
        {
            Active = true;
            this.resetInfo = resetInfo;

            okButton.Enabled = true;
            cancelButton.Enabled = true;

            this.callbackFunction = callbackFunction;
            parentClip.addChild(this);

            this.forceComplete = forceComplete;
            // Forced mode leaves Complete as the only way out. The else branch adds back the
            // cancel and close buttons in case a previous forced Show removed them. On console
            // they are then removed again.
            if (forceComplete)
            {
                cancelButton.RemoveFromParent();
                background.CloseButton.RemoveFromParent();
            }
            else
            {
                addChild(cancelButton);
                background.addChild(background.CloseButton);

                if(GameSettings.IsConsole)
                {
                    removeChild(cancelButton);
                    background.removeChild(background.CloseButton);
                }
            }

            UserData ud = CrusadersGame.User.UserData.Instance;
            AdventureDef def = resetInfo.AdventureBeforeReset;
            def.UpdateObjectiveCompleted();
            // The reward display is initialised only when there are rewards. Otherwise it stays
            // out of the display list.
            bool noRewards = def.FirstRewards.Count == 0;
            if (def.FirstRewards.Count > 0)
            {
                rewardDisplay.Init(ud, def);
            }

            if (noRewards)
            {
                removeChild(rewardDisplay);
            }
            else
            {
                addChild(rewardDisplay);
            }

            string totalString = UserResetHandler.GetIdolsBonusString(resetInfo.ResetCurrencyPercentBonus);
            string earnedString = "x" + Utils.FormatBigNumber((double)resetInfo.ResetCurrency, false);
            string goldString = "Based on your " + ud.StatHandler.GoldGained + " gold collected this Adventure";
            divineFavorDisplay.Init(def.CampaignDef.ResetCurrency, resetInfo.ResetCurrency, resetInfo.ResetCurrencyAmountBonus, ud.StatHandler.GoldGained);
            AddGoldListener(ud.ActiveCampaignData);

            // Without rewards the box shrinks by the reward display's height. With a display 100
            // high, Layout gets 370, which is below 470, and it takes the no-rewards branch.
            float h = noRewards ? boxHeight - rewardDisplay.Height : boxHeight;
            Layout(boxWidth, (int)h);
            IsOpen = true;

            ShowDialog();
        }

        private void AddGoldListener(ActiveCampaignData acd)
        {
            if(!goldListenerAdded)
            {
                acd.EventDispatcher.GoldGained += OnGoldGained;
                goldListenerAdded = true;
            }
        }

        private void RemoveGoldListener(ActiveCampaignData acd)
        {
            if(goldListenerAdded)
            {
                acd.EventDispatcher.GoldGained -= OnGoldGained;
                goldListenerAdded = false;
            }
        }

        /// <summary>
        /// The event arguments are ignored. This replaces the ResetInfo passed to Show with a
        /// freshly generated one, so a later VideoWatched scales the fresh amount.
        /// </summary>
        private void OnGoldGained(ActiveCampaignData e, double data1, bool data2)
        {
            this.resetInfo = CrusadersGame.User.UserData.Instance.ResetHandler.GenerateCurrentResetInfo();
            divineFavorDisplay.UpdateGold(resetInfo.ResetCurrency, resetInfo.ResetCurrencyAmountBonus, resetInfo.GoldEarned);
        }

        public override void FinishSlide()
        {
            base.FinishSlide();
        }

        private void EnableButtons()
        {
            okButton.Enabled = true;
            cancelButton.Enabled = true;
        }

        /// <summary>
        /// Stacks the content top to bottom: the first text at Y 40, the second text 10 below it,
        /// the favor box 10 below that, the rewards 15 below, then the buttons. Each item is
        /// centred horizontally.
        /// </summary>
        public void Layout(int width, int height)
        {
            background.Layout(width, height);

            int btnToBGPaddingY = 10;
            int txtHPadding = 45;

            firstTextChunk.X = txtHPadding;
            firstTextChunk.Y = 40;
            firstTextChunk.TextAreaWidth = width - (2 * txtHPadding);

            secondTextChunk.X = txtHPadding;
            secondTextChunk.Y = firstTextChunk.Y + firstTextChunk.TextHeight + 10;
            secondTextChunk.TextAreaWidth = width - (2 * txtHPadding);

            divineFavorDisplay.X = (width - divineFavorDisplay.BoxWidth) / 2;
            divineFavorDisplay.Y = secondTextChunk.Y + secondTextChunk.TextHeight + 10;

            rewardDisplay.X = (width - (rewardDisplay.BoxWidth)) / 2;
            rewardDisplay.Y = divineFavorDisplay.Y + divineFavorDisplay.BoxHeight + 15;

            okButton.SetWidth(130);
            okButton.SetHeight(60);

            cancelButton.SetWidth(130);
            cancelButton.SetHeight(60);

            // The no-rewards case is detected purely from the height Show passes in.
            if (height < boxHeight)
            {// no rewards case! it happens!
                okButton.Y = divineFavorDisplay.Y + divineFavorDisplay.BoxHeight + (btnToBGPaddingY * 2);
            }
            else
            {
                okButton.Y = rewardDisplay.Y + rewardDisplay.Height + btnToBGPaddingY;
            }
            
            if (forceComplete)
                okButton.X = (width - okButton.Width) / 2f;
            else
                okButton.X = (((width - (okButton.Width + 22 + cancelButton.Width)) / 2f));

            cancelButton.X = okButton.X + okButton.Width + 22;
            cancelButton.Y = okButton.Y;

            okText.X = (okButton.Width - okText.TextWidth) / 2f;
            okText.Y = (okButton.Height - okText.TextHeight) / 2f;

            cancelText.X = (cancelButton.Width - cancelText.TextWidth) / 2f;
            cancelText.Y = (cancelButton.Height - cancelText.TextHeight) / 2f;

            DialogWidth = width;
            DialogHeight = height;

            if(GameSettings.IsConsole)
            {
                completeButton.X = (width - completeButton.Width) / 2;
                completeButton.Y = okButton.Y;

                
                // On console the background is laid out again so it ends below the Complete
                // button, and the context menu sits along that new bottom edge.
                int newHeight = (int)(completeButton.Y + completeButton.Height + rewardDisplay.X);
                background.Layout(width, newHeight);

                bottomContextMenu.Layout(width, 60);
                bottomContextMenu.X = background.X;
                bottomContextMenu.Y = newHeight;
            }
        }

        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    case GamepadButton.A:
                        // A is consumed even while OK is disabled, so a repeated press after
                        // confirming does nothing.
                        if (okButton.Enabled)
                            ClickedOK();
                        return true;
                }
            }

            // With forced completion every other input is swallowed here, so the base class never
            // handles a back or close.
            if (forceComplete)
                return true;
            return base.OnGamepadOwnerButton(button, mode);
        }

        protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            base.ChangeFocusEvent(newOwner);

            // The console Complete button is enabled only while this dialog owns gamepad focus.
            completeButton.Enabled = this == newOwner;
        }
    }
}
