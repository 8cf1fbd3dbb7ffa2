/*
 * Draws one square bottom-bar menu button, an icon on a nine-sliced box with a text label shown
 * only while the bar is selected, and turns a gamepad A press into a callback that carries its
 * MenuType. Layout derives every size from the height it is given, measured against a 64-unit
 * base. Layout runs again on each step of two tweens: ChangeMode animates stepModeScale, and
 * gamepad selection animates stepSelectedScale and toggles a glow drawn behind the box. Init must
 * run before A is handled, because it stores the callback that OnGamepadButton invokes.
 * Layout(width, height) must run before drawing, since scale starts at zero.
 */
namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    using CrusadersGame;
    using CrusadersGame.Defs;
    using System;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    public class ConsoleMenuItem : Drawable, IGamepadElement
    {
        public static readonly int BaseWidth = 0x40;
        public static readonly int BaseHeight = 0x40;
        protected int BasePadding = 10;
        private Drawable background = new Drawable("ContainerBox1");
        private bool barSelected;
        private CrusadersGameController controller;
        private bool eventsAdded;
        private bool gamepadSelected;
        private Drawable highlight = new Drawable("RadialGlowNineTile");
        private float glowOffsetX = -1.6f;
        private float glowOffsetY = 2.2f;
        private int height;
        private bool inThisMode;
        public Action<Hero, AttackDef> OnUltimateUsed;
        protected MenuType menuType;
        private UniformScaledGraphic menuIcon = new UniformScaledGraphic();
        private DropShadowText menuName = new DropShadowText();
        private Action<MenuType> activate;
        private SimpleTween modeScaleTween = new SimpleTween();
        private float maxScale = 1.2f;
        private float scale;
        private SimpleTween selectionScaleTween = new SimpleTween();
        private float stepModeScale = 1f;
        private float stepSelectedScale = 1f;
        private string textFont;
        private int width;
        /// <summary>
        /// A selected bar item is three base widths wide, 192 units before scaling, which leaves
        /// room for the label beside the icon.
        /// </summary>
        public static readonly int SelectedWidth = (3 * BaseWidth);

        public ConsoleMenuItem(CrusadersGameController controller, MenuType menuItem)
        {
            this.controller = controller;
            this.menuType = menuItem;
            this.addChild(this.background);
            this.addChild(this.menuIcon);
            this.background.NineRect = Drawable.DefaultNineRect;
            this.highlight.NineRect = new Rect(0.499f, 0.499f, 0.501f, 0.501f);
        }

        /// <summary>
        /// The result depends on barSelected and on the scale from the last Layout. For example,
        /// height 96 gives scale 1.5, so the width is 288 when selected and 96 otherwise.
        /// </summary>
        public float GetWidth()
        {
            if (this.barSelected)
            {
                return SelectedWidth * this.scale;
            }
            return BaseWidth * this.scale;
        }

        /// <summary>
        /// Stores the bar state and the callback, picks the icon and sets the label to the enum
        /// name. The next Layout restyles the label in the current font and centres it.
        /// </summary>
        public void Init(bool selected, Action<MenuType> activate)
        {
            this.barSelected = selected;
            this.activate = activate;
            if (!this.eventsAdded)
            {
                this.eventsAdded = true;
            }
            this.SetMenuGraphic(this.menuType);
            this.menuName.SetText(this.menuType.ToString(), "Verdana12", "left", 1f);
            this.SetTextChildren();
        }

        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;
            this.Layout();
        }

        public void Layout()
        {
            // Screens shorter than 0x438 get the smaller label font.
            if (GameSettings.ScreenHeight < 0x438)
            {
                this.textFont = "Tiamat14";
            }
            else
            {
                this.textFont = "Tiamat18";
            }
            // Scale comes from height alone: height 64 gives 1 and height 48 gives 0.75.
            this.scale = ((float) this.height) / ((float) BaseHeight);
            float padding = this.BasePadding * this.scale;
            this.background.Width = this.GetWidth();
            this.background.Height = BaseHeight * this.scale;
            this.background.X = 0f;
            this.background.Y = 0f;
            // These locals keep the box size before animation, so the icon and label placed below
            // do not grow with the tween steps.
            float width = this.background.Width;
            float height = this.background.Height;
            // Only a selected bar item animates. Its box is multiplied by both tween steps and
            // shifted by half the growth so it stays centred. For example, width 192 at step 1.2
            // becomes 230.4, and X moves by -19.2.
            if (this.barSelected)
            {
                float widthBefore = this.background.Width;
                this.background.Width *= this.stepSelectedScale;
                this.background.X += (widthBefore - this.background.Width) / 2f;
                float heightBefore = this.background.Height;
                this.background.Height *= this.stepModeScale;
                this.background.Y += (heightBefore - this.background.Height) / 2f;
            }
            // The glow is 30 units larger than the box on each axis and centred on it, then nudged
            // by fixed offsets that scale with the item.
            this.highlight.Width = this.background.Width + 30f;
            this.highlight.Height = this.background.Height + 30f;
            this.highlight.X = this.background.X + ((this.background.Width - this.highlight.Width) / 2f);
            this.highlight.Y = this.background.Y + ((this.background.Height - this.highlight.Height) / 2f);
            this.highlight.X += this.glowOffsetX * this.scale;
            this.highlight.Y += this.glowOffsetY * this.scale;
            // The icon is a square 6 units shorter than the box and sits 3 units in, which leaves
            // a 3-unit margin around it.
            this.menuIcon.SetSize(((int) height) - 6, ((int) height) - 6, 4f, false);
            this.menuIcon.X = 3f;
            this.menuIcon.Y = this.background.Y + ((this.background.Height - this.menuIcon.Height) / 2f);
            // The label fills the width to the right of the icon, less the 6 units of icon margin.
            this.menuName.TextAreaWidth = (int) ((width - 6f) - this.menuIcon.Width);
            this.menuName.SetText(this.menuName.GetText(), this.textFont, "center", 1f);
            this.menuName.X = this.menuIcon.X + this.menuIcon.Width;
            this.menuName.Y = this.background.Y + ((this.background.Height - this.menuName.TextHeight) / 2f);
        }

        /// <summary>
        /// Tweens stepModeScale over 0.15 from its current value, towards maxScale when entering
        /// the mode or back to 1 when leaving it. Each step reruns Layout through TweenScaleStep.
        /// </summary>
        public void ChangeMode(bool inThisMode)
        {
            this.inThisMode = inThisMode;
            this.modeScaleTween.Init(delegate (float s) {
                this.TweenScaleStep(s);
            }, SimpleTween.EaseLinear, this.stepModeScale, inThisMode ? this.maxScale : 1f, 0.15f, false);
        }

        private void SelectionScaleStep(float scale)
        {
            this.stepSelectedScale = scale;
            this.Layout();
        }

        /// <summary>
        /// Only the two MenuType values get an icon; any other value leaves the icon as it was.
        /// </summary>
        private void SetMenuGraphic(MenuType type)
        {
            switch (type)
            {
                case MenuType.Inventory:
                    this.menuIcon.SetGraphicByName("Icon_InventoryBag2", 1);
                    break;

                case MenuType.Buffs:
                    this.menuIcon.SetGraphicByID(745, 1);
                    break;
            }
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }

        /// <summary>
        /// A press of A fires the callback stored by Init with this item's type. The method returns
        /// false whatever the input.
        /// </summary>
        public virtual bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if ((mode == GamepadButtonMode.Down) && (button == GamepadButton.A))
            {
                this.activate(this.menuType);
            }
            return false;
        }

        /// <summary>
        /// Returns true whether the item gained or lost gamepad focus.
        /// </summary>
        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            this.gamepadSelected = wasSelected;
            this.SetTextChildren();
            if (this.gamepadSelected)
            {
                // Inserting the glow at the background's current index places it just behind the
                // box.
                this.addChildAt(this.highlight, this.getChildIndex(this.background));
            }
            else
            {
                this.removeChild(this.highlight);
            }
            // On selection the tween runs from 1 to maxScale; on deselection it runs from the
            // current step back to 1. Each step reruns Layout.
            this.selectionScaleTween.Init(delegate (float s) {
                this.SelectionScaleStep(s);
            }, SimpleTween.EaseLinear, this.gamepadSelected ? 1f : this.stepSelectedScale, this.gamepadSelected ? this.maxScale : 1f, 0.15f, false);
            return true;
        }

        /// <summary>
        /// The label is attached only while the item is selected within the bar; gamepad focus
        /// alone does not show it.
        /// </summary>
        public void SetTextChildren()
        {
            if (this.barSelected)
            {
                this.addChild(this.menuName);
            }
            else
            {
                this.removeChild(this.menuName);
            }
        }

        private void TweenScaleStep(float scale)
        {
            this.stepModeScale = scale;
            this.Layout();
        }

        public enum MenuType
        {
            Inventory,
            Buffs
        }
    }
}
