/*
 * A single ultimate-attack button: an icon with a cooldown overlay and timer, plus name, hero,
 * damage and cooldown text shown when the button is the strip's selected item. Init fills the
 * texts from the hero's ultimate and subscribes once to campaign events, whose handlers filter on
 * this item's hero and attack and refresh the colours or cooldown text. Layout recomputes every
 * size from the given height, and is re-run by the cooldown timer, the mode tween and the
 * selection tween, so visual state stays derived from the current fields rather than stored.
 * Gamepad input on A calls back through OnUltimateUsed, which the owning strip sets.
 */
using UnityEngine;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using System;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class ConsoleUltimateItem : Drawable, IGamepadElement
    {
        public static readonly int BaseWidth = 64;
        public static readonly int BaseHeight = 64;
        /// <summary>
        /// The selected button is three icons wide to make room for the text column.
        /// </summary>
        public static readonly int SelectedWidth = 3 * BaseWidth;

        CrusadersGameController controller;
        protected Hero hero;
        private AttackDef ultimateAttack;

        Drawable highlight = new Drawable("RadialGlowNineTile");
        Drawable background = new Drawable("ContainerBox1");
        protected Drawable cooldownOverlay = new Drawable();
        protected Drawable cooldownText = new Drawable();
        private bool eventsAdded;
        private UniformScaledGraphic attackIcon = new UniformScaledGraphic();
        private DropShadowText heroName = new DropShadowText();
        private DropShadowText attackName = new DropShadowText();
        private DropShadowText damage = new DropShadowText();
        protected Drawable attackCooldown = new DropShadowText();
        private bool barSelected;
        protected int lastCooldownRemaining;
        protected int BasePadding = 10;
        public float OuterStepScale = 1;
        public float OuterMaxScale = 1;
        float innerStepModeScale = 1;
        float innerStepSelectedScale = 1;
        float innerMaxScale = 1.2f;
        protected string cooldownTextFont = "Verdana20";
        private float cooldownTick;
        public Action<Hero, AttackDef> OnUltimateUsed;
        float glowOffsetX = -1.6f;
        float glowOffsetY = 2.2f;


        public ConsoleUltimateItem(CrusadersGameController controller)
        {
            this.controller = controller;
            addChild(background);
            addChild(attackIcon);
            //Required for font changing in layout
            background.NineRect = Drawable.DefaultNineRect;
            // A near-zero centre rect lets the glow stretch almost entirely from its middle.
            highlight.NineRect = new Rect(0.499f, 0.499f, 0.501f, 0.501f);
            cooldownOverlay.Alpha = 0.7f;
        }

        public Hero Hero
        {
            get { return hero; }
        }

        public void Init(Hero hero, bool selected)
        {
            this.hero = hero;
            barSelected = selected;

            // Pooled items are re-initialised many times, so this flag keeps each handler attached
            // only once per instance.
            if (!eventsAdded)
            {
                eventsAdded = true;
                //Add events pertaining to heroUltimate activations etc. *add them only once.
                controller.ActiveCampaignData.EventDispatcher.HeroAttackStarted += HeroAttackStartedEvent;
                controller.ActiveCampaignData.EventDispatcher.HeroKilled += HeroKilledEvent;
                controller.ActiveCampaignData.EventDispatcher.HeroAttacksEnabledChanged += HeroAttacksEnabledChanged;
                controller.ActiveCampaignData.EventDispatcher.HeroUltimateAttackTimerChanged += HeroUltimateAttackTimerChangedEvent;
            }

            ultimateAttack = hero.UltimateAttack;
            attackIcon.SetGraphicByID(hero.UltimateAttack.AttackIconId);
            heroName.SetText(hero.Def.Name, "Verdana12", "left");
            attackName.SetText(ultimateAttack.Name, "Verdana12", "left");
            // Damage is computed as if the hero were fielded, for one target, and for this attack
            // alone, so the figure does not depend on current targets or chaining.
            damage.SetText(string.Format("{0} Damage", Utils.FormatBigNumber(hero.AttackDamage(ultimateAttack, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly), true)), "Verdana12", "left");
            attackCooldown.SetText(string.Format("{0:0.##}s Cooldown", ultimateAttack.CooldownTime), "Verdana12", "left");

            Layout();

            UpdateStatusColors();
            SetTextChildren();
            // Set before UpdateCooldownText so that, when the timer is already zero, that call
            // does not see a positive previous value and re-enter Init.
            lastCooldownRemaining = (int)ultimateAttack.CooldownTimer;
            UpdateCooldownText();
        }

        private void HeroAttackStartedEvent(ActiveCampaignData e, Hero hero, HeroAttackInstance attack)
        {
            if (this.hero == hero && ultimateAttack == attack.AttackDef)
            {
                UpdateCooldownText();
                UpdateStatusColors();
            }
        }

        private void HeroKilledEvent(ActiveCampaignData e, Hero hero)
        {
            if (this.hero == hero)
            {
                UpdateStatusColors();
            }
        }

        private void HeroAttacksEnabledChanged(ActiveCampaignData e, Hero hero)
        {
            if (this.hero == hero)
            {
                UpdateStatusColors();
            }
        }

        private void HeroUltimateAttackTimerChangedEvent(ActiveCampaignData e, Hero hero, AttackDef attack)
        {
            if (this.hero == hero && ultimateAttack == attack)
                UpdateCooldownText();
        }

        public void UpdateStatusColors()
        {
            //If this current ruleset disables ultimates, don't allow styling updates
            if (controller.CurrentRules != null && !controller.CurrentRules.AllowUltimates)
                return;

            // Icon greying depends only on alive and attacks-enabled, not on cooldown.
            attackIcon.Greyscale = !hero.Alive || !hero.AttacksEnabled;

            // Priority order: unusable (dead, disabled or not ready) is white, queued is yellow,
            // ready and selected in gamepad mode is green, anything else is white.
            if (!hero.Alive || !hero.AttacksEnabled || !ultimateAttack.Ready)
            {
                highlight.Tint = background.Tint = Color.white;
            }
            else if (ultimateAttack.Queued)
            {
                highlight.Tint = background.Tint = Color.yellow;
            }
            else if (inThisMode && barSelected && ultimateAttack.Ready)
            {
                highlight.Tint = background.Tint = Color.green;
            }
            else
            {
                highlight.Tint = background.Tint = Color.white;
            }
        }

        public void SetTextChildren()
        {
            // The attack name shows whenever this is the selected button; the other three lines
            // also need gamepad mode.
            if (barSelected)
                addChild(attackName);
            else
                removeChild(attackName);

            if (inThisMode && barSelected)
            {
                addChild(heroName);
                addChild(damage);
                addChild(attackCooldown);
            }
            else
            {
                removeChild(heroName);
                removeChild(damage);
                removeChild(attackCooldown);
            }
        }

        public virtual void UpdateCooldownText()
        {
            // Rounding up keeps a fractional remainder such as 0.2 showing as 1 until the timer
            // reaches zero.
            int cooldown = (int)Math.Ceiling(ultimateAttack.CooldownTimer);
            if (cooldown > 0)
            {
                addChild(cooldownOverlay);
                addChild(cooldownText);

                int minutes = 0;
                // With minutes always 0, the text is two-digit hours field, colon, two-digit
                // seconds: 75 gives hours 1, seconds 15 and "01:15"; 42 gives "00:42".
                int hours = cooldown / 60;
                int seconds = cooldown - (minutes * 60 * 60) - (hours * 60);
                string minuteText = minutes > 0 ? minutes + ":" : string.Empty;
                if (minutes > 0 && minutes < 10)
                    minuteText = "0" + minuteText;
                string hourText = hours > 0 ? hours + ":" : "00:";
                if (hours > 0 && hours < 10)
                    hourText = "0" + hourText;
                string textCooldown = seconds + string.Empty;
                if (seconds < 10)
                    textCooldown = "0" + textCooldown;
                string timeText = minuteText + hourText + textCooldown;

                cooldownText.SetText(timeText, cooldownTextFont, "center");

                Layout();
            }
            else
            {
                removeChild(cooldownText);
                removeChild(cooldownOverlay);

                // On the step where the cooldown first reaches zero, the whole item is rebuilt so
                // texts and colours reflect a ready attack.
                if (lastCooldownRemaining > 0)
                    Init(hero, barSelected);
            }
            lastCooldownRemaining = cooldown;
        }

        public void Update(float timeElapsed)
        {
            cooldownTick += timeElapsed;
            // The accumulated fraction above one is discarded, so refreshes run a little less
            // often than once per second.
            if (cooldownTick > 1)
            {
                cooldownTick = 0;
                UpdateCooldownText();
            }
        }

        public float GetWidth()
        {
            if (barSelected)
                return SelectedWidth * scale;
            else
                return BaseWidth * scale;
        }

        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;
            Layout();
        }

        private int width, height;
        private float scale;
        string textFont;

        public void Layout()
        {
            // Font choice follows screen height only; the given width does not affect it.
            if (GameSettings.ScreenHeight < 1080)
            {   //Font sizes when at safe zone resolution (1664x936)
                cooldownTextFont = "Tiamat12";
                textFont = "Tiamat12";
            }
            else
            {   //Default to this font size if above safe zone resolution (1236x936)
                cooldownTextFont = "Tiamat18";
                textFont = "Tiamat18";
            }

            // Scale comes from height alone, and must be set before GetWidth below, which uses it;
            // height 64 gives scale 1 and a selected width of 192.
            scale = (float)height / (float)BaseHeight;
            float padding = BasePadding * scale;

            //Left background position and size
            background.Width = GetWidth();
            background.Height = BaseHeight * scale;
            background.X = 0;
            background.Y = 0;

            float backgroundOriginalWidth = background.Width;
            float backgroundOriginalHeight = background.Height;

            // The selection tween stretches the width and the mode tween stretches the height,
            // each about the box's centre: a width of 192 at 1.2 becomes 230.4 and X moves left by
            // 19.2.
            if (barSelected)
            {
                float start = background.Width;
                background.Width *= innerStepSelectedScale;
                background.X += (start - background.Width) / 2f;

                start = background.Height;
                background.Height *= innerStepModeScale;
                background.Y += (start - background.Height) / 2f;
            }

            // The glow is 30 pixels larger than the box, centred on it, then nudged by a scaled
            // offset.
            highlight.Width = background.Width + 30;
            highlight.Height = background.Height + 30;
            highlight.X = background.X + (background.Width- highlight.Width)/2f;
            highlight.Y = background.Y + (background.Height - highlight.Height) / 2f;
            highlight.X += (glowOffsetX * scale);
            highlight.Y += (glowOffsetY * scale);

            
            //Attack icon
            attackIcon.SetSize((int)backgroundOriginalHeight - 6, (int)backgroundOriginalHeight - 6, 4.0f, false);
            attackIcon.X = 3;
            attackIcon.Y = background.Y + (background.Height - attackIcon.Height) / 2;

            //Cooldown Graphic
            int oHeight = (int)((float)attackIcon.MaxHeight * ((float)ultimateAttack.CooldownTimer / (float)ultimateAttack.CooldownTime));
            cooldownOverlay.X = attackIcon.X;
            cooldownOverlay.Y = attackIcon.Y + attackIcon.MaxHeight - oHeight;
            cooldownOverlay.GetSprite().SetAsBox((int)attackIcon.Width, oHeight, Color.black, Color.black);

            //Cooldown TExt
            cooldownText.TextAreaWidth = attackIcon.Width;
            cooldownText.X = attackIcon.X;
            cooldownText.Y = (attackIcon.Y + attackIcon.Height) - 6 - cooldownText.TextHeight;
            cooldownText.ReSetText();

            //Right text area
            int textAreaWidth = (int)(backgroundOriginalWidth - 6 - attackIcon.Width);
            if (inThisMode && barSelected)
            {
                // Text shrinks by how far the outer tween still is from its maximum: outer max 1.2
                // and step 1.1 give 0.9.
                attackName.ScaleY = attackName.ScaleX = 1 - (OuterMaxScale - OuterStepScale);
                heroName.ScaleY = heroName.ScaleX = 1 - (OuterMaxScale - OuterStepScale);
                damage.ScaleY = damage.ScaleX = 1 - (OuterMaxScale - OuterStepScale);
                attackCooldown.ScaleY = attackCooldown.ScaleX = 1 - (OuterMaxScale - OuterStepScale);
            }
            else
                attackName.ScaleY = attackName.ScaleX = OuterStepScale;

            // This reduces to width divided by ScaleX, so the scaled text still spans the unscaled
            // area: 180 at 0.9 becomes 200.
            float newTextAreaWidth = textAreaWidth * (textAreaWidth / (textAreaWidth * attackName.ScaleX));
            attackName.TextAreaWidth = newTextAreaWidth;
            attackName.SetText(attackName.GetText(), textFont, "center");
            attackName.X = attackIcon.X + attackIcon.Width;

            heroName.TextAreaWidth = newTextAreaWidth;
            heroName.SetText(heroName.GetText(), textFont, "center");
            heroName.X = attackName.X;

            damage.TextAreaWidth = newTextAreaWidth;
            damage.SetText(damage.GetText(), textFont, "center");
            damage.X = attackName.X;

            attackCooldown.TextAreaWidth = newTextAreaWidth;
            attackCooldown.SetText(attackCooldown.GetText(), textFont, "center");
            attackCooldown.X = attackName.X;

            //Set text positions
            if (inThisMode)
            {
                //Height of all the text boxes combined
                int totalHeight = (int)((attackName.TextHeight * attackName.ScaleY) + (heroName.TextHeight * heroName.ScaleY) + (damage.TextHeight * damage.ScaleY) + (attackCooldown.TextHeight * attackCooldown.ScaleY));
                attackName.Y = background.Y + (background.Height - totalHeight) / 2f;

            }

            else
                attackName.Y = ((background.Y + background.Height) / 2f) - (((attackName.TextHeight * attackName.ScaleY) / 2f));

            // Each line is stacked directly under the scaled height of the one above.
            heroName.Y = attackName.Y + (attackName.TextHeight * attackName.ScaleY);
            damage.Y = heroName.Y + (heroName.TextHeight * heroName.ScaleY);
            attackCooldown.Y = damage.Y + (damage.TextHeight * damage.ScaleY);
        }

        bool inThisMode;

        public void ChangeMode(bool inThisMode)
        {
            this.inThisMode = inThisMode;

            //Tween into the new mode
            modeScaleTween.Init(TweenScaleStep, SimpleTween.EaseLinear, innerStepModeScale, inThisMode ? innerMaxScale : 1, 0.15f);

            UpdateStatusColors();
            SetTextChildren();
            Layout();
        }

        private void TweenScaleStep(float scale)
        {
            innerStepModeScale = scale;
            Layout();
        }

        SimpleTween modeScaleTween = new SimpleTween();
        SimpleTween selectionScaleTween = new SimpleTween();

        #region IGamepadController
        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            if (wasSelected)
                addChildAt(highlight, getChildIndex(background));
            else
                removeChild(highlight);

            // Selection grows from 1 to 1.2; deselection shrinks from the current factor back to
            // 1.
            selectionScaleTween.Init(SelectionScaleStep, SimpleTween.EaseLinear, wasSelected ? 1 : innerStepSelectedScale, wasSelected ? innerMaxScale : 1, 0.15f);

            return true;
        }

        private void SelectionScaleStep(float scale)
        {
            innerStepSelectedScale = scale;
            Layout();
        }

        public virtual bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            // up & down button press.
            if (mode == GamepadButtonMode.Down)
            {
                // button A 
                if (button == GamepadButton.A)
                {
                    // if hero dead - dont show anything.
                    if (!hero.Alive || !hero.AttacksEnabled || !ultimateAttack.Ready)
                        return true;
                    OnUltimateUsed(hero, ultimateAttack);
                    UpdateStatusColors();
                }
            }
            return false;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }
        #endregion
    }
}
