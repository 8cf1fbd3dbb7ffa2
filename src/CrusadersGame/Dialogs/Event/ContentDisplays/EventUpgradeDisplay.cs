/*
 * Shows up to two event upgrades or specializations, picked by the context passed to the
 * constructor, as two small boxes with a title and a wrapped description after each one. The
 * constructor creates the two boxes and four text drawables. Init refills the two string lists and
 * initializes one box per available entry. Layout then places the boxes and fits the text into the
 * space after each box, so text is drawn only once Init has filled the lists.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Event.ContentDisplays
{
	public class EventUpgradeDisplay : EventContentDisplay
	{
	    private Drawable title1;
	    private Drawable desc1;
	    private Drawable title2;
	    private Drawable desc2;

	    /// <summary>
	    /// Init always fills each list with exactly two entries, so Layout and SetDescTexts can
	    /// read indexes 0 and 1 once Count is nonzero.
	    /// </summary>
	    private List<string> titleStrings;
	    private List<string> descStrings;
		
		public EventUpgradeDisplay(Context context) : base(context)
		{
            title1 = new Drawable();
            desc1 = new Drawable();
            title2 = new Drawable();
            desc2 = new Drawable();
            title1.Tint = title2.Tint = Color.red;
	        desc1.Tint = desc2.Tint = new Color(.8f, .8f, .8f);

	        titleStrings = new List<string>();
            descStrings = new List<string>();

		    // Exactly two boxes are created, and Layout reads boxes[0] and boxes[1] directly.
		    for (int i = 0; i < 2; ++i)
		        AddNewBox(BoxStyle.White, BoxSize.Small);
		    SetTooltipsActive(false);
		    addChild(title1);
		    addChild(title2);
            addChild(desc1);
            addChild(desc2);
		}
		
		public override void Init(SpecialEventHandler specialEvent)
		{
            base.Init(specialEvent);

			titleStrings.Clear();
            descStrings.Clear();
            int count;

            if (context == Context.Specialization)
            {
                count = specialEvent.Specializations.Count;
                // A list shorter than two entries leaves the missing slots blank.
                for (int i = 0; i < 2; ++i)
                {
                    titleStrings.Add(i < count ? specialEvent.Specializations[i].SpecializationName : string.Empty);
                    descStrings.Add(i < count ? specialEvent.Specializations[i].SpecializationDescription : string.Empty);
                }
            }
            else
            {
                count = specialEvent.Upgrades.Count;
                for (int i = 0; i < 2; ++i)
                {
                    titleStrings.Add(i < count ? specialEvent.Upgrades[i].Name : string.Empty);
                    descStrings.Add(i < count ? specialEvent.Upgrades[i].Description : string.Empty);
                }
            }

			RemoveAllBoxes();
			
			// Only the first min(count, boxes.Count) boxes are initialized and added. With one
			// entry the loop breaks at i = 1, and the second box is not added as a child.
			for (int i = 0; i < boxes.Count; ++i)
			{
			    if (count <= i)
			        break;

			    var upgrade = context == Context.Specialization ? specialEvent.Specializations[i] : specialEvent.Upgrades[i];
			    
			    // The flag tells the box whether it holds a specialization rather than an upgrade.
			    boxes[i].Init(upgrade, context == Context.Specialization);

			    addChild(boxes[i]);
			    ++activeBoxes;
			}
		}
		public override void Layout(int width, int height)
		{
		    base.Layout(width, height);
			LayoutBoxes(BoxSpacing.StartAndHalf);
            
            int padding = 4; //x offest from the box
            // X1 is the right edge of the first box, where the first entry's text begins. The gap
            // to the second box, less padding on both sides, becomes the width of all four texts:
            // box 0 at X 0 with width 80 and box 1 at X 200 give 200 - 80 - 8 = 112.
            float middleOfBoxesX1 = boxes[0].X + boxes[0].Width;
            float middleOfBoxesX2 = boxes[1].X - middleOfBoxesX1 - (2 * padding);
            title1.TextAreaWidth = title2.TextAreaWidth = desc1.TextAreaWidth = desc2.TextAreaWidth = middleOfBoxesX2;

		    if (titleStrings.Count > 0)
		    {
		        title1.SetText(titleStrings[0], "Tiamat14", "left", 1);
                title2.SetText(titleStrings[1], "Tiamat14", "left", 1);
		    }

		    var desc1height = boxes[0].Height - title1.TextHeight + 1; //add one just to make sure not on the line
		    var desc2height = boxes[1].Height - title2.TextHeight + 1;

		    if (descStrings.Count > 0)
		    {
		        // Descriptions try Verdana9 first. Both drop to Verdana8 if either one is taller
		        // than the space under its title, and on console Tiamat12 replaces whichever font
		        // was chosen.
		        SetDescTexts("Verdana9", .85f);

		        if (desc1.TextHeight > desc1height || desc2.TextHeight > desc2height)
		            SetDescTexts("Verdana8", .83f);

		        if (GameSettings.IsConsole)
		            SetDescTexts("Tiamat12", .85f);
		    }

            title1.X = middleOfBoxesX1 + padding;
		    title1.Y = boxes[0].Y;
		    // The second title sits after the second box with the same padding, using the text
		    // width measured from the first gap.
		    title2.X = boxes[1].X + boxes[1].Width + padding;
		    title2.Y = boxes[1].Y;

            // Each description starts directly below its own title's measured text height.
            desc1.X = title1.X;
            desc1.Y = title1.Y + title1.TextHeight;
            desc2.X = title2.X;
            desc2.Y = title2.Y + title2.TextHeight;
		}

        /// <summary>
        /// Both descriptions are always set together, so they share a font and spacing.
        /// </summary>
        private void SetDescTexts(string font, float spacing)
        {
            desc1.SetText(descStrings[0], font, "left", spacing);
            desc2.SetText(descStrings[1], font, "left", spacing);
        }
    }
}
