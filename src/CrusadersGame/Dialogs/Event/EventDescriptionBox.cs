/*
 * Draws a framed box with a title along its bottom edge and a centred description above it,
 * shrinking the description font until it fits. Resize sets the frame and text widths, then
 * re-runs Init with the texts already shown, so the fonts are chosen again for the new size.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.SpecialEvent;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Event
{
    public class EventDescriptionBox : Drawable
    {
        private Drawable background = new Drawable("FancyInnerContainerBox");
        private Drawable title = new Drawable();
        private Drawable description = new Drawable();

        public int CurrentWidth = 500;
        public int CurrentHeight = 110;

        public EventDescriptionBox()
        {
            background.NineRect = Drawable.DefaultNineRect;
            title.Tint = SpecialEventDialog.BoxTitleColor;
            description.Tint = new Color(.8f, .8f, .8f);
            addChild(background);
            addChild(title);
            addChild(description);
        }
        
        public void Resize(int width, int height)
        {
            CurrentWidth = width;
            CurrentHeight = height;
            background.Width = width;
            background.Height = height;
            title.TextAreaWidth = width;
            description.TextAreaWidth = width * SpecialEventDialog.DescTextCenterPercent;
            Init(description.GetText(), title.GetText());
        }

        public void Init(string descText, string titleText)
        {
            title.SetText(titleText, SpecialEventDialog.BoxTitleFont, "center");

            if (GameSettings.IsConsole)
                title.SetText(title.GetText(), "Tiamat12", title.GetAlignment(), 1);
            
            // The title is pinned 2 pixels above the bottom edge, and the space above it is the
            // height the description must fit into.
            title.Y = CurrentHeight - title.TextHeight - 2;
            var dw = title.Y;
            description.SetText(descText, "Verdana14", "center");

            // Steps down through Verdana14, 12, 10 and 9. Verdana9 is kept even if it still
            // overflows.
            if (description.TextHeight > dw)
                description.SetText(descText, "Verdana12", "center", .95f);
            if (description.TextHeight > dw)
                description.SetText(descText, "Verdana10", "center", .9f);
            if (description.TextHeight > dw)
                description.SetText(descText, "Verdana9", "center", .9f);

            if(GameSettings.IsConsole)
                description.SetText(description.GetText(), "Tiamat16", description.GetAlignment(), 1);
            
            description.X = (CurrentWidth - description.TextAreaWidth) / 2;
            // Centres the description vertically in the space above the title, then shifts it down
            // 2. With height 110, a 20-pixel title at Y 88 and a 40-pixel description, Y is (88 -
            // 40) / 2 + 2 = 26.
            description.Y = (title.Y - description.TextHeight) / 2 + 2;
        }
    }
}
