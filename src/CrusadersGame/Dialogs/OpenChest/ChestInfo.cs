/*
 * Shows one chest type as a clickable tile: a background, a tinted glow, the chest icon, an
 * owned-count label, and a transparent top-layer highlight that takes the mouse events.
 * SetChestType loads the details and count, picks a gold or silver glow tint, switches between
 * full-size and pack layouts, and re-lays out the tile. Layout positions everything from the box
 * size, and it runs again when the icon graphic finishes loading. Mouse clicks and gamepad A both
 * hand the details to OpenClicked.
 */
using System;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using Object = System.Object;

namespace CrusadersGame.Dialogs.OpenChest
{
    /// <summary>
    /// Chest tile. With a count below 1, hover highlight, mouse click and gamepad A do nothing.
    /// </summary>
    public class ChestInfo : Drawable, IGamepadElement
    {
        /// <summary>
        /// Receives the details when an owned chest is opened by click or gamepad A.
        /// </summary>
        public Action<ChestScroll.ChestScrollDetails> OpenClicked; 
        private ChestScroll.ChestScrollDetails details;
        private int count;
        /// <summary>
        /// The glow's unscaled height, captured before any scaling so Layout can fit the glow to
        /// the box height.
        /// </summary>
        private readonly float OriginalGlowHeight;

        private Drawable glowCenterHolder = new Drawable();
        private Drawable glow = new Drawable("DivineFavorGainBackground");
        private Drawable glowMask = new Drawable();
        private UniformScaledGraphic icon = new UniformScaledGraphic(80, 80);
        private Drawable background = new Drawable();
        private Drawable highlight = new Drawable();
        private DropShadowText countText = new DropShadowText();

        private Drawable packText = new Drawable();
        private Drawable packVertBorder = new Drawable();
        private Drawable packHorzBorder = new Drawable();
        private Color highlightColor = new Color(1, 1, 1, .08f);
        int BoxWidth = 144;
        int BoxHeight = 96;

        OutlineEffect selectHighlight = new OutlineEffect();

        public ChestInfo()
        {
            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);
            countText.SetText("x999", "Tiamat26", "left", 1);

            OriginalGlowHeight = glow.Height;
            addChild(glowMask);
            addChild(glowCenterHolder);
            glowCenterHolder.addChild(glow);
            addChild(icon);
            addChild(countText);
            // Added last so it sits on top. Every other child has its mouse input disabled, so
            // this transparent box catches clicks and hovers for the whole tile.
            addChild(highlight);

            background.MouseEnabled = false;
            countText.MouseEnabled = false;
            glow.MouseEnabled = false;
            icon.MouseEnabled = false;
            highlight.Events.MouseClick += ChestClicked;
            highlight.Events.MouseEnter += Highlight;
            highlight.Events.MouseExit += UnHighlight;
            icon.OnGraphicLoaded += ChestIconLoaded;

            packText.SetText("Pack", "Verdana12", "left", 1);

            // On console the glow holder is taken out of the tile.
            if (GameSettings.IsConsole)
            {
                //disable lights from reflecting off the chests
                removeChild(glowCenterHolder);
            }

            Layout(BoxWidth, BoxHeight);
        }

        private void UnHighlight(Drawable e)
        {
            if (this.count < 1)
            {
                return;
            }

            highlight.GetSprite().SetAsBox(BoxWidth, BoxHeight, Color.clear, Color.clear);
        }

        private void Highlight(Drawable e)
        {
            if (this.count < 1)
            {
                return;
            }
            highlight.GetSprite().SetAsBox(BoxWidth, BoxHeight, highlightColor, highlightColor);
        }

        private void ChestClicked(Drawable chest)
        {
            if (count <= 0)
            {
                return;
            }

            if (OpenClicked != null)
            {
                OpenClicked(details);
            }
        }

        public ChestScroll.ChestScrollDetails Details
        {
            get
            {
                return details;
            }
        }

