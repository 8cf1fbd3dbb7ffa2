/*
 * One selectable row of the blessing selector, showing an icon, the currency name and its current
 * amount. While it has gamepad focus it gains a background and red text. Init binds a definition
 * and fills the texts; Layout picks fonts by screen height, sizes the icon and stacks the two
 * texts beside it.
 */
namespace CrusadersGame.Dialogs {
    using CrusadersGame.Defs;
    using CrusadersGame.User;
    using System.Runtime.CompilerServices;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    public class ConsoleBlessingSelectorItem : Drawable, IGamepadElement {
        private ResetCurrencyDef resetDef;
        /// <summary>
        /// Unscaled row size; the selector multiplies both by its width ratio.
        /// </summary>
        public static readonly int BaseWidth = 0x19c;
        public static readonly int BaseHeight = 100;
        private Drawable background = new Drawable("FancyInnerContainerBox");
        private UniformScaledGraphic icon = new UniformScaledGraphic();
        private Drawable nameText = new Drawable();
        private Drawable amountText = new Drawable();
        private string nameFont = "Tiamat26";
        private string amountFont = "Tiamat22";

        public ConsoleBlessingSelectorItem() {
            this.background.NineRect = Drawable.DefaultNineRect;
            base.addChild(this.icon);
            base.addChild(this.nameText);
            base.addChild(this.amountText);
        }

        public void Init(ResetCurrencyDef resetDef) {
            this.resetDef = resetDef;
            this.UpdateDisplay();
        }

        /// <summary>
        /// The icon is a square of side height - 8, inset 4 pixels, and the texts start at X =
        /// height, just right of it. Fonts are chosen and the texts re-set before measuring,
        /// because TextHeight depends on them. The leftover height is split into three equal gaps:
        /// height 100 with text heights 30 and 24 gives gap 15, the name at Y 15 and the amount at
        /// Y 60.
        /// </summary>
        public void Layout(int width, int height) {
            this.background.Width = width;
            this.background.Height = height;
            this.icon.SetSize(height - 8, height - 8, 2f, false);
            this.icon.X = 4f;
            this.icon.Y = 4f;
            // Below 0x438 the smaller pair of fonts is used.
            if (GameSettings.ScreenHeight < 0x438) {
                this.nameFont = "Tiamat20";
                this.amountFont = "Tiamat18";
            } else {
                this.nameFont = "Tiamat26";
                this.amountFont = "Tiamat22";
            }
            this.UpdateDisplay();
            int textHeight = (int) (this.nameText.TextHeight + this.amountText.TextHeight);
            int gap = (int) ((height - textHeight) / 3f);
            this.nameText.X = height;
            this.nameText.Y = gap;
            this.amountText.X = this.nameText.X;
            this.amountText.Y = (this.nameText.Y + this.nameText.TextHeight) + gap;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector) {
            return false;
        }

        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode) {
            return false;
        }

        /// <summary>
        /// Inserting the background at index 0 draws it behind the icon and texts; it is a child
        /// only while selected. Returns true either way.
        /// </summary>
        public bool OnGamepadSelectionChanged(bool wasSelected) {
            if (wasSelected) {
                base.addChildAt(this.background, 0);
                this.nameText.Tint = Color.red;
                this.amountText.Tint = Color.red;
                return true;
            }
            base.removeChild(this.background);
            this.nameText.Tint = Color.white;
            this.amountText.Tint = Color.white;
            return true;
        }

        /// <summary>
        /// Needs Init to have set the definition first. The amount is shown as "x" followed by the
        /// formatted number.
        /// </summary>
        public void UpdateDisplay() {
            this.icon.SetGraphicByID(this.resetDef.GraphicID, 1);
            this.nameText.SetText(this.resetDef.Name.ToString(), this.nameFont, "left", 1f);
            this.amountText.SetText("x" + Utils.FormatBigNumber(this.resetDef.CurrentAmount, false), this.amountFont, "left", 1f);
        }

        public ResetCurrencyDef Def {
            get {
                return this.resetDef;
            }
        }
    }
}
