/*
 * Draws text with an outline made from four tinted copies offset diagonally around the main copy.
 * Text, font, size and text-area settings go to all five children so they stay aligned. Getters
 * read the main copy only. Mouse input is turned off for this drawable and its children.
 */
using UnityEngine;

namespace UnityGameEngine.Display
{
	public class OutlineText : Drawable
	{
        private Drawable mainText = new Drawable();
        /// <summary>
        /// The outline copies; the constructor fills the array before any other use.
        /// </summary>
        private Drawable[] shadows = new Drawable[4];
        
        public OutlineText(float size = 1.0f, float transparency = 1.0f, Color? mainColor = null, Color? outlineColor = null)
		{
            for(int i = 0; i < shadows.Length; i++)
                shadows[i] = new Drawable();
            
            MouseEnabled = false;
            MouseChildren = false;
            mainText.Tint = mainColor ?? Color.white;

            // Every copy shares one outline color, black by default, and one alpha taken from
            // transparency.
            foreach (Drawable shadow in shadows)
            {
                shadow.Tint = outlineColor ?? Color.black;
                shadow.Alpha = transparency;
                addChild(shadow);
            }

            // The main text is added after the four copies, so it is last among the children.
            addChild(mainText);
            // The copies sit at the four diagonal offsets, so size 1 gives (-1, -1), (1, -1), (-1,
            // 1) and (1, 1); straight left, right, up and down offsets are not used.
            shadows[0].X = -size;
            shadows[0].Y = -size;
            shadows[1].X = size;
            shadows[1].Y = -size;
            shadows[2].X = -size;
            shadows[2].Y = size;
            shadows[3].X = size;
            shadows[3].Y = size;
        }
        public override void SetText(string text, string font = "Verdana12", string align = "left", float spacing = 1f)
        {
            mainText.SetText(text, font, align, spacing);
            foreach (Drawable shadow in shadows)
                shadow.SetText(text, font, align, spacing);
        }
        public void SetTextWithHighlightFormating(string text, Color highlightColor, string font = "Verdana12", string align = "left", float spacing = 1f)
        {
            // The outline copies get the text without braces, so "{Gold} found" becomes "Gold
            // found". Only the main copy is then reset with the braced text and the highlight
            // color.
            string cleanText = text.Replace("{", string.Empty).Replace("}", string.Empty);
            SetText(cleanText, font, align, spacing);
            mainText.SetTextWithHighlightFormating(text, highlightColor, font, align, spacing);
        }
        public override string GetText() { return mainText.GetText(); }
        public override string GetFont() { return mainText.GetFont(); }
        public override string GetAlignment() { return mainText.GetAlignment(); }
        public override float GetLineSpacing() { return mainText.GetLineSpacing(); }
        
        /// <summary>
        /// The same height and font list go to every copy, keeping their layout in step with the
        /// main text.
        /// </summary>
        public override void ScaleTextToFit(float height, string[] fonts)
        {
            foreach (Drawable shadow in shadows)
                shadow.ScaleTextToFit(height, fonts);
            
            mainText.ScaleTextToFit(height, fonts);
        }
        public override float TextAreaWidth
        {
            get
            {
                return mainText.TextAreaWidth;
            }

            set
            {
                mainText.TextAreaWidth = value;
                foreach (Drawable shadow in shadows)
                    shadow.TextAreaWidth = value;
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
                foreach (Drawable shadow in shadows)
                    shadow.TextAreaHeight = value;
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
    }
}
