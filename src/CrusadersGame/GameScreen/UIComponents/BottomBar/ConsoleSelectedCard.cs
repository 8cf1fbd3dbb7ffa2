/*
 * Base for a wide bottom-bar card that shows a portrait, a title and a level-up purchase button.
 * Subclasses compute the button's label, cost and enabled state in SetButtonStatesAndLevelUpText.
 * Init subscribes once to the campaign's gold and level-amount events, so the button refreshes
 * when gold or the bar's chosen level-up amount changes. Layout scales everything from the width
 * given to Layout(width, height), measured against a 680-unit base. Two tweens, one for gamepad
 * selection (width) and one for mode (height), rerun Layout on every step, and subclasses extend
 * Layout after the base call to place their own parts.
 */
namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    using CrusadersGame;
    using System;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    public abstract class ConsoleSelectedCard : Drawable
    {
        public static readonly int BaseWidth = 680;
        public static readonly int BaseHeight = ConsoleCard.BaseHeight;
        /// <summary>
        /// Both tweens grow the card to at most 10% larger than its set size.
        /// </summary>
        public static readonly float MaxScale = 1.1f;
        private int BasePadding = 20;
        protected int BaseInnerPadding = 10;
        protected Drawable background = new Drawable("ContainerBox1");
        protected UnityGameEngine.GamePad.ConsoleButton consolePurchaseButton = new UnityGameEngine.GamePad.ConsoleButton();
        protected CrusadersGameController controller;
        private bool eventsInited;
        private int embedHeight = 0x24;
        private float glowOffsetX = -2f;
        private float glowOffsetY = 5f;
        private Drawable highlight = new Drawable("RadialGlowNineTile");
        private bool inThisMode;
        protected float innerPadding;
        protected int levelUpAmount;
        private SimpleTween modeScaleTween = new SimpleTween();
        protected string levelUpFont = "Tiamat26";
        protected float padding;
        protected DrawableButton purchaseButton = new DrawableButton("Button_SimpleGreen", string.Empty);
        protected ConsoleButtonData purchaseButtonData;
        protected UniformScaledGraphic portrait = new UniformScaledGraphic();
        protected int secondColumnBaseWidth;
        protected int secondColumnHeight;
        protected int secondColumnWidth;
        private float scaleX;
        private float scaleY;
        private SimpleTween selectionScaleTween = new SimpleTween();
        protected int selectedLevelUpAmount;
        /// <summary>
        /// Card width divided by BaseWidth. Subclasses read it to scale their own children.
        /// </summary>
        public float SetScale = 1f;
        private float stepModeScale = 1f;
        private float stepSelectionScale = 1f;
        protected string[] textFonts = new string[] { "Tiamat36", "Tiamat26", "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };
        private string titleFont = "Tiamat36";
        protected DropShadowText title = new DropShadowText();

        public ConsoleSelectedCard(CrusadersGameController controller)
        {
            this.controller = controller;
            this.addChild(this.background);
            this.addChild(this.portrait);
            this.addChild(this.title);
            // "$Level Up" is only the initial label. Subclasses replace purchaseButtonData
            // whenever gold or the level amount changes.
            this.purchaseButtonData = new ConsoleButtonData(GamepadButton.X, "$Level Up", "Tiamat26", new int?(this.embedHeight), null);
            this.consolePurchaseButton.Init(this.purchaseButtonData);
            this.addChild(this.consolePurchaseButton);
            this.background.NineRect = Drawable.DefaultNineRect;
            this.highlight.NineRect = Drawable.DefaultNineRect;
        }

        /// <summary>
        /// The eventsInited guard keeps repeated Init calls from adding duplicate handlers. Init
        /// then copies the bar's current level amount and refreshes the button with current gold,
        /// so subclasses set their own data before calling it.
        /// </summary>
        public virtual void Init()
        {
            if (!this.eventsInited)
            {
                this.controller.ActiveCampaignData.EventDispatcher.HeroLevelAmount += new ActiveCampaignEventDispatcher.EventHandler<int>(this.HeroLevelAmountEvent);
                this.controller.ActiveCampaignData.EventDispatcher.GoldChanged += new ActiveCampaignEventDispatcher.EventHandler<double>(this.GoldChangedEvent);
                this.eventsInited = true;
            }
            this.selectedLevelUpAmount = this.controller.GameScreen.UIController.BottomBar.LevelUpAmount;
            this.SetButtonStatesAndLevelUpText(this.controller.ActiveCampaignData.Gold);
        }

        public void Layout(int width, int height)
        {
            // For example, width 748 gives SetScale 1.1.
            this.SetScale = ((float) width) / ((float) BaseWidth);
            this.Layout();
        }

        public virtual void Layout()
        {
            if (GameSettings.ScreenHeight < 0x438)
            {
                this.titleFont = "Tiamat26";
                this.levelUpFont = "Tiamat18";
            }
            else
            {
                this.titleFont = "Tiamat36";
                this.levelUpFont = "Tiamat26";
            }
            // Selection scales only width and mode scales only height. For example, at SetScale 1
            // with selection step 1.1, the background is 748 wide at X -34, centred over the
            // 680-unit resting area.
            this.scaleX = this.SetScale * this.stepSelectionScale;
            this.scaleY = this.SetScale * this.stepModeScale;
            this.padding = this.BasePadding * this.SetScale;
            this.innerPadding = this.BaseInnerPadding * this.SetScale;
            this.background.Width = BaseWidth * this.scaleX;
            this.background.Height = BaseHeight * this.scaleY;
            this.background.X = ((BaseWidth * this.SetScale) - (BaseWidth * this.scaleX)) / 2f;
            this.background.Y = ((BaseHeight * this.SetScale) - (BaseHeight * this.scaleY)) / 2f;
            // The glow is 40 units larger than the background on each axis and centred on it, then
            // offset by amounts scaled per axis.
            this.highlight.Width = this.background.Width + 40f;
            this.highlight.Height = this.background.Height + 40f;
            this.highlight.X = this.background.X + ((this.background.Width - this.highlight.Width) / 2f);
            this.highlight.Y = this.background.Y + ((this.background.Height - this.highlight.Height) / 2f);
            this.highlight.X += this.glowOffsetX * this.scaleX;
            this.highlight.Y += this.glowOffsetY * this.scaleY;
            // extraWidth is the extra width added by selection. Half of it cancels background.X, so the
            // portrait stays about 3 units from the card's left edge while the background grows.
            int extraWidth = (int) ((BaseWidth * this.scaleX) - (BaseWidth * this.SetScale));
            int scaledHeight = (int) (BaseHeight * this.SetScale);
            // The portrait is the card's scaled base height minus 5 units wide, so it stays about
            // as tall as the resting card.
            this.portrait.SetWidth((int) ((BaseHeight * this.SetScale) - 5f), 2f, false);
            this.portrait.X = (this.background.X + (extraWidth / 2f)) + 3f;
            this.portrait.Y = (this.background.Y + ((this.background.Height - this.portrait.Height) / 2f)) + 3f;
            // The second column is the base width less the portrait column (BaseHeight minus two
            // paddings) and three paddings. Its height is BaseHeight less two paddings, and both
            // are then scaled.
            this.secondColumnBaseWidth = BaseWidth - (BaseHeight - (2 * this.BasePadding)) - (3 * this.BasePadding);
            this.secondColumnWidth = (int) (this.secondColumnBaseWidth * this.SetScale);
            this.secondColumnHeight = (int) ((BaseHeight - (2 * this.BasePadding)) * this.SetScale);
            this.title.TextAreaWidth = this.secondColumnWidth;
            // The title gets the top third of the second column and sits one padding right of the
            // portrait, level with its top.
            this.title.TextAreaHeight = (int) (((float) this.secondColumnHeight) / 3f);
            this.title.SetText(this.title.GetText(), this.titleFont, "center", 1f);
            this.title.X = (this.portrait.X + this.portrait.Width) + this.padding;
            this.title.Y = this.portrait.Y;
        }

        public abstract void LevelUp();
        private void ModeScaleStep(float scale)
        {
            this.stepModeScale = scale;
            this.Layout();
        }

        /// <summary>
        /// Runs from 1 to MaxScale when selected and from the current step back to 1 when
        /// deselected, over 0.15. Each step reruns Layout.
        /// </summary>
        public void OnGamepadSelectionChanged(bool selected)
        {
            this.selectionScaleTween.Init(delegate (float s) {
                this.SelectionScaleStep(s);
            }, SimpleTween.EaseLinear, selected ? 1f : this.stepSelectionScale, selected ? MaxScale : 1f, 0.15f, false);
        }

        private void SelectionScaleStep(float scale)
        {
            this.stepSelectionScale = scale;
            this.Layout();
        }

        protected abstract void SetButtonStatesAndLevelUpText(double gold);
        /// <summary>
        /// Tints both the glow and the background green when highlighted and white otherwise.
        /// </summary>
        protected void SetHighlights(bool highlighted)
        {
            Drawable background = this.background;
            Color tint = highlighted ? Color.green : Color.white;
            this.highlight.Tint = tint;
            background.Tint = tint;
        }

        private void GoldChangedEvent(ActiveCampaignData e, double amount)
        {
            this.SetButtonStatesAndLevelUpText(e.Gold);
        }

        private void HeroLevelAmountEvent(ActiveCampaignData e, int amount)
        {
            // The amount is stored before the refresh because subclasses read
            // selectedLevelUpAmount while computing the button.
            this.selectedLevelUpAmount = amount;
            this.SetButtonStatesAndLevelUpText(e.Gold);
        }

        /// <summary>
        /// The mode tween starts only on a real change, so repeated calls do not restart it. The
        /// selection tween and the glow are applied on every call.
        /// </summary>
        public void ChangeMode(bool inThisMode)
        {
            if (this.inThisMode != inThisMode)
            {
                this.inThisMode = inThisMode;
                this.modeScaleTween.Init(delegate (float s) {
                    this.ModeScaleStep(s);
                }, SimpleTween.EaseLinear, inThisMode ? 1f : this.stepModeScale, inThisMode ? MaxScale : 1f, 0.15f, false);
            }
            this.OnGamepadSelectionChanged(inThisMode);
            if (inThisMode)
            {
                // Index 0 puts the glow behind every other child.
                this.addChildAt(this.highlight, 0);
            }
            else
            {
                this.removeChild(this.highlight);
            }
        }

        /// <summary>
        /// Does nothing by default; the hero card overrides it to animate its level bar.
        /// </summary>
        public virtual void Update(float timeElapsed)
        {
        }
    }
}
