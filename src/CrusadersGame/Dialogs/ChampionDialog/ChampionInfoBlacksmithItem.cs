/*
 * Shows one blacksmith buff as a clickable inventory slot: a rarity-tinted box with the buff's
 * icon, an owned-count label and a "+N Levels" caption underneath. The constructor builds the
 * child stack and wires mouse hover and click. Init must then be called with a BuffDef to fill in
 * the graphic, texts and Levels, and to lay everything out at the base 64 by 80 size. Hovering
 * shows a coloured tooltip built from the current BuffDef. Clicks from the mouse or the gamepad A
 * button reach the callback only while Enabled is true.
 */
using System;
using CrusadersGame;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.GameScreen.UIComponents;
using UnityGameEngine.Display;
using UnityEngine;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoBlacksmithItem : Drawable, IGamepadElement
    {
        Drawable background = new Drawable("ContainerBox1");
        DrawableButton itemBox = new DrawableButton("UI_Inventory_ItemBox", string.Empty);
        Drawable highlight = new Drawable();
        UniformScaledGraphic icon = new UniformScaledGraphic();
        OutlineText counter = new OutlineText(1.0f, 1.0f);
        Drawable levelAmountText = new Drawable();

        ToolTipData toolTipData;
        /// <summary>
        /// Receives this item on click, so a shared handler can read its BuffDef and Levels.
        /// </summary>
        Action<ChampionInfoBlacksmithItem> OnClicked;
        public BuffDef BuffDef = null;
        /// <summary>
        /// Set in Init from the buff effect's "amount" description value; zero until then.
        /// </summary>
        public int Levels = 0;

        bool enabled = true;

        public const int BaseWidth = 64;
        public const int BaseHeight = 80;

        /// <summary>
        /// Box tints indexed by the def's RarityValue, so the rarity must lie in 0 to 5 for the
        /// lookup in Init to find an entry.
        /// </summary>
        static Color[] colors = {
            new Color(0.3f, 0.3f, 0.3f, 1),
            new Color(0.65f, 0.65f, 0.65f, 1),
            new Color(0.0f, 0.624f, 0.0f, 1),
            new Color(0.059f, 0.431f, 0.729f, 1),
            new Color(0.624f, 0.0f, 1.0f, 1),
            new Color(1.0f, 0.86f, 0.0f, 1)
        };

        public ChampionInfoBlacksmithItem(Action<ChampionInfoBlacksmithItem> clickCallback)
        {
            this.OnClicked = clickCallback;

            // Children are added back to front, so the additive highlight sits over the icon and
            // the two texts sit over both.
            addChild(background);
            addChild(itemBox);
            addChild(icon);
            addChild(highlight);
            addChild(counter);
            addChild(levelAmountText);

            this.background.NineRect = Drawable.DefaultNineRect;
            this.itemBox.OnClick = OnClick;
            this.itemBox.background.Events.MouseEnter += ShowToolTip;
            this.itemBox.background.Events.MouseExit += HideToolTip;
            // These layers ignore the mouse, so hover and click events fall through to the item
            // box beneath them.
            icon.MouseEnabled = false;
            counter.MouseEnabled = false;
            highlight.MouseEnabled = false;
            highlight.Additive = true;
            highlight.Alpha = 0;
        }

        public void Init(CrusadersGameController controller, BuffDef def)
        {
            this.BuffDef = def;
            // The tooltip data is created once and reused when the item is re-initialised with
            // another def.
            if (this.toolTipData == null)
            {
                this.toolTipData = new ToolTipData(controller);
            }

            this.itemBox.Tint = colors[(int)def.RarityValue];
            this.icon.SetGraphicByID(def.Graphic, 1);
            this.counter.SetText("x" + def.InventoryAmount, "Tiamat14", "right", 1f);
            // For example, an amount of 5 gives Levels 5 and the caption "+5 Levels".
            this.Levels = Convert.ToInt32(BuffDef.EffectDef.DescriptionData["amount"]);
            this.levelAmountText.SetText("+" + this.Levels + " Levels", "Verdana10", "left", 1f);

            this.Layout(BaseWidth, BaseHeight);
        }

        void ShowToolTip(Drawable e)
        {
            // A faint additive tint marks the hovered slot. The tooltip is rebuilt from BuffDef on
            // each hover, so it reflects the def set by the latest Init.
            this.highlight.Alpha = 0.05f;
            this.toolTipData.BuildFrom(this.BuffDef, false, false);
            GameDialogs.Instance.ShowColoredToolTip(this.toolTipData, this.ScreenX, this.ScreenY);
        }

        void HideToolTip(Drawable e)
        {
            this.highlight.Alpha = 0f;
            GameDialogs.Instance.HideColoredToolTip();
        }

        void OnClick()
        {
            // A disabled item swallows the click without calling back.
            if(enabled && this.OnClicked != null)
                this.OnClicked(this);
        }

        public bool Enabled
        {
            get
            {
                return this.enabled;
            }
            // Greys the box, icon and highlight to match. Hover and tooltips keep working while
            // disabled; only clicks are blocked.
            set
            {
                enabled = value;
                this.itemBox.Greyscale = !enabled;
                this.icon.Greyscale = !enabled;
                this.highlight.Greyscale = !enabled;
            }
        }

        /// <summary>
        /// At the base 64 by 80 size the background is 62 wide at X 1, the item box is 64 by 64 at
        /// the top, and the 57-pixel icon is centred in that box. The counter sits at X 6 in a
        /// 52-wide area near the box's bottom, and the level caption is centred just below the box.
        /// </summary>
        void Layout(int width, int height)
        {
            int offset = 1;

            this.background.Width = width - 2 * offset;
            this.background.Height = height;
            this.background.X = offset;

            int itemBoxWidth = ChampionInfoBlacksmithItem.BaseWidth;
            // Both sides use BaseWidth, so the box is square and leaves the lower 16 pixels of the
            // 80-high item for the level caption.
            int itemBoxHeight = ChampionInfoBlacksmithItem.BaseWidth;
            itemBox.SetWidth(itemBoxWidth);
            itemBox.SetHeight(itemBoxHeight);

            int iconSize = 57;
            this.icon.SetSize(iconSize, iconSize, 2);
            this.icon.X = (itemBox.Width - this.icon.MaxWidth) / 2f;
            this.icon.Y = (itemBox.Width - this.icon.MaxWidth) / 2f;

            this.highlight.GetSprite().SetAsBox(iconSize, iconSize, Color.white, Color.white);
            this.highlight.X = this.icon.X;
            this.highlight.Y = this.icon.Y;

            int padding = 3;
            counter.TextAreaWidth = width - 4 * padding;
            // Re-applies the current text so it is laid out again within the new area width. Right
            // alignment then puts the count against that area's right edge.
            counter.SetText(counter.GetText(), counter.GetFont(), counter.GetAlignment());
            counter.X = 2 * padding;
            counter.Y = this.itemBox.Height - counter.TextHeight - padding;

            int offsetPixels = 2;
            this.levelAmountText.X = (width - this.levelAmountText.TextWidth) / 2.0f;
            // The caption starts 2 pixels above the box's bottom edge, so it overlaps the box
            // slightly.
            this.levelAmountText.Y = this.itemBox.Y + this.itemBox.Height - offsetPixels;
        }

        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            // Does nothing when gamepad selection moves onto or off the item, and reports false.
            return false;
        }

        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            // Pressing A down follows the same path as a mouse click, including the Enabled check.
            // Every button is reported as handled, whether or not it did anything.
            if(button == GamepadButton.A && mode == GamepadButtonMode.Down)
            {
                this.OnClick();
            }
            return true;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }
    }
}
