/*
 * Draws the area navigation bar: a page of five level markers on a progress track, arrow buttons
 * that page by five levels, and an auto-progress toggle with a tooltip. Init works out which five
 * levels the page shows, from the current area and the highest available level, then sets each
 * marker's state and the green fill width. Layout positions everything from the given width and
 * height, and it sets the bar width that Init's fill uses. Clicking an available marker asks the
 * controller to move to that area, and any marker click turns auto progress off in UserOptions.
 * The toggle's new state is reported through AutoProgressChanged.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress
{
    public class AreaLevelBar : Drawable
    {
        protected CrusadersGameController controller;

        protected ToolTipData data; 
        protected Drawable background = new Drawable("QuestBar_BGBottom");
        protected Drawable barFill = new Drawable("QuestBar_ProgressBar");
        protected DrawableButton leftButton = new DrawableButton("Button_TinyBlue", string.Empty);

        protected DrawableButton rightButton = new DrawableButton("Button_TinyBlue", string.Empty);
        protected DrawableButton autoProgressButton = new DrawableButton("AutoProgress_Toggle", string.Empty);
        protected Drawable leftArrow = new Drawable("Icon_AreaNav");
        protected Drawable rightArrow = new Drawable("Icon_AreaNav");
        protected Drawable autoProgressHolder = new Drawable("AutoProgressHolder");
        protected Drawable autoProgressIcon = new Drawable("Icon_AreaAutoProgress");

        /// <summary>
        /// Always five markers, created in the constructor; Init and AreaClicked index them by
        /// their slot on the page.
        /// </summary>
        protected List<AreaLevelBarMarker> areaLevelIcons = new List<AreaLevelBarMarker>();

        /// <summary>
        /// First level shown on the current page, which is always marker 0's level.
        /// </summary>
        protected int firstMapNodeLevel;
        protected int currentLevel;
        /// <summary>
        /// Highest level the player can reach; markers above it are shown locked.
        /// </summary>
        protected int highestAvailableLevel;
        protected AreaLevel currentArea;
        protected ColoredGameToolTip tooltip = new ColoredGameToolTip();

        public AreaLevelBar(CrusadersGameController controller)
        {
            this.controller = controller;
            addChild(background);
            addChild(leftButton);
            addChild(rightButton);
            addChild(autoProgressHolder);
            addChild(autoProgressButton);
            addChild(barFill);
            leftButton.addChild(leftArrow);
            rightButton.addChild(rightArrow);
            autoProgressButton.addChild(autoProgressIcon);

            for (int i = 0; i < 5; i++)
            {
                areaLevelIcons.Add(new AreaLevelBarMarker(controller));
                addChild(areaLevelIcons[i]);
            }

            background.NineRect = new Rect(0.33f, 0.25f, 0.4f, 0.5f);
            autoProgressHolder.NineRect = new Rect(0.1f, 0.2f, 0.3f, 0.4f);
            leftArrow.MouseEnabled = false;
            rightArrow.MouseEnabled = false;
            // Mirrors the right button, and its arrow child with it, so both buttons share one
            // arrow graphic.
            rightButton.ScaleX = -1f;
            barFill.NineRect = DefaultNineRect;
            barFill.Tint = new Color(0, 0.8f, 0);

            leftButton.OnClick = LeftClicked;
            rightButton.OnClick = RightClicked;
            autoProgressButton.OnClick = AutoProgressClicked;
            rightButton.ClickRegionPosition = DrawableButton.MinClickRegionPosition.RIGHT_ALIGN;
            autoProgressButton.ClickRegionPosition = DrawableButton.MinClickRegionPosition.LEFT_ALIGN;
            autoProgressButton.IsTwoStateToggle = true;
            autoProgressIcon.MouseEnabled = false;

            autoProgressButton.background.Events.MouseEnter += AutoProgress_Enter;
            autoProgressButton.background.Events.MouseExit += AutoProgress_Exit;

            data = new ToolTipData(controller);
        }

        public bool AutoProgress
        {
            get { return autoProgressButton.Toggled; }
            // Unlike a click, setting this does not raise AutoProgressChanged.
            set
            {
                autoProgressButton.Toggled = value;
                autoProgressIcon.Tint = value ? Color.green : Color.white;
            }
        }


        public DrawableButton LeftButton
        {
            get { return leftButton; }
        }

        public DrawableButton RightButton
        {
            get { return rightButton; }
        }

        public DrawableButton AutoProgressButton
        {
            get { return autoProgressButton; }
        }

        public List<AreaLevelBarMarker> AreaLevelIcons
        {
            get { return areaLevelIcons; }
        }

        private void AutoProgress_Exit(Drawable e)
        {
            tooltip.Hide();
        }

        private void AutoProgress_Enter(Drawable e)
        {
            ShowTooltip();
        }

        private SimpleTimer autoProgressHideTimer = new SimpleTimer();

        private void ShowTooltip()
        {
            data.BuildFromDescription("Auto Progress: " + (AutoProgress ? "On" : "Off"));
            tooltip.Init(data);
            // Centered under the button and raised 10 pixels into it. The 3-second hide timer
            // restarts on every call, so each hover or click keeps the tooltip up for another 3
            // seconds.
            int centerX = autoProgressButton.ScreenX + (int)(autoProgressButton.Width / 2);
            int bottomY = autoProgressButton.ScreenY + (int)autoProgressButton.Height - 10;
            tooltip.SetArrow(true, "ToolTip_AboveArrow");
            tooltip.Show(UnityGameEngine.Dialogs.DialogManager.Instance.GetUILayer(), centerX, bottomY, ColoredGameToolTip.Position.Below);
            tooltip.MouseChildren = false;
            tooltip.MouseEnabled = false;
            
            if (autoProgressHideTimer.Active)
                autoProgressHideTimer.Stop();
            autoProgressHideTimer.Start(3, ()=> AutoProgress_Exit(autoProgressButton));
        }

        public void RightClicked()
        {
            // Moves forward a page only if the page's first level is unlocked. With first level 6
            // and highest 11, the next page shows 11 to 15; with highest 10 nothing happens.
            int nextMapNode = firstMapNodeLevel + 5;
            if (nextMapNode <= highestAvailableLevel)
            {
                Init(currentArea, highestAvailableLevel, nextMapNode);
            }
        }

        public void LeftClicked()
        {
            // The first page starts at level 1 and has nothing to its left; from a page starting
            // at 6 this goes back to 1.
            if (firstMapNodeLevel > 1)
            {
                Init(currentArea, highestAvailableLevel, firstMapNodeLevel - 5);
            }
        }

        public Action<bool> AutoProgressChanged;
        private void AutoProgressClicked()
        {
            // The button is a two-state toggle, so Toggled already holds the new state when this
            // runs. The listener receives that state, then the icon tint is set to match.
            IncrementUnbakeableComponents();
            if (AutoProgressChanged != null)
                AutoProgressChanged(autoProgressButton.Toggled);
            autoProgressIcon.Tint = AutoProgress ? Color.green : Color.white;
            DecrementUnbakeableComponents();
            ShowTooltip();
        }

        /// <summary>
        /// An overrideFirstMapNode of -1 shows the page that holds the current area; the arrow
        /// buttons pass other values, which set the page's first level directly.
        /// </summary>
        public virtual void Init(AreaLevel currentArea, int highestAvailableAreaLevel, int overrideFirstMapNode = -1)
        {
            IncrementUnbakeableComponents();
            this.currentArea = currentArea;
            // Rounds down to the start of a five-level page: level 7 gives (6 / 5) * 5 + 1 = 6,
            // level 5 gives 1, and level 10 gives 6.
            firstMapNodeLevel = ((currentArea.Level - 1) / 5) * 5 + 1;
            currentLevel = currentArea.Level;
            highestAvailableLevel = highestAvailableAreaLevel;
            if (overrideFirstMapNode != -1)
                firstMapNodeLevel = overrideFirstMapNode;
            int numGreen = 0;

            for (int i = 0; i < 5; i++)
            {
                int mapNode = firstMapNodeLevel + i;
                numGreen += mapNode <= highestAvailableAreaLevel ? 1 : 0;
                // Glow marks the newest unlocked level, unless the player is already on it.
                bool nextUnlocked = mapNode == highestAvailableAreaLevel && mapNode != currentArea.Level;
                bool completed = mapNode < highestAvailableAreaLevel;

                // Only the fifth marker of each page is flagged for the skull.
                areaLevelIcons[i].Init(mapNode, mapNode <= highestAvailableAreaLevel, mapNode == currentArea.Level, i == 4, completed, nextUnlocked);
                // Reassigned on every Init so each marker reports back to AreaClicked.
                areaLevelIcons[i].OnClick = AreaClicked;
            }

            // With first level 6 and highest 8, three markers are unlocked and the fill ends at
            // the third marker's X. With all five unlocked, or none, the fill spans barWidth,
            // which is -1 until Layout sets it.
            if (numGreen < 5 && numGreen != 0)
            {
                barFill.Width = areaLevelIcons[numGreen - 1].X;
            }
            else
                barFill.Width = barWidth;
            DecrementUnbakeableComponents();
        }

        private void AreaClicked(AreaLevelBarMarker circle)
        {
            IncrementUnbakeableComponents();
            // The level comes from the marker's slot: the third marker on the page starting at 6
            // is level 8.
            int level = firstMapNodeLevel + areaLevelIcons.IndexOf(circle);
            // Clicking the current level or a locked one does not travel.
            if (currentLevel != level && level <= highestAvailableLevel)
            {
                controller.SetActiveAreaByID(level, true);
            }
            // Auto progress is switched off on every marker click, including clicks that did not
            // travel.
            UserOptions.AutoProgress = false;
            DecrementUnbakeableComponents();
        }

        private int barWidth = -1; 

        public virtual void Layout(int width, int height)
        {
            // Example with width 300 and height 30. The background is 270 wide and barWidth is 300
            // - 30 - 21 - 18 - 2 = 229. The marker diameter is 27 and the spacing is (229 - 80) /
            // 4 = 37, so markers sit at X 48, 85, 122, 159 and 196.
            int autoProgresButtonWidth = 30;
            this.background.Height = height;
            this.background.Width = width - autoProgresButtonWidth;

            autoProgressHolder.Width = autoProgresButtonWidth;
            autoProgressHolder.Height = height;
            autoProgressHolder.X = width - autoProgresButtonWidth;

            int leftAreaWidth = 21;
            int rightAreaWidth = 18;
            int arrowIconMatchBarWidth = 2;
            // Track length between the arrow areas; Init's full-width fill also uses this value.
            barWidth = width - autoProgresButtonWidth - leftAreaWidth - rightAreaWidth - arrowIconMatchBarWidth;

            barFill.X = leftAreaWidth + 1;
            barFill.Y = 1;
            barFill.Height = height - 9;

            leftButton.X = 4;
            leftButton.Y = 0;
            leftButton.SetWidth(16);
            leftButton.SetHeight((int)height - 7);
            leftArrow.X = (leftButton.Width - leftArrow.Width) / 2;
            leftArrow.Y = (leftButton.Height - leftArrow.Height) / 2;

            rightButton.Y = leftButton.Y;
            // Sits the mirrored right button at the right end of the background, next to the
            // auto-progress holder.
            rightButton.X = width - autoProgressHolder.Width - 1;
            rightButton.SetWidth(16);
            rightButton.SetHeight((int)leftButton.Height);
            rightArrow.X = leftArrow.X;
            rightArrow.Y = leftArrow.Y;

            autoProgressButton.X = autoProgressHolder.X;
            autoProgressButton.Y = 0;
            autoProgressButton.SetWidth(autoProgresButtonWidth - 6);
            autoProgressButton.SetHeight((int)leftButton.Height);
            autoProgressIcon.X = ((autoProgressButton.Width - autoProgressIcon.Width)) / 2 + 1;
            autoProgressIcon.Y = ((autoProgressButton.Height - autoProgressIcon.Height)) / 2;

            int markerDiameter = (int)(height) - 3;

            int normalGap = 40;

            // Four gaps span the track minus a 40-pixel margin at each end; integer division drops
            // the remainder.
            int markerSpacing = (int)(barWidth - normalGap * 2) / (4);

            // Centers the first marker 40 pixels into the track, after the 21-pixel left area.
            int nextX = (normalGap - markerDiameter / 2) + leftAreaWidth;

            for (int i = 0; i < areaLevelIcons.Count; i++)
            {
                areaLevelIcons[i].Layout(markerDiameter, height - 5);
                areaLevelIcons[i].X = nextX;
                areaLevelIcons[i].Y = -2;
                nextX += (int)markerSpacing;
            }
        }

        public virtual void ToggleAutoProgress()
        {
            // Flips the toggle directly before running the click path, since no button press has
            // changed it.
            autoProgressButton.Toggled = !autoProgressButton.Toggled;
            AutoProgressClicked();
            var tooltipTimer = new SimpleTimer(3f, () => tooltip.Hide());
        }

        public virtual void Update(float timeElapsed)
        {

        }
    }
}
