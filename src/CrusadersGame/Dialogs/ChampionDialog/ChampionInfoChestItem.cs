/*
 * Shows one chest type as a clickable 64 by 64 inventory slot with a tinted box and the chest's
 * inventory icon. The constructor builds the child stack and wires hover and click, and Init sets
 * the def and graphic and lays the item out. Hovering only lights a faint additive highlight;
 * there is no tooltip. A mouse click or a gamepad A press passes this item to the callback given
 * at construction.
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
    public class ChampionInfoChestItem : Drawable, IGamepadElement
    {
        Drawable background = new Drawable("ContainerBox1");
        DrawableButton itemBox = new DrawableButton("UI_Inventory_ItemBox", string.Empty);
        Drawable highlight = new Drawable();
        UniformScaledGraphic icon = new UniformScaledGraphic();

        Action<ChampionInfoChestItem> OnClicked;
        /// <summary>
        /// Holds the chest type set by Init; null until then.
        /// </summary>
        public ChestTypeDef BuffDef = null;
        public int Levels = 0;

        public const int BaseWidth = 64;
        public const int BaseHeight = 64;

        /// <summary>
        /// Init always picks the entry at index 1, whatever the chest type.
        /// </summary>
        static Color[] colors = {
            new Color(0.3f, 0.3f, 0.3f, 1),
            new Color(0.65f, 0.65f, 0.65f, 1),
            new Color(0.0f, 0.624f, 0.0f, 1),
            new Color(0.059f, 0.431f, 0.729f, 1),
            new Color(0.624f, 0.0f, 1.0f, 1),
            new Color(1.0f, 0.86f, 0.0f, 1)
        };

        public ChampionInfoChestItem(Action<ChampionInfoChestItem> clickCallback)
        {
            this.OnClicked = clickCallback;

            addChild(background);
            addChild(itemBox);
            addChild(icon);
            addChild(highlight);

            this.background.NineRect = Drawable.DefaultNineRect;
            this.itemBox.OnClick = OnClick;
            this.itemBox.background.Events.MouseEnter += ShowHighlight;
            this.itemBox.background.Events.MouseExit += HideHighlight;
            // The icon and highlight ignore the mouse, so events reach the item box under them.
            icon.MouseEnabled = false;
            highlight.MouseEnabled = false;
            highlight.Additive = true;
            highlight.Alpha = 0;
        }

        public void Init(CrusadersGameController controller, ChestTypeDef def)
        {
            this.BuffDef = def;
            // The tint is fixed and does not depend on the chest type.
            this.itemBox.Tint = colors[1];
            this.icon.SetGraphicByID(def.InventoryGraphicID, 1);

            this.Layout(ChampionInfoChestItem.BaseWidth, ChampionInfoChestItem.BaseHeight);
        }

        void ShowHighlight(Drawable e)
        {
            this.highlight.Alpha = 0.05f;
        }

        void HideHighlight(Drawable e)
        {
            this.highlight.Alpha = 0f;
        }

        void OnClick()
        {
            // There is no enabled state here, so every click reaches the callback whenever one was
            // given.
            if(this.OnClicked != null)
                this.OnClicked(this);
        }

        /// <summary>
        /// At the base size the background is 62 by 64 at X 1, the item box fills 64 by 64, and the
        /// 57-pixel icon and highlight are centred inside it.
        /// </summary>
        void Layout(int width, int height)
        {
            int offset = 1;

            this.background.Width = width - 2 * offset;
            this.background.Height = height;
            this.background.X = offset;

            int itemBoxWidth = ChampionInfoChestItem.BaseWidth;
            int itemBoxHeight = ChampionInfoChestItem.BaseHeight;
            itemBox.SetWidth(itemBoxWidth);
            itemBox.SetHeight(itemBoxHeight);

            int iconSize = 57;
            this.icon.SetSize(iconSize, iconSize, 2);
            this.icon.X = (itemBox.Width - this.icon.MaxWidth) / 2f;
            this.icon.Y = (itemBox.Width - this.icon.MaxWidth) / 2f;

            this.highlight.GetSprite().SetAsBox(iconSize, iconSize, Color.white, Color.white);
            this.highlight.X = this.icon.X;
            this.highlight.Y = this.icon.Y;
        }

        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            return false;
        }

        /// <summary>
        /// Only an A press down is handled and reported true; all other input returns false.
        /// </summary>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (button == GamepadButton.A && mode == GamepadButtonMode.Down)
            {
                this.OnClick();
                return true;
            }
            return false;
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return false;
        }
    }
}
