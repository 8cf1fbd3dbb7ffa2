 /*
  * Shows a drop-down picker: a box holding the current value and an arrow icon. Pressing the box
  * background opens or closes a SelectBoxOptions popup. Init supplies the list and current value
  * and sizes the box; it must run before ValueIndex or NumValues are read. Choosing an option from
  * the popup calls SetCurrentValue.
  */
 using System;
 using System.Collections.Generic;
 using UnityEngine;
 using UnityGameEngine.Display;
 using UnityGameEngine.Utilities;
using UnityGameEngine;

namespace CrusadersGame.Dialogs.TermsOfService
{
    public class SelectBox : Drawable
    {
        private Drawable background = new Drawable("UI_DropDown_Box");
        private Drawable currentValueText = new Drawable();
        private Drawable dropButton = new Drawable("Icon_ScrollUp");

        /// <summary>
        /// The constructor's font argument goes only to the popup; the box's own text always uses
        /// this field.
        /// </summary>
        private string font = "Verdana26";

        private int xPadding = 10;
        private int yPadding = 10;

        private SelectBoxOptions options;

        private string value; // The text value this select box currently represents.
        private List<string> values;

        public string Value { get { return value; } }
        /// <summary>
        /// Returns -1 when the current value is not in the list.
        /// </summary>
        public int ValueIndex { get { return values.IndexOf(value); } }
        /// <summary>
        /// Returns -1 when the value does not parse as an integer.
        /// </summary>
        public int ValueAsInt { get { int result; return int.TryParse(value, out result) ? result : -1; } }
        public int NumValues { get { return values.Count; } }
        public SelectBox(string font)
        {
            background.NineRect = Drawable.DefaultNineRect;
            currentValueText.MouseEnabled = false;
            dropButton.MouseEnabled = false;

            background.Events.MouseDown += ShowOptions;
            options = new SelectBoxOptions(this, font);

            addChild(background);
            addChild(currentValueText);
            addChild(dropButton);
            addChild(options);
        }

        private void ShowOptions(Drawable e)
        {
            options.DisplayOptions();
        }

        public void Init(List<string> values, string currentValue, int ?width = null, int ?height = null)
        {
            this.value = currentValue;
            this.values = values;

            options.Init(values);

            // Every option is measured with the same Drawable so the box fits the widest and
            // tallest one; 20 is the minimum text height.
            int maxWidth = 0;
            int maxHeight = 20;
            foreach (string opt in values)
            {
                currentValueText.SetText(opt, font, "left", 1);
                if (maxWidth < currentValueText.TextWidth)
                    maxWidth = (int)currentValueText.TextWidth;

                if (maxHeight < currentValueText.TextHeight)
                    maxHeight = (int)currentValueText.TextHeight;
            }

            // Get it back to the currently selected element again.
            currentValueText.SetText(value, font, "left", 1);

            // Adds padding left of the text, between the text and the arrow, and right of the
            // arrow. Example: a widest option of 120 and an arrow 24 wide give 120 + 30 + 24 =
            // 174.
            maxWidth += (xPadding * 3) + (int)dropButton.Width;
            maxHeight += yPadding * 2;

            if (maxHeight < dropButton.Height)
                maxHeight = (int)dropButton.Height;

            // An explicit width or height overrides the measured size.
            Layout(width ?? maxWidth, height ?? maxHeight);
        }

        private void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;

            currentValueText.X = xPadding;
            currentValueText.Y = yPadding;

            // Right-aligns the arrow inside the padding and centres it vertically.
            dropButton.X = width - dropButton.Width - xPadding;
            dropButton.Y = (height - dropButton.Height) / 2f;

            options.Layout(width, height);
        }

        /// <summary>
        /// Changes the shown text without resizing the box.
        /// </summary>
        public void SetCurrentValue(string value)
        {
            this.value = value;
            currentValueText.SetText(value, font, "left", 1);
        }
    }
}
