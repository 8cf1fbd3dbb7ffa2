/*
 * A single FAQ row: wrapped text styled either as a white Verdana18 header or as a grey Verdana16
 * body, whose wrapped height the FAQ dialog uses as the row height.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    class EventFAQItem : Drawable
    {
        private int itemHeight;

        private Drawable text = new Drawable();

        public EventFAQItem()
        {
            addChild(text);
        }

        public int ItemHeight
        {
            get { return itemHeight; }
        }

        public void Init(string data, int width, bool isHeader = false)
        {
            text.Tint = isHeader ? UnityEngine.Color.white : new Color(0.73f, 0.73f, 0.73f); 
            text.TextAreaWidth = width;
            string font = isHeader ? "Verdana18" : "Verdana16";
            text.SetText(data, font);

            // The text's height after wrapping at the given width, read through ItemHeight.
            itemHeight = (int)text.TextHeight;
        }

        public void Layout()
        {

        }
    }
}
