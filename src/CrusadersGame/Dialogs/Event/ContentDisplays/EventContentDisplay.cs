/*
 * Base panel for the event's content listings: a nine-sliced background under a centred title
 * plate flanked by two lines, plus a list of reusable icon boxes. Subclasses create their boxes
 * once in the constructor with AddNewBox. On each Init they detach them with RemoveAllBoxes,
 * reattach the boxes that have content starting at index 0, and count them in activeBoxes. Layout
 * positions the frame, and the subclass then calls LayoutBoxes. Because layout and completion
 * counting walk only the first activeBoxes entries, attached boxes must occupy the front of the
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.SpecialEvent;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using Utils = UnityGameEngine.Utilities.Utils;

namespace CrusadersGame.Dialogs.Event.ContentDisplays
{
    public class EventContentDisplay : Drawable
    {
        #region Enums
        public enum Context
        {
            Adventure,
            Achievement,
            Champion,
            EquipmentAndChest,
            Specialization,
            Upgrade,
        }
        
        public enum BoxType
        {
            None,
            Achievement,
            Adventure,
            Loot,
            Upgrade,
            Hero,
        }
        
        protected enum BoxSize
        {
            Small,
            Large,
        }

        protected enum BoxStyle
        {
            Gold,
            White,
        }
        #endregion

        #region Graphics
        private const string box_graphic_white = "UI_Event_IconContainer";
        private const string box_graphic_gold = "UI_Event_IconContainer_Gold";
        private const string box_title_font = "Verdana11";
        #endregion

        #region Sizing
        private const int box_size_small = 72;
        private const int box_size_large = 94;
        private const int border_thickness = 5;
        #endregion

        #region Members
        /// <summary>
        /// Protected so subclasses can measure against it; its Y and height, set in Layout, define
        /// the area the boxes are centred in.
        /// </summary>
        protected readonly Drawable background = new Drawable("UI_Event_FancyContainer");
        private readonly Drawable titleBox = new Drawable("UI_Event_FancyContainer_Title");
        private readonly Drawable lineLeft = new Drawable("UI_Event_FancyContainer_Line");
        private readonly Drawable lineRight = new Drawable("UI_Event_FancyContainer_Line");
        private readonly Drawable titleText = new Drawable();

        protected SpecialEventHandler specialEvent;
        /// <summary>
        /// Holds every created box whether or not it is currently attached; only the first
        /// activeBoxes entries are in use.
        /// </summary>
        protected List<EventContentIconBox> boxes = new List<EventContentIconBox>();
        /// <summary>
        /// Number of boxes attached by the last Init; reset to zero by RemoveAllBoxes.
        /// </summary>
        protected int activeBoxes;
        protected Context context;
        #endregion
        
        public EventContentDisplay(Context context)
        {
            this.context = context;

            background.NineRect = new Rect(0.45f, 0.2f, 0.55f, 0.4f);
            titleBox.NineRect = DefaultNineRect;
            lineLeft.NineRect = DefaultNineRect;
            lineRight.NineRect = DefaultNineRect;
            
            titleText.Tint = new Color(0.7f, 0.7f, 0.7f);

            // Wider title plates go with the longer headings set in SetTitle; 100 is the fallback
            // for a context not listed.
            int titleWidth = 100;
            switch(context)
            {
                case Context.Adventure:
                case Context.Achievement:
                    titleWidth = GameSettings.IsConsole ? 110 : 100;
                    break;
                case Context.Champion:
                case Context.Specialization:
                case Context.Upgrade:
                    titleWidth = 120;
                    break;
                case Context.EquipmentAndChest:
                    titleWidth = 140;
                    break;
            }
            titleBox.Width = titleWidth;
            titleBox.Height = 20;

            addChild(background);
            addChild(titleBox);
            addChild(lineLeft);
            addChild(lineRight);
            addChild(titleText);
            
            isGamepadTraversible = true;
        }

        public virtual void Layout(int width, int height)
        {
            background.Width = width;
            // The background starts halfway down the title plate, so the plate straddles its top
            // edge; with a 20-pixel plate the background sits at Y 10 and is 10 pixels shorter
            // than the panel.
            background.Height = height - titleBox.Height/2f;

            titleBox.X = (width - titleBox.Width)/2f;
            background.Y = titleBox.Height/2f;

            float lineWidth = (width - titleBox.Width - 20)/2f;
            lineRight.Width = lineWidth;
            lineLeft.Width = lineWidth;

            lineLeft.X = titleBox.X - lineLeft.Width;
            lineLeft.Y = background.Y;

            lineRight.X = titleBox.X + titleBox.Width;
            lineRight.Y = background.Y;

            titleText.TextAreaWidth = titleBox.Width;
            titleText.X = titleBox.X;
            titleText.Y = titleBox.Y + 1;
            SetTitle();
        }

        public void SetTitle()
        {
            string titleString = "Contents";
            switch (context)
            {
                case Context.Adventure:
                    titleString = "Adventures";
                    break;
                case Context.Achievement:
                    titleString = "Achievements";
                    break;
                case Context.Champion:
                    titleString = "Champion";
                    break;
                case Context.EquipmentAndChest:
                    titleString = "Equipment & Chests";
                    break;
                case Context.Specialization:
                    titleString = "Specializations";
                    break;
                case Context.Upgrade:
                    titleString = "Upgrades";
                    break;
            }
            titleText.SetText(titleString, box_title_font, "center");
            // On consoles the same text and alignment are set again with the Tiamat14 font.
            if (GameSettings.IsConsole)
            {
                titleText.SetText(titleText.GetText(), "Tiamat14", titleText.GetAlignment());
            }
        }

        /// <summary>
        /// Applies to every created box, attached or not.
        /// </summary>
        public void SetTooltipsActive(bool active)
        {
            foreach (EventContentIconBox box in boxes)
            {
                if (active)
                    box.EnableTooltip();
                else
                    box.DisableTooltip();
            }
        }

        /// <summary>
        /// Subclasses call this first and then rebuild their boxes.
        /// </summary>
        public virtual void Init(SpecialEventHandler specialEvent)
        {
            this.specialEvent = specialEvent;
        }

        /// <summary>
        /// Returns (complete, total); total counts only the attached boxes.
        /// </summary>
        public UnityGameEngine.Utilities.Pair<int, int> CheckBoxesForCompletion()
        {
            int total = activeBoxes;
            int complete = 0;
            // Counts only the first activeBoxes entries; e.g. three attached boxes of which one is
            // complete give (1, 3), and no attached boxes give (0, 0).
            for (int i = 0; i < activeBoxes; i++)
            {
                if (boxes[i].IsComplete)
                    complete++;
            }
            return new UnityGameEngine.Utilities.Pair<int, int>(complete, total);
        }

        protected void AddNewBox(BoxStyle boxStyle = BoxStyle.White, BoxSize boxSize = BoxSize.Small)
        {
            string boxGraphic = boxStyle == BoxStyle.White ? box_graphic_white : box_graphic_gold;
            // Small boxes are 72 wide and 74 high, and large ones are 94 wide and 93 high, since
            // the third value is passed to the box as its height.
            int sizePx = boxSize == BoxSize.Small ? box_size_small : box_size_large;
            int activeSizePx = boxSize == BoxSize.Small ? sizePx + 2 : sizePx - 1;

            boxes.Add(new EventContentIconBox(boxGraphic, sizePx, activeSizePx));
        }

        protected void RemoveAllBoxes()
        {
            foreach (EventContentIconBox box in boxes)
            {
                // Detaches but keeps the boxes so the next Init can reuse them.
                box.RemoveFromParent();
            }
            activeBoxes = 0;
        }

        /// <summary>
        /// Filters all created boxes, attached or not, by their current BoxType; with no types
        /// given, the list comes back empty.
        /// </summary>
        public List<EventContentIconBox> GetBoxes(params BoxType[] boxTypes)
        {
            List<EventContentIconBox> returnBoxes = new List<EventContentIconBox>();
            foreach(EventContentIconBox box in boxes)
            {
                if (boxTypes.Contains(box.BoxType))
                    returnBoxes.Add(box);
            }
            return returnBoxes;
        }

        protected void LayoutBoxes(BoxSpacing spacingStyle)
        {
            switch(spacingStyle)
            {
                case BoxSpacing.Even:
                    SpaceEvenly();
                    break;
                case BoxSpacing.LeftStack:
                    SpaceLeft();
                    break;
                case BoxSpacing.StartAndHalf:
                    SpaceStartAndHalf();
                    break;
            }
        }

        private void SpaceEvenly()
        {
            int backgroundWidth = (int)background.Width - 10;
            int backgroundHeight = (int)background.Height;

            // Leftover width is split into activeBoxes + 1 equal gaps; e.g. a 410-wide background
            // gives 400, four 72-wide boxes use 288, each gap is 112 / 5 = 22.4 and the first box
            // starts at 5 + 22.4 = 27.4. With no active boxes the division is by one and nothing
            // is placed.
            float totalWidthUsed = 0;
            for (int i = 0; i < activeBoxes; i++)
            {
                totalWidthUsed += boxes[i].Width;
            }

            //Deconstruct that into a size per box and per spacing
            float space = (backgroundWidth - totalWidthUsed)/(activeBoxes + 1);
            float current = border_thickness + space; //start one border and one space in

            for (int i = 0; i < activeBoxes; i++)
            {
                boxes[i].X = current;
                // Each box is centred vertically within the background area below the title plate.
                boxes[i].Y = background.Y + (backgroundHeight - boxes[i].Height)/2f;
                current += space + boxes[i].Width;
            }
        }

        private void SpaceLeft()
        {
            // Fixed 10-pixel gaps; e.g. two 72-wide boxes land at X 15 and 97.
            float space = 10;
            float current = border_thickness + space; //start one border and one space in

            for (int i = 0; i < activeBoxes; i++)
            {
                boxes[i].X = current;
                boxes[i].Y = background.Y + (background.Height - boxes[i].Height) / 2f;
                current += space + boxes[i].Width;
            }
        }

        private void SpaceStartAndHalf()
        {
            float space = 10;
            // Needs at least two boxes in the list and places the first two whatever activeBoxes
            // is: one near the left edge, the other starting at the panel's midpoint.
            boxes[0].X = space;
            boxes[0].Y = background.Y + (background.Height - boxes[0].Height) / 2f;
            boxes[1].X = background.Width / 2f;
            boxes[1].Y = background.Y + (background.Height - boxes[1].Height) / 2f;
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            // Returns the first created box whether or not Init attached it, so the list must not
            // be empty.
            return boxes[0];
        }
        
        #region Box spacings
        protected enum BoxSpacing
        {
            Even,
            LeftStack,
            StartAndHalf
        }
        #endregion
    }
}
