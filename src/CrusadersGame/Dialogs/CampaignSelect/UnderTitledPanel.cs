/*
 * Draws a boxed list of text rows, each with an optional status icon, stacked from the top with a
 * grey title placed under them. AddRow and ClearRows take row Drawables from pools and return
 * them, so panels refilled on every display reuse their objects. Layout must run after rows
 * change, because it positions the rows, rewraps them to the width and sizes the background. Init
 * sets the title and the font for rows added after it.
 */
namespace CrusadersGame.Dialogs.CampaignSelect
{
    using System.Collections.Generic;

    using UnityEngine;

    using UnityGameEngine.Display;
    using UnityGameEngine.Utilities;

    public class UnderTitledPanel : Drawable
    {
        /// <summary>
        /// Each value except None maps to an icon graphic in GetIconNameFromType; None adds a row
        /// with no icon.
        /// </summary>
        public enum IconType
        {
            None,
            Complete,
            Bullet,
            Pending,
            Incomplete
        }

        protected Drawable background = new Drawable("FancyInnerContainerBox");

        protected Drawable text = new Drawable();

        private string rowFont = "Verdana12";
        private ObjectPool<Drawable> iconPool = new ObjectPool<Drawable>();
        private ObjectPool<Drawable> textPool = new ObjectPool<Drawable>();

        /// <summary>
        /// Parallel lists with one index per row. An icons entry is null for a row with no icon.
        /// </summary>
        private List<Drawable> icons = new List<Drawable>();
        private List<Drawable> rowTexts = new List<Drawable>();
        public UnderTitledPanel()
        {

            background.NineRect = Drawable.DefaultNineRect;
            text.Tint = Color.grey;

            this.addChild(background);
            this.addChild(text);
        }

        public Drawable Background
        {
            get
            {
                return this.background;
            }
        }
        /// <summary>
        /// The new row font applies only to rows added later; existing rows keep theirs.
        /// </summary>
        public void Init(string title, string titleFont, string rowFont = "Verdana14")
        {
            text.SetText(title, titleFont, "left", 1.0f);
            this.rowFont = rowFont;
        }

        public void AddRow(string text, IconType iconType = IconType.None)
        {
            Drawable icon = null;
            if (iconType != IconType.None)
            {
                icon = iconPool.GetNextObject();
                icon.LoadFromGraphicName(GetIconNameFromType(iconType));
            }
            Drawable t = textPool.GetNextObject();
            t.SetText(text, this.rowFont, "left", 1.0f);

            // A null icon is stored too, so icons and rowTexts keep the same indexes.
            icons.Add(icon);
            rowTexts.Add(t);

            this.addChild(icon);
            this.addChild(t);
        }

        private string GetIconNameFromType(IconType type)
        {
            switch (type)
            {
                case IconType.Pending:
                    return "AdventureQuestIcon";
                case IconType.Complete:
                    return "AdventureCompleteIcon";
                case IconType.Bullet:
                    return "AdventureRestrictionIcon";
                case IconType.Incomplete:
                    return "FormationX";
            }
            return string.Empty;
        }

        public void ClearRows()
        {
            // Rows are detached and returned to their pools, and null icons are skipped.
            for (int i = 0; i < icons.Count; ++i)
            {
                this.removeChild(icons[i]);
                this.removeChild(rowTexts[i]);
                if (icons[i] != null)
                {
                    iconPool.ReturnObject(icons[i]);
                }
                textPool.ReturnObject(rowTexts[i]);
            }
            icons.Clear();
            rowTexts.Clear();
        }

        /// <summary>
        /// Space the title needs below the rows. Callers subtract it to find the content area.
        /// </summary>
        public int MinHeight
        {
            get
            {
                return (int)text.Height + 8;
            }
        }
        /// <summary>
        /// Rows start 5 px down, and each advances by its text height plus 3. Text starts at x 25,
        /// wrapped to width − 31. Icons are centred in the 28 px column to the left. With height −1
        /// the title goes after the last row and the background fits it; otherwise the title sits 2
        /// px above the given height. Example: two 14 px rows end at y 39.
        /// </summary>
        public void Layout(int width, int height = -1)
        {
            this.background.Width = width;

            Drawable icon;
            Drawable t;
            int y = 5;
            int XStart = 25;
            for (int i = 0; i < this.icons.Count; ++i)
            {
                icon = icons[i];
                t = rowTexts[i];

                if (icon != null)
                {
                    icon.X = (XStart + 3 - icon.Width) / 2.0f;
                    icon.Y = y + 3;
                }
                t.X = XStart;
                t.Y = y;
                t.TextAreaWidth = width - XStart - 6;
                // Setting the text again rewraps it to the new area width before its height is
                // read.
                t.SetText(t.GetText(), t.GetFont(), "left", 1.0f);

                y += (int)t.TextHeight + 3;
            }

            text.X = (width - text.TextWidth) / 2.0f;
            if (height != -1)
            {
                this.background.Height = height;
                text.Y = height - 2 - text.TextHeight;
            }
            else
            {
                text.Y = y;
                this.background.Height = y + text.TextHeight + 2.0f;
            }
        }
    }
}
