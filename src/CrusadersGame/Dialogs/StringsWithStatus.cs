/*
 * Builds a vertical list of text lines, each with a status icon to its left. Pooled
 * StringWithStatus rows are reused between calls to Init. Each row stacks directly under the
 * previous one, so any width change that rewraps text must restack the rows, which the
 * TextAreaWidth setter does.
 */
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

namespace CrusadersGame.Dialogs
{
    public class StringsWithStatus : Drawable
    {
        /// <summary>
        /// NotStarted and Started share one icon; Finished and Failed each have their own.
        /// </summary>
        public enum Status
        {
            NotStarted,
            Started,
            Finished,
            Failed,
        }

        private ObjectPool<StringWithStatus> stringsWithStatus = new ObjectPool<StringWithStatus>();
        private List<StringWithStatus> activeStrings = new List<StringWithStatus>();

        public StringsWithStatus()
        {
        }

        /// <summary>
        /// The getter reports the first row's width, or the base value when there are no rows. The
        /// setter affects only the rows present now, so set it after Init.
        /// </summary>
        public override float TextAreaWidth
        {
            get
            {
                if (activeStrings.Count > 0)
                {
                    return activeStrings[0].TextAreaWidth;
                }
                return base.TextAreaWidth;
            }
            set
            {
                int y = 0;
                foreach (var activeString in activeStrings)
                {
                    activeString.TextAreaWidth = value;
                    activeString.Y = y;
                    // Heights are read after rewrapping, since a narrower area can add lines.
                    y += activeString.GetHeight();
                }
            }
        }

        /// <summary>
        /// statuses must hold at least as many entries as strings. Old rows are detached and
        /// returned to the pool before new ones are taken.
        /// </summary>
        public void Init(string[] strings, string font, Status[] statuses)
        {
            activeStrings.ForEach(s => { s.RemoveFromParent(); stringsWithStatus.ReturnObject(s); });
            activeStrings.Clear();
            int y = 0;
            for (int i = 0; i < strings.Length; i++)
            {
                StringWithStatus stringWithStatus = stringsWithStatus.GetNextObject();
                stringWithStatus.Init(strings[i], font, statuses[i]);
                stringWithStatus.Y = y;
                y += stringWithStatus.GetHeight();
                addChild(stringWithStatus);
                activeStrings.Add(stringWithStatus);
            }
        }

        /// <summary>
        /// Returns the bottom edge of the last row, or 1 rather than 0 when the list is empty.
        /// </summary>
        public int GetHeight()
        {
            if (activeStrings.Count > 0)
            {
                return (int)activeStrings.Last().Y + activeStrings.Last().GetHeight();
            }
            else
            {
                return 1;
            }
        }

        public int GetWidth()
        {
            if (activeStrings.Count > 0)
            {
                return activeStrings.Max(s => s.GetWidth());
            }
            else
            {
                return 1;
            }
        }
    }

    /// <summary>
    /// One row: a status icon in a 12 pixel column and text starting at X 16, both centred
    /// vertically on the taller of the two.
    /// </summary>
    class StringWithStatus : Drawable
    {
        protected Drawable text = new Drawable();
        protected Drawable icon = new Drawable();

        public StringWithStatus()
        {
            this.addChild(text);
            this.addChild(icon);
        }

        public override float TextAreaWidth
        {
            get
            {
                return this.text.TextAreaWidth;
            }
            set
            {
                this.text.TextAreaWidth = value;
                // Sets the same text and font again so it reflows to the new area and Layout runs
                // again.
                SetText(text.GetText(), text.GetFont());
            }
        }

        public void Init(string text, string font, StringsWithStatus.Status status)
        {
            this.SetStatus(status);
            this.SetText(text, font);
            Layout();
        }

        public void SetStatus(StringsWithStatus.Status status)
        {
            switch (status)
            {
                case StringsWithStatus.Status.NotStarted:
                case StringsWithStatus.Status.Started:
                    icon.LoadFromGraphicName("AdventureQuestIcon");
                    break;
                case StringsWithStatus.Status.Failed:
                    icon.LoadFromGraphicName("FormationX");
                    break;
                case StringsWithStatus.Status.Finished:
                    icon.LoadFromGraphicName("AdventureCompleteIcon");
                    break;
            }
            Layout();
        }

        public override void SetText(string text, string font = "Verdana12", string align = "left", float spacing = 1)
        {
            this.text.SetText(text, font, align, spacing);
            Layout();
        }

        public void Layout()
        {
            // Centres the icon in the 12 pixel column; a 10 pixel icon lands at X 1.
            icon.X = (12f - icon.Width) / 2f;

            text.X = 16;

            // Example: text 14 high and an icon 12 high give a height of 14, text Y 0 and icon Y
            // 1.
            int height = GetHeight();
            text.Y = (height - text.TextHeight) / 2;
            icon.Y = (height - icon.Height) / 2;
        }

        public int GetHeight()
        {
            return (int)Mathf.Max(text.TextHeight, icon.Height);
        }

        public int GetWidth()
        {
            return (int)text.X + (int)text.TextWidth;
        }
    }
}
