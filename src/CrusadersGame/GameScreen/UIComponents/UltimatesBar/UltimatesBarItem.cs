/*
 * Draws one ultimate-attack button: the attack icon, a dark overlay that shrinks as the cooldown
 * runs out, a countdown text, a lock icon when the rules forbid ultimates, and a tooltip shown
 * while the button is held. Instances are pooled by UltimatesBar, so the constructor subscribes to
 * hero and area events once and Init rebinds the button to a hero and its ultimate.
 * UpdateButtonEnabled derives the enabled state from the attack and the hero and is re-run by
 * those events, by clicks and when a cooldown starts or ends. Update and cooldown timer events
 * refresh the countdown.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents.UltimatesBar
{
    public class UltimatesBarItem : Drawable
    {
        public Action<Hero, AttackDef> OnUltimateUsed;

        protected Hero hero;
        protected AttackDef ultimateAttack;
        public int Hotkey;

        private CrusadersGameController gameController;
        private ToolTipData toolTipData;

        protected DropShadowText hotkeyText = new DropShadowText();
        protected DrawableButton backgroundButton = new DrawableButton("UltimatesBarItem_Button");
        protected Drawable cooldownText = new Drawable();
        protected Drawable lockIcon = new Drawable("Icon_UI_Lock");
		protected UniformScaledGraphic attackIcon = new UniformScaledGraphic(30, 30, 1);
        protected Drawable cooldownOverlay = new Drawable();
        private ColoredGameToolTip coloredGameToolTip = new ColoredGameToolTip();

        private Drawable listeningFor;

        public UltimatesBarItem(CrusadersGameController gameController)
        {
            this.gameController = gameController;

            // The lock icon is attached here and later kept or removed by Init depending on the
            // rules.
            addChild(backgroundButton);
            addChild(attackIcon);
            addChild(hotkeyText);
            addChild(lockIcon);

            attackIcon.MouseEnabled = false;

            backgroundButton.OnClick = UltimateClicked;

            toolTipData = new ToolTipData(gameController);

            // The tooltip opens on mouse down over the button and closes on the next mouse up
            // anywhere, through a one-time MouseUp subscription.
            backgroundButton.background.Events.MouseDown += ShowTooltipAndListenForUp;

            gameController.ActiveCampaignData.EventDispatcher.HeroKilled += HeroKilledEvent;
            gameController.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChangedEvent;
            gameController.ActiveCampaignData.EventDispatcher.HeroAttacksEnabledChanged += HeroAttacksEnabledChanged;

            lockIcon.MouseChildren = false;
            lockIcon.MouseEnabled = false;

            cooldownOverlay.Alpha = 0.7f;
            cooldownOverlay.MouseEnabled = false;

            // The hotkey label is detached at the end, so it is not drawn even though Init sets
            // its text and SetHotkeyEnabled its colours.
            removeChild(hotkeyText);
        }

        private void ShowTooltipAndListenForUp(Drawable e)
        {
            ShowToolTip(e);

            listeningFor = e;
            MouseUpdater.Instance.MouseUp += HideTooltipAndStopListening;
        }

        private void HideTooltipAndStopListening(Vector2 e)
        {
            HideToolTip(listeningFor);

            listeningFor = null;
            MouseUpdater.Instance.MouseUp -= HideTooltipAndStopListening;
        }

        private void AreaChangedEvent(ActiveCampaignData e, AreaLevel data, bool wasUserAction)
        {
            UpdateButtonEnabled();
        }

        /// <summary>
        /// Needs Init to have set hero and ultimateAttack. When the rules forbid ultimates it
        /// leaves the locked, disabled state from Init untouched; missing rules count as allowed
        /// here.
        /// </summary>
        public void UpdateButtonEnabled()
        {
            if (gameController.CurrentRules != null && !gameController.CurrentRules.AllowUltimates)
            {
                return;
            }

            // Queued attacks show disabled frame 3, other disabled states frame 0. The button is
            // enabled only when the ultimate is ready and not queued, the hero is alive with
            // attacks enabled, and the hero is not already running this ultimate.
            backgroundButton.DisabledFrame = (ultimateAttack.Queued) ? 3 : 0;
            backgroundButton.Enabled = ultimateAttack.Ready && !ultimateAttack.Queued 
				&& hero.Alive 
				&& hero.AttacksEnabled
				&& ((hero.CurrentAttack == null) || (hero.CurrentAttack.AttackDef != ultimateAttack));

            attackIcon.Greyscale = !hero.Alive || !hero.AttacksEnabled;

            SetHotkeyEnabled(backgroundButton.Enabled);
        }

        private void HeroKilledEvent(ActiveCampaignData e, Hero heroKilled)
        {
            if (heroKilled == hero)
            {
                UpdateButtonEnabled();
            }
        }

        private void HeroAttacksEnabledChanged(ActiveCampaignData e, Hero changed)
        {
            if (changed == hero)
                UpdateButtonEnabled();
        }

        private void ShowToolTip(Drawable e)
        {
            toolTipData.BuildFrom(hero, ultimateAttack);

            coloredGameToolTip.Init(toolTipData, "center");

            coloredGameToolTip.SetBackground("BGThin");
            coloredGameToolTip.SetArrow(true, "ToolTip_AboveArrow");
            coloredGameToolTip.SetGarnishes(true, true);
            coloredGameToolTip.Show(DialogManager.Instance.GetUILayer(), attackIcon.ScreenX + attackIcon.MaxWidth / 2, ScreenY, ColoredGameToolTip.Position.Above);
        }

        private void HideToolTip(Drawable e)
        {
            coloredGameToolTip.Hide();
        }

        /// <summary>
        /// The button state is refreshed right after the callback so a change it makes, such as
        /// queuing the attack, shows at once; without a callback the click does nothing.
        /// </summary>
        public void UltimateClicked()
        {
            if (OnUltimateUsed != null)
            {
                OnUltimateUsed(hero, ultimateAttack);
                UpdateButtonEnabled();
            }
        }

        public Hero Hero
        {
            get
            {
                return hero;
            }
        }

        /// <summary>
        /// Binds the button to a hero's current ultimate; UltimatesBar calls it again when the
        /// ultimate changes, and UpdateCooldownText when a cooldown ends. The cooldown-timer
        /// handler is subscribed only on the first call.
        /// </summary>
        public virtual void Init(Hero hero, int hotkey)
        {
            if (!eventsAdded)
            {
                eventsAdded = true;

                gameController.ActiveCampaignData.EventDispatcher.HeroUltimateAttackTimerChanged += AttackCooldownChanged;
            }

            this.hero = hero;
            this.Hotkey = hotkey;
            ultimateAttack = hero.UltimateAttack;

			attackIcon.SetGraphicByID(ultimateAttack.AttackIconId);

            UpdateButtonEnabled();

            // The lock overrides the state UpdateButtonEnabled just computed: when ultimates are
            // forbidden the lock is shown and the button and hotkey are disabled.
            if (gameController.CurrentRules != null && !gameController.CurrentRules.AllowUltimates)
            {
                addChild(lockIcon);
                backgroundButton.Enabled = false;
                SetHotkeyEnabled(false);
            }
            else
            {
                removeChild(lockIcon);
            }

            // A hotkey of -1 gives an empty label.
            hotkeyText.SetText((Hotkey == -1) ? String.Empty : Hotkey.ToString(), UIConstants.VerdanaFont.Verdana9);

            // Seeds lastCooldownRemaining from the truncated timer before UpdateCooldownText
            // compares it with the rounded-up value: at 4.5 seconds the values are 4 and 5 and
            // nothing extra runs, while at 0.5 they are 0 and 1 and the enabled state is
            // refreshed. Once the timer has reached 0 this stores 0, so the nested
            // UpdateCooldownText does not call Init again.
            lastCooldownRemaining = (int)ultimateAttack.CooldownTimer;
            UpdateCooldownText();
        }

        private void SetHotkeyEnabled(bool enabled)
        {
            hotkeyText.Alpha = (enabled) ? 1f : 0.5f;
            hotkeyText.Tint = (enabled) ? Color.white : new Color(0.8f, 0.8f, 0.8f);
        }

        bool eventsAdded;
        protected int lastCooldownRemaining = 0;

        private void AttackCooldownChanged(ActiveCampaignData e, Hero hero, AttackDef attack)
        {
            if (this.hero == hero &&this.ultimateAttack == attack)
            {
                UpdateCooldownText();
            }
        }

        float cooldownTick = 0f;

        public virtual void UpdateCooldownText()
        {
            // Rounds the remaining time up, so 0.2 seconds still shows as one second.
            int cooldown = (int)Math.Ceiling(ultimateAttack.CooldownTimer);

            if (cooldown > 0)
            {
                // The overlay is re-inserted at the text's index, which moves the text above it so
                // the countdown is drawn over the dark overlay.
                removeChild(cooldownOverlay);
                addChild(cooldownText);
                addChildAt(cooldownOverlay, getChildIndex(cooldownText));

                int remainder = 0;
                // The text is minutes and seconds with at least two digits each; remainder is 0
                // here, so the hour part stays empty. 125 seconds gives 2 minutes and 5 seconds,
                // shown as 02:05; 45 seconds shows as 00:45; 12 minutes print as 12: without
                // padding.
                int remainderMinutes = cooldown / 60;
				int remainderSeconds = cooldown - (remainder * 60 * 60) - (remainderMinutes * 60);

                string hours = (remainder > 0) ? remainder + ":" : string.Empty;
                if (remainder > 0 && remainder < 10)
                {
                    hours = "0" + hours;
                }

				string minutes = (remainderMinutes > 0) ? remainderMinutes + ":" : "00:";
				if (remainderMinutes > 0 && remainderMinutes < 10) {
					minutes = "0" + minutes;
				}

				string seconds = remainderSeconds + string.Empty;
				if (remainderSeconds < 10) {
					seconds = "0" + seconds;
				}

                string text = hours + minutes + seconds;

                cooldownText.SetText(text, cooldownTextFont, "center");

                SetCooldownHeight();
            }
            else
            {
                removeChild(cooldownText);
                removeChild(cooldownOverlay);

                // The cooldown has just ended, so the button is re-initialised to reload the icon
                // and lock state and refresh the enabled state.
                if (lastCooldownRemaining > 0)
                {
                    Init(this.hero, Hotkey);
                }
            }

            // Re-evaluates the button only when the cooldown switches between running and
            // finished.
            if ((cooldown > 0) != (lastCooldownRemaining > 0))
            {
                UpdateButtonEnabled();
            }

            lastCooldownRemaining = cooldown;
        }

        public int GetWidth()
        {
            return (int)backgroundButton.Width;
        }

        protected string cooldownTextFont = "Verdana9";

        public void Layout()
        {
            hotkeyText.X = 4.0f;
            hotkeyText.Y = 0;

            lockIcon.X = (backgroundButton.Width - lockIcon.Width) * 0.5f;
            lockIcon.Y = (backgroundButton.Height - lockIcon.Height) * 0.5f;

            attackIcon.X = (backgroundButton.Width - attackIcon.MaxWidth) / 2.0f;
            attackIcon.Y = 3f;

            cooldownText.X = 0;
            cooldownText.Y = 20;
            cooldownText.TextAreaWidth = backgroundButton.Width;
            cooldownText.RecenterText();
            SetCooldownHeight();
        }

        /// <summary>
        /// The overlay height is the icon's height times the fraction of the cooldown left,
        /// truncated: with a 30-pixel icon and 15 of 60 seconds left it is 7 pixels. It is placed
        /// at the bottom of the icon, so it shrinks toward the bottom edge as the cooldown runs
        /// out.
        /// </summary>
        private void SetCooldownHeight()
        {
			int height = (int)(attackIcon.MaxHeight * (ultimateAttack.CooldownTimer / ultimateAttack.CooldownTime));
            cooldownOverlay.X = attackIcon.X;
            cooldownOverlay.Y = attackIcon.Y + attackIcon.MaxHeight - height;

			cooldownOverlay.GetSprite().SetAsBox((int)attackIcon.MaxWidth, height, Color.black, Color.black);
        }

        public void Update(float timeElapsed)
        {
            // Accumulates elapsed time and refreshes the text once more than a second has built
            // up; the counter resets to 0 and drops the overshoot, so frames of 0.4 seconds
            // refresh on every third frame.
            cooldownTick += timeElapsed;
            if (cooldownTick > 1)
            {
                cooldownTick = 0;
                UpdateCooldownText();
            }
        }
    }
}
