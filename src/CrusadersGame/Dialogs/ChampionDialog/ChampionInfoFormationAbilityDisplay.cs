/*
 * Shows the champion's formation abilities in a horizontally scrolling window with a title, left
 * and right arrow buttons, and a button that switches between the abilities the hero gives out and
 * those it receives. Init copies both lists from the hero, and SetAbilities loads the selected one
 * into the scroller, relabels the toggle and refreshes the arrows. Arrow state is recomputed by
 * OnScroll on every scroll event and after every reload. On console the toggle button and its
 * label are swapped for a gamepad X prompt that carries the same label text.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using System;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoFormationAbilityDisplay : Drawable
    {
        public const int BaseWidth = 680;
        public const int BaseHeight = 420;

        private Drawable titleBG = new Drawable("ContainerBox1");
        private Drawable title = new Drawable();

        private Drawable abilityWindowBG = new Drawable("BGStandard");

        private DrawableButton leftButton = new DrawableButton("Button_SimpleYellow", string.Empty);
        private DrawableButton rightButton = new DrawableButton("Button_SimpleYellow", string.Empty);
        private Drawable leftIcon = new Drawable("Icon_ScrollArrow");
        private Drawable rightIcon = new Drawable("Icon_ScrollArrow");

        private ChampionInfoFormationAbilityScrollWindow scroller = new ChampionInfoFormationAbilityScrollWindow();

        private DrawableButton abilityToggleButton = new DrawableButton("Button_SimpleGreen", string.Empty);
        private Drawable abilityToggleButtonText = new Drawable();
        private ConsoleButton toggleConsoleButton = new ConsoleButton();

        /// <summary>
        /// Snapshots filled in Init, so toggling switches lists without asking the hero again.
        /// </summary>
        private List<Effect> incomingAbilities = new List<Effect>();
        private List<Effect> outgoingAbilities = new List<Effect>();

        /// <summary>
        /// Starts on outgoing abilities; Init does not reset it, so a reused display keeps the last
        /// chosen view.
        /// </summary>
        private bool showOutgoingAbilities = true;
        private int outerPadding = 10;
        private int innerPadding = 5;

        public ChampionInfoFormationAbilityDisplay()
        {
            addChild(titleBG);
            addChild(title);
            addChild(abilityWindowBG);
            addChild(leftButton);
            addChild(rightButton);
            addChild(leftIcon);
            addChild(rightIcon);
            addChild(scroller);
            addChild(abilityToggleButton);
            addChild(abilityToggleButtonText);

            titleBG.NineRect = Drawable.DefaultNineRect;
            abilityWindowBG.NineRect = Drawable.DefaultNineRect;
            leftButton.NineRect = Drawable.DefaultNineRect;
            rightButton.NineRect = Drawable.DefaultNineRect;
            title.SetText("Active Formation Abilities", "Tiamat16", "left");
            leftButton.SetHeight(64);
            leftButton.SetWidth(30);
            rightButton.SetHeight(64);
            rightButton.SetWidth(30);
            leftIcon.MouseEnabled = false;
            rightIcon.MouseEnabled = false;
            // Mirrors the shared arrow sprite so it points the other way; Layout compensates for
            // the flip when placing it.
            rightIcon.ScaleX = -1;

            abilityToggleButton.SetWidth(280);
            abilityToggleButton.SetHeight(40);

            leftButton.OnClick = LeftButtonClicked;
            rightButton.OnClick = RightButtonClicked;
            abilityToggleButton.OnClick = AbililityToggleButtonClicked;
            scroller.ScrollWindow.ScrollPane.OnScroll += OnScroll;
            // On console the button and label are detached but the label is still updated, because
            // SetAbilities reads its text and font to build the gamepad prompt.
            if (GameSettings.IsConsole)
            {
                removeChild(abilityToggleButton);
                removeChild(abilityToggleButtonText);
                toggleConsoleButton.Init(new ConsoleButtonData(GamepadButton.X));
                addChild(toggleConsoleButton);
            }
        }

        public ChampionInfoFormationAbilityScrollWindow Scroller => scroller;

        public void Init(Hero hero)
        {
            incomingAbilities = hero.IncomingFormationAbilities.Sources.ToList();
            outgoingAbilities = hero.ActiveFormationAbilities.ToList();
            SetAbilities();
        }

        private void LeftButtonClicked()
        {
            scroller.ScrollWindow.ScrollPane.ScrollUpOneItem();
        }

        private void RightButtonClicked()
        {
            scroller.ScrollWindow.ScrollPane.ScrollDownOneItem();
        }

        public void AbililityToggleButtonClicked()
        {
            showOutgoingAbilities = showOutgoingAbilities ? false : true;
            SetAbilities();
        }

        private void SetAbilities()
        {
            if (showOutgoingAbilities)
            {
                scroller.Init(outgoingAbilities);
                abilityToggleButtonText.SetText("Show Incoming Formation Abilities", "Tiamat16", "center");
            }
            else
            {
                scroller.Init(incomingAbilities);
                abilityToggleButtonText.SetText("Show Outgoing Formation Abilities", "Tiamat16", "center");
            }

            // scroller.Init resets the scroll to 0, so the arrows are recomputed here rather than
            // waiting for a scroll event.
            OnScroll(scroller.ScrollWindow.ScrollPane);

            if (GameSettings.IsConsole)
            {
                // Reuses the detached label's text and font, prefixed with "$ ".
                toggleConsoleButton.Init(new ConsoleButtonData(GamepadButton.X, "$ " + abilityToggleButtonText.GetText(), abilityToggleButtonText.GetFont()));
            }
        }

        public void Layout(int width, int height)
        {
            titleBG.Width = width;
            titleBG.Height = 30;
            title.X = titleBG.X + (titleBG.Width - title.TextWidth) / 2f;
            title.Y = titleBG.Y + (titleBG.Height - title.TextHeight) / 2f;

            abilityWindowBG.Width = width;
            abilityWindowBG.Height = 340;
            abilityWindowBG.Y = titleBG.Y + titleBG.Height + innerPadding;

            // Centres the 64-high button in the 340-high window, one pixel up: with titleBG.Y at
            // 0, 35 + (340 - 64) / 2 - 1 = 172.
            leftButton.Y = abilityWindowBG.Y + (abilityWindowBG.Height - leftButton.Height) / 2 - 1;

            leftButton.X = outerPadding;
            leftIcon.X = leftButton.X + (leftButton.Width - leftIcon.Width) / 2;
            leftIcon.Y = leftButton.Y + (leftButton.Height - leftIcon.Height) / 2;
            rightButton.X = abilityWindowBG.X + abilityWindowBG.Width - outerPadding - rightButton.Width;
            rightButton.Y = leftButton.Y;
            // The mirrored icon extends left of its X, so X goes to the right edge of the centred
            // box, (30 + |w|) / 2 past the button; Math.Abs keeps this right if Width reports the
            // negative scale.
            rightIcon.X = rightButton.X + (rightButton.Width + Math.Abs(rightIcon.Width)) / 2;
            rightIcon.Y = rightButton.Y + (rightButton.Height - rightIcon.Height) / 2;

            // Splits the space between the buttons evenly around the scroller: at width 680 the
            // right button is at 640, so (640 - 40 - 580) / 2 = 10 and the scroller spans 50 to
            // 630.
            int padding = (int)(rightButton.X - (leftButton.X + leftButton.Width) - ChampionInfoFormationAbilityScrollWindow.BaseWidth) / 2;

            scroller.Layout(ChampionInfoFormationAbilityScrollWindow.BaseWidth, ChampionInfoFormationAbilityScrollWindow.BaseHeight);
            scroller.X = leftButton.X + leftButton.Width + padding;
            scroller.Y = abilityWindowBG.Y + outerPadding;

            // (680 - 280) / 2 = 200; Y is 35 + 340 + 5 = 380, so the 40-high button ends at 420,
            // the BaseHeight.
            abilityToggleButton.X = (width - abilityToggleButton.Width) / 2f;
            abilityToggleButton.Y = abilityWindowBG.Y + abilityWindowBG.Height + innerPadding;
            abilityToggleButtonText.TextAreaWidth = abilityToggleButton.Width;
            // Re-applies the text after changing the area width so it wraps to the button's width.
            abilityToggleButtonText.SetText(abilityToggleButtonText.GetText(), abilityToggleButtonText.GetFont(), abilityToggleButtonText.GetAlignment(), 1f);
            abilityToggleButtonText.X = abilityToggleButton.X;
            abilityToggleButtonText.Y = abilityToggleButton.Y + (abilityToggleButton.Height - abilityToggleButtonText.TextHeight) / 2f;

            if (GameSettings.IsConsole)
            {
                toggleConsoleButton.X = abilityToggleButton.X + (abilityToggleButton.Width - toggleConsoleButton.Width) / 2;
                toggleConsoleButton.Y = abilityToggleButton.Y + (abilityToggleButton.Height - toggleConsoleButton.Height) / 2;
            }
        }

        /// <summary>
        /// Ignores the sender and reads this display's own pane; the left arrow turns off within 3%
        /// of the start and the right arrow within 3% of the end.
        /// </summary>
        private void OnScroll(UnityGameEngine.Utilities.ScrollPaneBase s)
        {
            var pane = scroller.ScrollWindow.ScrollPane;
            var pct = pane.ScrollPercent;
            leftButton.Enabled = pct > .03f;
            leftIcon.Greyscale = !leftButton.Enabled;
            rightButton.Enabled = pct < .97f;
            rightIcon.Greyscale = !rightButton.Enabled;
            // When nothing is loaded or the last item's right edge fits inside the scroller's
            // width there is nothing to scroll, so both arrows go grey.
            if (pane.Items.Count == 0 || pane.Items[pane.Items.Count - 1].X + pane.Items[pane.Items.Count - 1].Width <= scroller.Width)
            {
                rightButton.Enabled = leftButton.Enabled = false;
                rightIcon.Greyscale = leftIcon.Greyscale = !leftButton.Enabled;
            }
        }
    }
}
