/*
 * Shows up to four achievement boxes for a special event. The constructor makes the gold boxes
 * once. Init clears them, then fills and attaches one box per achievement in order, counting them
 * in activeBoxes. Layout spaces the attached boxes evenly.
 */
using System;


using CrusadersGame;
using CrusadersGame.SpecialEvent;


namespace CrusadersGame.Dialogs.Event.ContentDisplays
{
    public class EventAchievementDisplay : EventContentDisplay
    {
        public EventAchievementDisplay() : base(Context.Achievement)
        {
            for (int i = 0; i < 4; i++)
            {
                AddNewBox(BoxStyle.Gold, BoxSize.Small);
            }
        }

        public override void Init(SpecialEventHandler specialEvent)
        {
            base.Init(specialEvent);
            RemoveAllBoxes();

            for (int i = 0; i < boxes.Count; i++)
            {
                // Boxes beyond the number of achievements stay detached, and achievements past the
                // fourth are not shown.
                if (specialEvent.Achievements.Count <= i) break;

                boxes[i].Init(specialEvent.Achievements[i]);
                addChild(boxes[i]);
                activeBoxes++;
            }
        }

        public override void Layout(int width = -1, int height = -1)
        {
            base.Layout(width, height);
            LayoutBoxes(BoxSpacing.Even);
        }
    }
}