        public void SetChestType(ChestScroll.ChestScrollDetails details, int count)
        {
            // Uses the previous count, so a tile that had chests drops its hover tint. Layout
            // later clears the highlight box in any case.
            UnHighlight(null);
            this.details = details;
            this.count = count;

            // A loot count of exactly 5 gets the gold tint. Every other count gets silver.
            if (details.Def.LootCount == 5)
            {
                glow.Tint = UIConstants.GlowTints.GoldChest;
            }
            else
            {
                glow.Tint = UIConstants.GlowTints.SilverChest;
            }

            SetChestCount(count);
            
            // Pack entries use a 60 icon and a "Pack" label, so the bars fit. Other entries use
            // the full 80 icon.
            if (details.Pack != null)
            {
                icon.SetSize(60, 60, 1, false);
                addChild(packText);
            }
            else
            {
                icon.SetSize(80, 80, 1, false);
                packText.RemoveFromParent();
            }
            LayoutPackBars();
            icon.SetGraphicByID(details.Def.GraphicID);

            Layout(BoxWidth, BoxHeight);
        }

        /// <summary>
        /// Draws the tree connector for pack entries: a 2-wide vertical bar at x 12 and a 7-wide
        /// tick at half the row spacing. With a spacing of 100, the bar is 100 tall, or 60 for the
        /// last pack, and the tick sits at y 48.
        /// </summary>
        void LayoutPackBars()
        {
            int Spacing = ChestScroll.WindowItemScrollSpacing;

            if (details.Pack != null)
            {
                packVertBorder.GetSprite().SetAsBox(2, details.IsLastPack? (int)(Spacing * .5f) + 10 : Spacing, new Color(1, 1, 1, .7f), new Color(1, 1, 1, .7f));
                packVertBorder.X = 12;
                packVertBorder.Y = -10;
                addChild(packVertBorder);

                packHorzBorder.GetSprite().SetAsBox(7, 2, new Color(1, 1, 1, .7f), new Color(1, 1, 1, .7f));
                packHorzBorder.X = 14;
                packHorzBorder.Y = (int)(Spacing * .5f) - 2;
                addChild(packHorzBorder);
            }
            else
            {
                packVertBorder.RemoveFromParent();
                packHorzBorder.RemoveFromParent();
            }
        }

        void ChestIconLoaded(Drawable obj)
        {
            Layout(BoxWidth, BoxHeight);
        }

        /// <summary>
        /// A count of 0 or less shows an empty label.
        /// </summary>
        public void SetChestCount(int count)
        {
            if (count > 0)
            {
                countText.SetText("x" + count, "Tiamat20", "left", 1);
            }
            else
            {
                countText.SetText(string.Empty, "Verdana12", "left", 1);
            }
        }

        public void Layout(int width, int height)
        {
            BoxWidth = width;
            BoxHeight = height;
            LayoutPackBars();

            background.Width = width;
            background.Height = height;
            highlight.GetSprite().SetAsBox(BoxWidth, BoxHeight, Color.clear, Color.clear);

            glow.ScaleY = glow.ScaleX = (height / OriginalGlowHeight);
            glow.X = width - glow.Width;
            glow.Y = 0;
            // Keeps the icon's right edge at 88: an 80 icon goes at x 8, a 60 icon at x 28. The
            // icon is centred vertically, for example at y 8 for 80 and y 18 for 60 in a 96-high
            // box.
            icon.X = (8 + (80 - icon.MaxWidth));
            icon.Y = (height - icon.MaxHeight) / 2;

            // Centres the count on three quarters of the width, which is 108 for the default width
            // of 144.
            countText.X = (3 * width / 4) - countText.TextWidth / 2f;
            countText.Y = (height - countText.TextHeight) / 2f;
            // Aligns the "Pack" label to the bottom-right corner of the icon box.
            packText.X = icon.X + icon.MaxWidth - packText.TextWidth;
            packText.Y = icon.Y + icon.MaxHeight - packText.TextHeight;
        }

        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            return false;
        }

        /// <summary>
        /// A press of A is always reported as handled, even when the count is 0 or no handler is
        /// set. Other buttons are left to the caller.
        /// </summary>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (button == GamepadButton.A && mode == GamepadButtonMode.Down)
            {
                if (count > 0 && OpenClicked != null)
                {
                    OpenClicked(details);
                }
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
