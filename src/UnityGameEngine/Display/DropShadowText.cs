/*
 * Text drawn twice as children of this drawable: a shadow copy offset by a given amount and the
 * main copy. Every text, size and text-area setter goes to both children, so they differ only in
 * tint, alpha and offset. Getters read only the main copy. Mouse input is turned off for this
 * drawable and its children.
 */
using UnityEngine;

namespace UnityGameEngine.Display
{
	public class DropShadowText : Drawable
	{
        /// <summary>
        /// Gives a shadow offset of (1, 1).
        /// </summary>
        public DropShadowText() : this(1f) {}

        /// <summary>
        /// Field initializers run before the constructor body, so both children exist when
        /// SetColors and addChild use them.
        /// </summary>
        private Drawable dropShadow = new Drawable();
        private Drawable mainText = new Drawable();

        public DropShadowText(float size, Color? mainColor = null, Color? dropColor = null)
		{
            MouseEnabled = false;
            MouseChildren = false;
            SetColors(mainColor, dropColor);
            // The shadow is added before the main text, so it comes first among the children.
            addChild(dropShadow);
            addChild(mainText);
            dropShadow.X = size;
            dropShadow.Y = size;
        }

        /// <summary>
        /// A null color falls back to white for the text and black for the shadow.
        /// </summary>
        public void SetColors(Color? mainColor = null, Color? dropColor = null)
        {
            mainText.Tint = mainColor ?? Color.white;
            dropShadow.Tint = dropColor ?? Color.black;
        }
        
        public void SetShadowSize(float xOffset, float yOffset)
        {
            dropShadow.X = xOffset;
            dropShadow.Y = yOffset;
        }
        public void SetShadowAlpha(float alpha) { dropShadow.Alpha = alpha; }

        public override void SetText(string text, string font = "Verdana12", string align = "left", float spacing = 1f)
        {
            mainText.SetText(text, font, align, spacing);
            dropShadow.SetText(text, font, align, spacing);
        }
        public void SetTextWithHighlightFormating(string text, Color highlightColor, string font = "Verdana12", string align = "left", float spacing = 1f)
        {
            // The shadow gets the text with braces stripped, so "Press {A}" becomes "Press A". The
            // main copy first gets the same clean text and is then overwritten by the highlight
            // call with the braced original.
            string cleanText = text.Replace("{", string.Empty).Replace("}", string.Empty);
            SetText(cleanText, font, align, spacing);
            mainText.SetTextWithHighlightFormating(text, highlightColor, font, align, spacing);
        }
        public override string GetText() { return mainText.GetText(); }
        public override string GetFont() { return mainText.GetFont(); }
        public override string GetAlignment() { return mainText.GetAlignment(); }
        public override float GetLineSpacing() { return mainText.GetLineSpacing(); }
        
        public override float TextAreaWidth
        {
            get
            {
                return mainText.TextAreaWidth;
            }

            set
            {
                mainText.TextAreaWidth = value;
                dropShadow.TextAreaWidth = value;
            }
        }
        public override float TextAreaHeight
        {
            get
            {
                return mainText.TextAreaHeight;
            }
            set
            {
                mainText.TextAreaHeight = value;
                dropShadow.TextAreaHeight = value;
            }
        }
        public override float TextWidth
        {
            get
            {
                return mainText.TextWidth;
            }
        }
        public override float TextHeight
        {
            get
            {
                return mainText.TextHeight;
            }
        }

        public override void ScaleTextToFit(float height, string[] fonts)
        {
            dropShadow.ScaleTextToFit(height, fonts);
            mainText.ScaleTextToFit(height, fonts);
        }
    }
}
