/*
 * Shows a small panel for the DPS ad buff. When no such buff is active it offers a green buff-up
 * button with a pulsing glow, and when one is active it shows that buff's countdown in the same
 * slot. Init decides which state to show, and the user event handlers run it again when the buff
 * is activated, cools down to zero or expires. Clicking the button or the background opens the
 * buff-up dialog, and Show and Hide attach the panel to the parent given at construction or detach
 * it.
 */
using UnityGameEngine.Core;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class AdBuffDisplay : Drawable
    {
        private Drawable parentClip;
        /// <summary>
        /// Keeps Init, which the handlers call again and again, from subscribing twice; the
        /// subscriptions stay on the first campaign data's dispatcher.
        /// </summary>
        private bool listenersAdded;
        /// <summary>
        /// The active DPS ad buff, or null when there is none; the countdown reads its
        /// RemainingTime.
        /// </summary>
        private BuffDef adBuff;
        protected ActiveCampaignData activeCampaignData;
        /// <summary>
        /// While true, each finished glow cycle starts another.
        /// </summary>
        private bool glowing;
        Drawable background = new Drawable("UI_BuffMeUpBackground");
        Drawable glow = new Drawable("UI_BuffMeUpBorderGlow");
        UniformScaledGraphic buffIcon = new UniformScaledGraphic(46, 46, 1f);
        DrawableButton buffUpButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        Drawable timerText = new Drawable();
        SimpleTween glowTween = new SimpleTween();

		public AdBuffDisplay(Drawable parentClip)
		{
            this.parentClip = parentClip;

            buffIcon.SetGraphicByName("UIPhone_BuffButton");
            buffIcon.Y = 1f;
            buffIcon.X = 1f;

            addChild(background);
			addChild(buffIcon);

            // Once added, the glow lies above the button, so it takes no mouse input and clicks
            // reach what is under it.
            glow.MouseEnabled = false;
            glow.MouseChildren = false;

			buffUpButton.OnClick = BuffUpClicked;
            buffUpButton.MatchTextSize = false;
            buffUpButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_up_button"), "Tiamat14", "left", 1f);
            buffUpButton.SetWidth (90);
            buffUpButton.SetHeight (24);
            buffUpButton.X = 40f;
			buffUpButton.Y = 12f;

			// The timer sits in the same slot as the button; ShowTimer and ShowBuffAvailable swap
			// between them.
			timerText.X = 40f;
			timerText.Y = 13f;
			timerText.TextAreaWidth = 90f;
            timerText.SetText("00:00:00", "Tiamat14", "center", 1f);

            // Clicks anywhere on the background open the dialog too, not only clicks on the
            // button.
            background.Events.MouseClick += Events_MouseClick;
        }

        public bool Showing
        {
            get
            {
                // True while the panel is attached to any parent, which Show and Hide control.
                return Parent != null;
            }
        }


        public void Show()
        {
            parentClip.addChild(this);
        }

        public void Hide()
        {
            parentClip.removeChild(this);
        }


        void Events_MouseClick(Drawable e)
        {
            BuffUpClicked();
        }

        void BuffUpClicked()
        {
            GameDialogs.Instance.ShowBuffUpDialog();
        }

        public void Init(ActiveCampaignData activeCampaignData)
        {
            this.activeCampaignData = activeCampaignData;

            if (!listenersAdded)
            {
                activeCampaignData.UserData.EventDispatcher.BuffActivated += BuffActivatedEvent;
                activeCampaignData.UserData.EventDispatcher.BuffCooldown += BuffCooldownEvent;
                activeCampaignData.UserData.EventDispatcher.BuffExpired += BuffExpiredEvent;

                listenersAdded = true;
            }

            // Reset before a state is chosen; ShowBuffAvailable sets it again, while in the timer
            // state the glow loop ends after its current cycle.
            glowing = false;

            adBuff = activeCampaignData.UserData.BuffHandler.GetDPSAdBuff();
            if (adBuff == null)
            {
                // Any exception from the ad manager is logged with its stack trace and the panel
                // is hidden.
                try
                {
                    if (IncentivizedAdsManager.Instance.AdAvailable || true)
                    {
                        ShowBuffAvailable();
                    }
                    else
                    {
                        Hide();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.Log("Exception: IncentivizedAdsManager:\n" + e.StackTrace);
                    Hide();
                }
            }
            else
            {
                ShowTimer();
            }
        }

        private void ShowTimer()
        {
            glowing = false;

            Show();
            removeChild(buffUpButton);
            removeChild(glow);
            addChild(timerText);

            UpdateCooldownText();
        }

        private void UpdateCooldownText()
        {
            // Requires adBuff to be non-null; every caller checks this first.
            string cooldownStr = Utils.FormatCountdown(adBuff.RemainingTime, true);
            timerText.SetText(cooldownStr, "Tiamat14", "center", 1f);
        }

        public void ShowBuffAvailable()
        {
            Show();
            addChild(buffUpButton);
            addChild(glow);
            glowing = true;
            GlowRepeat();
        }

        private void GlowRepeat()
        {
            if (glowing)
            {
                // Alpha follows sin(t) as t runs from 0 to PI over a duration of 2: it starts at
                // 0, reaches 1 at PI/2 and is back to 0 at PI, so each cycle is one fade in and
                // out.
                glowTween.Init((float t) =>
                {
                    glow.Alpha = (float)System.Math.Sin(t);
                }, SimpleTween.EaseLinear, 0f, (float)System.Math.PI, 2);
                // Re-arming on finish loops the pulse, and once glowing is false the chain stops.
                glowTween.OnFinish = GlowRepeat;
            }
        }

        private void BuffExpiredEvent(UserData e)
        {
            // The panel reloads only when the tracked buff has run out; Init then queries the buff
            // again and picks the matching state.
            if (adBuff != null && adBuff.RemainingTime == 0)
            {
                Init(activeCampaignData);
            }
        }

        private void BuffCooldownEvent(UserData e)
        {
            if (adBuff != null && adBuff.RemainingTime == 0)
            {
                Init(activeCampaignData);
            }

            // Checked again because Init may have replaced adBuff, possibly with null.
            if (adBuff != null)
            {
                UpdateCooldownText();
            }
        }

        private void BuffActivatedEvent(UserData e, BuffDef def)
        {
            BuffDef newAdBuff = activeCampaignData.UserData.BuffHandler.GetDPSAdBuff();
            // Activations of other buffs are ignored; only the buff that is now the DPS ad buff
            // triggers a reload.
            if (newAdBuff != null && def.ID == newAdBuff.ID)
            {
                Init(activeCampaignData);
            }
        }
    }
}
