/*
 * Base for the square cards in the console bottom bar. Each card draws a nine-slice background
 * with a portrait on top, plus a level-up icon that appears only while the campaign's gold covers
 * the card's GetCost for the bottom bar's current level-up amount. Subclasses supply GetCost and
 * call Init, which subscribes once to gold and level-amount events so the icon refreshes whenever
 * either changes. Layout scales every child from the 160-unit base size, and SetIndicatorPosition
 * picks the top-right or top-left corner for the icon and re-runs Layout. The gamepad callbacks
 * only record selection and pass buttons and sticks on.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public abstract class ConsoleCard : Drawable, IGamepadElement
    {
        /// <summary>
        /// Unscaled card size; every size in Layout is this times SetScale.
        /// </summary>
        public static readonly int BaseWidth = 160;
        public static readonly int BaseHeight = 160;
        private static int basePadding = 10;

        private Drawable highlight = new Drawable("RadialGlowNineTile");
        private Drawable background = new Drawable("ContainerBox1");
        protected UniformScaledGraphic portrait = new UniformScaledGraphic();
        private UniformScaledGraphic canLevelIndicator = new UniformScaledGraphic();
        protected CrusadersGameController controller;

        private int padding = basePadding;
        /// <summary>
        /// Ratio of the laid-out width to BaseWidth; Layout() reads it, so it is normally set
        /// through Layout(width, height) first.
        /// </summary>
        public float SetScale = 1;

        public abstract double GetCost(int levelAmount);
        
        private float glowOffsetX = -5;
        private float glowOffsetY = 2.6f;

        private bool indicatorOnRight = true;

        private SimpleTween scaleTween = new SimpleTween();

        private bool selected;
        public ConsoleCard(CrusadersGameController controller)
        {
            this.controller = controller;

            addChild(background);
            addChild(portrait);
            
            background.NineRect = Drawable.DefaultNineRect;
            highlight.NineRect = new Rect(0.499f, 0.499f, 0.501f, 0.501f);
            canLevelIndicator.SetGraphicByName("ConsoleLevelUpIcon", 1);
        }

        private bool eventsInited;
        /// <summary>
        /// The guard stops repeated Init calls, made each time the card display re-initialises,
        /// from subscribing the handlers twice. The indicator is recomputed on every call, so
        /// subclasses must have their data ready first because SetIndicator calls GetCost.
        /// </summary>
        public virtual void Init()
        {
            if (!eventsInited)
            {
                controller.ActiveCampaignData.EventDispatcher.HeroLevelAmount += HeroLevelAmountEvent;
                controller.ActiveCampaignData.EventDispatcher.GoldChanged += GoldChangedEvent;
                eventsInited = true;
            }

            SetIndicator();
        }
        
        public void Layout(int width, int height)
        {
            // Example: a width of 120 gives SetScale 0.75, padding (int)7.5 = 7, and a 32-unit
            // icon drawn at 24.
            SetScale = (float)width / (float)BaseWidth;
            Layout();
        }

        public virtual void Layout()
        {
            float scale = SetScale;
            padding = (int) (basePadding * scale);
            
            background.Width = BaseWidth * scale; 
            background.Height = BaseHeight * scale; 
            // Because scale was just read from SetScale, both offsets work out to zero and the
            // background starts at the card's origin.
            background.X = (BaseWidth * SetScale - BaseWidth * scale) / 2; 
            background.Y = BaseHeight * SetScale - BaseHeight * scale; 
            
            // The glow is 50 units larger than the background on each axis and centred on it, then
            // nudged by the glow offsets scaled with the card.
            highlight.Width = background.Width + 50;
            highlight.Height = background.Height + 50;
            highlight.X = background.X + (background.Width - highlight.Width) / 2;
            highlight.Y = background.Y + (background.Height - highlight.Height) / 2;

            highlight.X += glowOffsetX * scale;
            highlight.Y += glowOffsetY * scale;

            portrait.SetWidth((int) (BaseWidth * scale - 5), 2, false);
            portrait.X = background.X + 3;
            portrait.Y = background.Y + 3;
            
            canLevelIndicator.SetSize((int)(32 * scale), (int)(32 * scale), 1, false);
            canLevelIndicator.Y = background.Y + padding;

            if (indicatorOnRight)
            {
                // Right-aligned: inset by padding from the background's right edge, allowing for
                // the icon's own width.
                canLevelIndicator.X = background.X + background.Width - padding - canLevelIndicator.Width;
            }
            else
            {
                canLevelIndicator.X = background.X + padding;
            }
        }

        private void SetIndicator()
        {
            double gold = controller.ActiveCampaignData.Gold;
            int amount = controller.GameScreen.UIController.BottomBar.LevelUpAmount;
            double costAmount = GetCost(amount);
       
            // A cost of double.MaxValue, which hero cards return when no upgrade is left, never
            // passes this test, so the icon stays hidden.
            if (gold >= costAmount)
            {
                addChild(canLevelIndicator);
            }
            else
            {
                removeChild(canLevelIndicator);
            }
        }

        public void SetIndicatorPosition(bool indicatorOnRight)
        {
            this.indicatorOnRight = indicatorOnRight;
            Layout();
        }

        private void HeroLevelAmountEvent(ActiveCampaignData e, int levelAmount)
        {
            SetIndicator();
        }

        private void GoldChangedEvent(ActiveCampaignData e, double gold)
        {
            SetIndicator();
        }
        
        protected void SetHighlight(bool enableHighlight)
        {
            // Green marks an active card and white an inactive one; glow and background always
            // share the tint.
            highlight.Tint = background.Tint = enableHighlight ? Color.green : Color.white;
        }

        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            selected = wasSelected;
            return true;
        }

        /// <summary>
        /// Buttons are reported as unhandled unless a subclass overrides this.
        /// </summary>
        public virtual bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            return false;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }
    }
}
