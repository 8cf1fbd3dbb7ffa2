/*
 * Builds one reusable hero selector tile that shows a hero's large art or portrait, its name, and
 * optional loot and specialization panels stacked below. The item is constructed once, then Init
 * is called with a hero and display mode each time it is reused. Init loads the graphic, swaps the
 * extra panels through a per-type pool, and ends with Layout, which sizes every child from the
 * computed width and height. The static size helpers let a container plan a grid before any item
 * exists. Background clicks and gamepad A presses both end in OnHeroSelected with the current
 * hero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroSelector
{
    public class HeroSelectorItem : Drawable, IGamepadElement
    {
        public enum DisplayType
        {
            LargeHero,
            Portrait
        }

        public static readonly int PortraitWidth = 170;
        public static readonly int PortraitHeight = 160;
        public static readonly float PortraitScale = 0.7f;
        public static readonly int Pad = 5;

        private HeroSelectorDialog parentDialog;
        private CrusadersGameController controller;
        private Hero hero;
        private bool showLoot;
        private bool showSpecializations;
        private DisplayType mode;

        /// <summary>
        /// Shared by all items: the measured height of each extra panel type, filled lazily by
        /// GetAdditionalDisplayHeight.
        /// </summary>
        private static Dictionary<Type, int> additionalDisplayHeight = new Dictionary<Type, int>();
        /// <summary>
        /// Shared by all items: one pool per extra panel type, created on first use in AddDisplay
        /// and refilled when Init discards an item's previous panels.
        /// </summary>
        private static Dictionary<Type, ObjectPoolBaseType<HeroItemAdditionalDisplay>> additionalDisplaysPool = new Dictionary<Type, ObjectPoolBaseType<HeroItemAdditionalDisplay>>();

        private Drawable bg = new Drawable("ContainerBox1Transparent");
        private Drawable heroGraphic = new Drawable();
        private Drawable heroGraphicMask = new Drawable();
        private Drawable nameBG = new Drawable();
        private Drawable nameText = new Drawable();
        private Drawable highlight = new Drawable();

        private List<HeroItemAdditionalDisplay> additionalDisplays = new List<HeroItemAdditionalDisplay>();

        /// <summary>
        /// Invoked with the item's hero on a background click or a gamepad A press; when null, both
        /// do nothing.
        /// </summary>
        public Action<Hero> OnHeroSelected;

        public HeroSelectorItem()
        {
            bg.NineRect = Drawable.DefaultNineRect;
            bg.X = Pad;
            bg.Y = Pad;
            addChild(bg);
            addChild(heroGraphicMask);
            addChild(heroGraphic);
            addChild(nameBG);
            addChild(nameText);

            // Only bg receives mouse events; the overlays drawn over it have mouse input switched
            // off, so hover and clicks reach the handlers on bg.
            heroGraphic.MouseEnabled = false;
            heroGraphic.MouseChildren = false;
            heroGraphicMask.MouseEnabled = false;
            heroGraphicMask.MouseChildren = false;
            nameBG.MouseEnabled = false;
            nameBG.MouseChildren = false;
            nameText.MouseEnabled = false;
            nameText.MouseChildren = false;

            highlight.MouseEnabled = false;
            highlight.MouseChildren = false;

            bg.Events.MouseEnter += MouseOver;
            bg.Events.MouseExit += MouseOut;
            bg.Events.MouseClick += MouseClicked;
        }

        public static int GetItemWidth(DisplayType mode)
        {
            switch (mode)
            {
                case DisplayType.Portrait:
                    // PortraitWidth is scaled by PortraitScale and truncated, then 6 is added for
                    // a 3-pixel inset on each side: 170 × 0.7 is about 119, giving roughly 125.
                    return (int)(PortraitWidth * PortraitScale) + 6;

                case DisplayType.LargeHero:
                default:
                    return 150;
            }
        }

        public static int GetBaseHeight(DisplayType mode)
        {
            switch (mode)
            {
                case DisplayType.Portrait:
                    return (int)(PortraitHeight * PortraitScale) + 6;

                case DisplayType.LargeHero:
                default:
                    return 170;
            }
        }

        /// <summary>
        /// The base height plus the measured height of each enabled panel, matching the panels Init
        /// adds for the same flags.
        /// </summary>
        public static int GetItemHeight(DisplayType mode, bool showLoot, bool showSpecializations)
        {
            var result = GetBaseHeight(mode);

            if (showLoot)
            {
                result += GetAdditionalDisplayHeight<HeroItemLootDisplay>();
            }
            if (showSpecializations)
            {
                result += GetAdditionalDisplayHeight<HeroItemSpecDisplay>();
            }

            return result;
        }

        /// <summary>
        /// A panel type is measured once by building a throwaway instance and reading its height;
        /// later calls are served from the static cache, so every item gets the same height for a
        /// given type.
        /// </summary>
        private static int GetAdditionalDisplayHeight<T>() where T: HeroItemAdditionalDisplay, new()
        {
            var type = typeof(T);

            // Cache this because it's otherwise expensive to generate the display height
            if (additionalDisplayHeight.ContainsKey(type))
            {
                return additionalDisplayHeight[type];
            }

            var instance = new T();
            var height = instance.GetDisplayHeight();

            additionalDisplayHeight[type] = height;

            return height;
        }

        private void MouseClicked(Drawable d)
        {
            if (OnHeroSelected != null)
            {
                OnHeroSelected(hero);
            }
        }

        private void MouseOver(Drawable e)
        {
            addChild(highlight);
        }

        private void MouseOut(Drawable e)
        {
            highlight.RemoveFromParent();
        }

        public void Init(HeroSelectorDialog parentDialog,
            CrusadersGameController controller,
            int maskLayer,
            Hero hero,
            DisplayType mode,
            bool showLoot,
            bool showSpecializations)
        {
            this.parentDialog = parentDialog;
            this.controller = controller;
            this.hero = hero;
            this.mode = mode;
            this.showLoot = showLoot;
            this.showSpecializations = showSpecializations;

            // Drops a load handler left by an earlier Init, so handlers never pile up and the
            // previous hero's art can't re-place this graphic.
            heroGraphic.OnGraphicLoaded -= LargeHeroLoaded;

            switch (mode)
            {
                case DisplayType.LargeHero:
                    heroGraphic.LoadFromGraphicID(hero.Def.GraphicLarge);
                    heroGraphic.SetSequence(0, 0, false);
                    heroGraphic.gotoAndStop(0);

                    // Art that is not yet loading waits for OnGraphicLoaded, and art that is
                    // already loaded is placed at once; in any other load state neither branch
                    // runs.
                    if (heroGraphic.Graphic.LoadStatus == GraphicDef.LoadState.None)
                    {
                        heroGraphic.OnGraphicLoaded += LargeHeroLoaded;
                    }
                    if (heroGraphic.Graphic.LoadStatus == GraphicDef.LoadState.Loaded)
                    {
                        LargeHeroLoaded(null);
                    }

                    break;

                case DisplayType.Portrait:
                default:
                    heroGraphic.LoadFromGraphicID(hero.Def.PortraitGraphic);

                    heroGraphic.X = 3;
                    heroGraphic.Y = 3;

                    heroGraphic.ScaleX = heroGraphic.ScaleY = PortraitScale;
                    break;
            }

            heroGraphicMask.SetMask(maskLayer);
            heroGraphic.SetMaskedBy(heroGraphicMask);

            // Item width less 12 pixels of inner inset and Pad on both sides: 150 − 12 − 10 = 128
            // for LargeHero.
            nameText.TextAreaWidth = GetItemWidth(mode) - 12 - Pad * 2;
            nameText.SetText(hero.Def.Name, "Tiamat15", "center", 1);

            foreach (var previousDisplay in additionalDisplays)
            {
                previousDisplay.RemoveFromParent();

                var previousType = previousDisplay.GetType();
                if (additionalDisplaysPool.ContainsKey(previousType))
                {
                    additionalDisplaysPool[previousType].ReturnObject(previousDisplay);
                }
            }
            additionalDisplays.Clear();

            // Loot is added before specializations, so Layout stacks the loot panel above the spec
            // panel.
            if (showLoot)
            {
                AddDisplay<HeroItemLootDisplay>();
            }
            if (showSpecializations)
            {
                AddDisplay<HeroItemSpecDisplay>();
            }

            Layout(GetItemWidth(mode), GetItemHeight(mode, showLoot, showSpecializations));
        }

        /// <summary>
        /// Scale is the smaller of the width and base-height ratios, multiplied by 1.2, so the art
        /// overflows and the mask crops it.
        /// </summary>
        private void LargeHeroLoaded(Drawable d)
        {
            heroGraphic.OnGraphicLoaded -= LargeHeroLoaded;

            var bx = heroGraphic.GetBounds();

            var scale = Math.Min(GetItemWidth(mode) / bx.width, GetBaseHeight(mode) / bx.height) * 1.2f;
            heroGraphic.ScaleX = heroGraphic.ScaleY = scale;

            // rx would center the art's bounds in the item; X is the average of rx and the item's
            // middle. Example: width 150 and bounds 100 × 200 with xMin −50 give scale min(1.5,
            // 0.85) × 1.2 = 1.02, then rx = 75, rw = 75 and X = 75.
            var rx = (-bx.xMin - bx.width * 0.5f) * scale + GetItemWidth(mode) * 0.5f;
            var rw = GetItemWidth(mode) * 0.5f;
            heroGraphic.X = rx * 0.5f + rw * 0.5f;
            // 1.3 times the base height, which is 221 pixels for LargeHero whatever the art's
            // size.
            heroGraphic.Y = GetBaseHeight(mode) * 1.3f;
        }

        /// <summary>
        /// Takes a T from its pool, creating that type's pool on first use, records it and attaches
        /// it before Init hands it the dialog, controller and hero.
        /// </summary>
        private void AddDisplay<T>() where T: HeroItemAdditionalDisplay
        {
            var type = typeof(T);

            if (!additionalDisplaysPool.ContainsKey(type))
            {
                additionalDisplaysPool.Add(type, new ObjectPoolBaseType<HeroItemAdditionalDisplay>(type));
            }

            var display = (T)additionalDisplaysPool[type].GetNextObject();

            additionalDisplays.Add(display);

            addChild(display);

            display.Init(parentDialog, controller, hero);
        }

        private void Layout(int width, int height)
        {
            var displayHeightSum = additionalDisplays.Sum(d => d.GetDisplayHeight());

            bg.Width = width - Pad * 2;
            // The height passed in already includes the panels, so they are subtracted here.
            // Example: LargeHero with a loot panel of height L gives 170 + L − 10 − L = 160.
            bg.Height = height - Pad * 2 - displayHeightSum;

            // The mask sits 3 pixels inside bg and covers only the base height, so the art can't
            // spill over the panels.
            heroGraphicMask.GetSprite().SetAsBox(
                width - Pad * 2 - 6,
                GetBaseHeight(mode) - Pad * 2 - 6,
                Color.white,
                Color.white);

            heroGraphicMask.X = Pad + 3;
            heroGraphicMask.Y = Pad + 3;

            nameBG.X = Pad + 3;
            nameBG.Y = Pad + 3;
            // The band is 6 pixels taller than the laid-out name, so the name text must be set
            // (Init does this first) before Layout runs.
            nameBG.GetSprite().SetAsBox(
                width - Pad * 2 - 6,
                (int)nameText.TextHeight + 6,
                new Color(1, 1, 1, 0.2f),
                new Color(1, 1, 1, 0.2f));

            nameText.X = Pad + 6;
            nameText.Y = Pad + 6;

            highlight.X = bg.X;
            highlight.Y = bg.Y;
            highlight.GetSprite().SetAsBox((int)bg.Width, (int)bg.Height, new Color(1, 1, 1, 0.2f), new Color(1, 1, 1, 0.2f));

            // The first panel starts 2 pixels above bg's bottom edge, and each panel after it
            // starts 2 pixels before the previous one ends, so the borders overlap.
            var containerY = (int)(bg.Y + bg.Height) - 2;
            foreach (var display in additionalDisplays)
            {
                display.X = Pad;
                display.Y = containerY;

                display.Layout((int)bg.Width);

                containerY += display.GetDisplayHeight() - 2;
            }
        }

        public bool OnGamepadSelectionChanged(bool wasSelected)
        {
            return false;
        }

        /// <summary>
        /// A gamepad A press takes the same path as a mouse click and returns true; any other
        /// button or mode returns false.
        /// </summary>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (button == GamepadButton.A && mode == GamepadButtonMode.Down)
            {
                MouseClicked(this);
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
