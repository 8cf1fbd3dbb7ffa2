/*
 * Row above the cards that centres the ultimate-attack display and the menu display side by side
 * and enlarges them while the panel is active. One selectedIndex runs across both children,
 * ultimate items first and menu items after. Init hands each child its share of that index and is
 * re-run on slot changes, ultimate changes and every ShiftItem that moves the selection.
 * ChangeMode starts two tweens, one for vertical offset and one for scale; their step callbacks
 * update fields and re-run Layout, so Layout is called at every in-between scale.
 */
using CrusadersGame.Defs;
using System;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class ConsoleCardTopPanel : Drawable
    {
        public static readonly int BaseWidth = 1728;
        public static readonly int BaseHeight = 64;

        private ConsoleUltimateDisplay ultimateDisplay;
        private ConsoleMenuDisplay menuDisplay;

        private CrusadersGameController controller;

        /// <summary>
        /// Scale reached while the panel is active; it is also passed to the ultimate display on
        /// each scale step.
        /// </summary>
        public static readonly float MaxScale = 1.5f;
        public ConsoleCardTopPanel(CrusadersGameController controller)
        {
            this.controller = controller;
            ultimateDisplay = new ConsoleUltimateDisplay(controller);
            menuDisplay = new ConsoleMenuDisplay(controller);
            addChild(ultimateDisplay);
            addChild(menuDisplay);
        }

        public ConsoleUltimateDisplay UltimateDisplay
        {
            get
            {
                return ultimateDisplay;
            }
        }

        private ConsoleMenuDisplay MenuDisplay
        {
            get
            {
                return menuDisplay;
            }
        }

        private bool eventsAdded = false;
        public void Init()
        {
            // Subscribes once, because Init itself is re-run by these handlers and by ShiftItem.
            if(!eventsAdded)
            {
                controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += this.HeroSlotChangedEvent;
                controller.ActiveCampaignData.EventDispatcher.HeroUltimateAttackChanged += this.HeroUltimateAttackChangedEvent;

                eventsAdded = true;
            }

            ultimateDisplay.Init();
            menuDisplay.Init();

            ultimateDisplay.SelectItem(selectedIndex);
            // The menu gets the index shifted past the ultimate items, so it is negative while an
            // ultimate is selected, which the menu's ItemSelected check treats as no selection.
            menuDisplay.SelectItem(selectedIndex - ultimateDisplay.ItemCount);
        }

        private void HeroSlotChangedEvent(ActiveCampaignData acd, Hero hero)
        {
            Init();
            Layout();
        }

        public void HeroUltimateAttackChangedEvent(ActiveCampaignData e, Hero hero, AttackDef attack)
        {
            Init();
            Layout();
        }

        private int width;
        private int height;
        private float setScale = 1;
        private float stepScale = 1;
        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;
            // setScale fits the base width to the given width; stepScale is the tweened
            // enlargement multiplied on top in Layout().
            setScale = ((float)width) / (float)BaseWidth;
            Layout();
        }

        private int BasePadding = 20;

        private float tweenOffsetY = 0;
        public void Layout()
        {
            float scale = setScale * stepScale;
            int padding = (int) (BasePadding * scale);

            ultimateDisplay.Layout((int) (ConsoleUltimateDisplay.BaseWidth * scale), (int) (ConsoleUltimateDisplay.BaseHeight * scale));
            ultimateDisplay.Y = tweenOffsetY;
            // Shifts the children up by the height they gain from stepScale so their bottom edge
            // stays put; with setScale 1 and stepScale 1.5 the shift is minus half the base
            // height.
            ultimateDisplay.Y += ConsoleUltimateDisplay.BaseHeight * setScale - ConsoleUltimateDisplay.BaseHeight * scale;

            menuDisplay.Layout((int) (ConsoleMenuDisplay.BaseWidth * scale), (int) (ConsoleMenuDisplay.BaseHeight * scale));
            menuDisplay.Y = ultimateDisplay.Y;

            // Centres the pair plus the gap between them on the panel width. Example: width 1728,
            // children 400 and 64 wide, padding 20 gives 864 − 242 = 622.
            int centerX = (int) (width / 2 - ( ultimateDisplay.GetWidth() + padding + menuDisplay.GetWidth() ) / 2f);

            ultimateDisplay.X = centerX;
            menuDisplay.X = ultimateDisplay.X + ultimateDisplay.GetWidth() + padding;
        }

        public void Update(float timeElapsed)
        {
            ultimateDisplay.Update(timeElapsed);
        }

        private SimpleTween moveTween = new SimpleTween();
        private SimpleTween scaleTween = new SimpleTween();

        public void ChangeMode(bool inThisMode)
        {
            ultimateDisplay.ChangeMode(inThisMode);
            menuDisplay.ChangeMode(inThisMode);

            // Entering the mode tweens the offset to 140 × setScale and the scale to MaxScale;
            // leaving returns them to 0 and 1. Both tweens last 0.15 and start from the current
            // values.
            moveTween.Init(y => TweenMoveStep(y), SimpleTween.EaseLinear, tweenOffsetY, inThisMode ? (140 * setScale) : 0, 0.15f);
            scaleTween.Init(s => TweenScaleStep(s), SimpleTween.EaseLinear, stepScale, inThisMode ? MaxScale : 1, 0.15f);
        }

        private void TweenMoveStep(float offset)
        {
            tweenOffsetY = offset;
            Layout();
        }

        private void TweenScaleStep(float scale)
        {
            // The ultimate display gets the new scale before the field is stored and Layout
            // re-runs.
            ultimateDisplay.TweenScaleStep(scale, MaxScale);
            stepScale = scale;
            Layout();
        }

        private int selectedIndex;
        public void ShiftItem(int direction)
        {
            var itemCount = ultimateDisplay.ItemCount + menuDisplay.ItemCount;
            var oldIndex = selectedIndex;
            // Clamps to 0..itemCount − 1; with no items the result is 0.
            selectedIndex = Math.Max(0, Math.Min(oldIndex + direction, itemCount - 1));

            if (oldIndex == selectedIndex)
                return;

            // Re-running Init pushes the new index to both children. Layout follows because the
            // selected menu item's width changes the centred row.
            Init();
            Layout();
        }



        public IGamepadElement[] GetAllGamepadElements()
        {
            // Ultimate elements come first, matching the order selectedIndex counts in.
            var elements = ultimateDisplay.GetAllGamepadElements().Concat(menuDisplay.GetAllGamepadElements()).ToArray();
            return elements;
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            if (selectedIndex < ultimateDisplay.ItemCount)
                return ultimateDisplay.GetDefaultGamepadElement();
            return menuDisplay.GetDefaultGamepadElement();
        }
    }
}
