/*
 * Draws one changelog entry for the recycled scroll pane: a background, a version header, a
 * right-aligned date, a title and the content text. Init fills the texts for a definition and then
 * lays them out for the current width. The content is split over several text Drawables that are
 * rebuilt on every Init, which lets a pooled item show a different entry without keeping old
 * pieces. MouseDown and MouseUp on the background treat a press and release less than 15 pixels
 * apart as a click and then raise OnClick.
 */
using System.Collections.Generic;
using UnityEngine;

using CrusadersGame.Defs;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs
{
    class ChangelogListItem : Drawable
    {
        public System.Action<ChangelogListItem> OnClick;
        public ChangeLogDef Def;
        
        public Drawable background = new Drawable();
        public Drawable titleBackground = new Drawable();
        Drawable headerText = new Drawable();
        Drawable dateText = new Drawable();
        Drawable titleText = new Drawable();
        Drawable backgroundStrip = new Drawable();
        List<Drawable> contentTextList = new List<Drawable>();

        int width = 200;
        int height = 20;

        string tempString;

        Vector3 mDownLoc;

        public ChangelogListItem()
        {
            // Only the mobile layout attaches backgroundStrip, but Layout still sets its sprite in
            // both cases.
            if (UISettings.MobileChangeLog)
            {
                background = new Drawable("UI_BrownTextBackgroundBox");
                addChild(background);
                backgroundStrip.NineRect = Drawable.DefaultNineRect;
                addChild(backgroundStrip);
            }
            else
            {
                background = new Drawable("ChangeLogBG");
                addChild(background);
            }


            if (UISettings.LargeChangeLogFont)
            {
                background.NineRect = new Rect(0.3f, 0.75f, 0.6f, 0.8f);
            }
            else
            {
                background.NineRect = new Rect(0.3f, 0.75f, 0.6f, 0.8f);
            }
            headerText.SetTint(204, 204, 204);
            dateText.SetTint(204, 204, 204);
            titleText.SetTint(255, 232, 66);
           
            addChild(headerText);
            addChild(dateText);
            addChild(titleText);

            // Click detection is on the background only, so presses on the text children do not
            // count unless they reach the background.
            background.Events.MouseDown += MouseDown;
            background.Events.MouseUp += MouseUp;
        }

        public void DefChanged(ChangeLogDef def)
        {
            Init(def);
        }

        /// <summary>
        /// Def is set first; ChangelogList reads a non-null Def as proof that this pooled item has
        /// already been hooked up.
        /// </summary>
        public void Init(ChangeLogDef def)
        {
            Def = def;
            SetTexts(def);
            Layout(width);
        }

        void SetTexts(ChangeLogDef def)
        {
            // Joins the mask at level 8 created by ChangelogList, so the item is clipped to the
            // list area.
            SetMasked(8, UnityGameEngine.Display.DrawableProperties.Masked.MaskLevel.OuterMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            // Text wraps 20 narrower than the item, matching the 10-pixel left inset that Layout
            // uses, so there are 10 pixels of margin on each side.
            int paddingX = 20;
            headerText.TextAreaWidth = (width - paddingX);
            titleText.TextAreaWidth = (width - paddingX);
            dateText.TextAreaWidth = (width - paddingX);

            headerText.SetText(Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("change_log_dialog_item_version") + " " + def.Version, UISettings.LargeChangeLogFont || GameSettings.IsConsole ? "Verdana16" : "Verdana11", "left");
            dateText.SetText(def.Date, UISettings.LargeChangeLogFont || GameSettings.IsConsole ? "Verdana16" : "Verdana11", "left");
            titleText.SetText(def.Title, UISettings.LargeChangeLogFont || GameSettings.IsConsole ? "Tiamat22" : "Tiamat16", "left");

            // Carriage returns are removed so that the line-break search below only has to look
            // for '\n'.
            tempString = def.Content.Replace("\r", string.Empty);
            // Old content pieces from a previous Init of this pooled item are detached and dropped
            // before new ones are built.
            foreach (var drawable in contentTextList)
            {
                removeChild(drawable);
            }
            contentTextList.Clear();

            // Text is split into drawables of about 10000 characters. Pieces before the last end
            // at their last line break and start skips that break, so no line is split across two
            // drawables.
            int mod = tempString.Length / 10000;
            int start = 0;
            int stringLength = 0;

            // Worked example: 25000 characters give mod 2. Piece 0 checks 0–9999; if its last '\n'
            // is at 9990, it keeps 9990 characters and the next start is 9991. The last piece
            // always takes everything left, so it can hold more than 10000 characters when earlier
            // pieces were shortened.
            for (int j = 0; j <= mod; j++)
            {
                // For pieces before the last, start + 10000 never passes the text length, because
                // start ≤ j × 10000 and j < mod.
                stringLength = j == mod ? (tempString.Length - start) : 10000;
                int skip = 0;
                if (j < mod)
                {
                    var subString = tempString.Substring(start, stringLength);
                    int breakIndex = subString.LastIndexOf('\n');
                    if (breakIndex >= 0)
                    {
                        stringLength = breakIndex;
                        skip = 1;
                    }
                }
                var drawable = new Drawable();
                addChild(drawable);
                drawable.TextAreaWidth = (width - paddingX);
                drawable.SetText(tempString.Substring(start, stringLength), UISettings.LargeChangeLogFont || GameSettings.IsConsole ? "Verdana16" : "Verdana11", "left");
                contentTextList.Add(drawable);
                start += stringLength + skip;
            }
        }

        public void Layout(int width)
        {
            int paddingX = 10;
            this.width = width;
            headerText.X = paddingX;
            headerText.Y = 0;

            // The date's right edge sits 10 in from the item's right edge; this uses the date text
            // width, so the date text must already be set.
            dateText.X = width - dateText.TextWidth - paddingX;
            dateText.Y = 0;
            
            titleText.X = paddingX;
            // Outside console the title sits half a title line below the header; console uses a
            // fixed 2-pixel gap.
            titleText.Y = headerText.TextHeight + titleText.TextHeight / 2;

            if (GameSettings.IsConsole)
            {
                titleText.Y = headerText.TextHeight + 2;
            }

            // Content pieces stack from 10 below the title, each moved down by the height of the
            // piece above it.
            float currentY = titleText.TextHeight + titleText.Y + 10;
            foreach (var drawable in contentTextList)
            {
                drawable.X = paddingX;
                drawable.Y = currentY;
                currentY += drawable.TextHeight;
            }
            

            background.Width = width;
            // The strip colour is written as byte channels divided by 255 to get Unity's 0–1
            // range.
            backgroundStrip.GetSprite().SetAsBox(width, 41, new Color(0x5F / (float)0xFF, 0x1E / (float)0xFF, 0x04 / (float)0xFF), new Color(0x5F / (float)0xFF, 0x1E / (float)0xFF, 0x04 / (float)0xFF));
            backgroundStrip.Y = 30;
            // The background height follows the real laid-out content, while ChangelogList sets
            // the row height separately from its own measurement.
            background.Height = (int)currentY + 10;
        }

        public void MouseDown(Drawable c)
        {
            mDownLoc = Input.mousePosition;
        }

        public void MouseUp(Drawable c)
        {
            // A release more than 15 pixels from the press is treated as a drag or scroll, not a
            // click.
            if ((mDownLoc - Input.mousePosition).magnitude < 15 && OnClick != null)
                OnClick(this);
        }
    }
}
