/*
 * Shows up to four of the active event's objective adventures as reused icon boxes. Each box is
 * marked complete when its adventure ID is in the event's completed-adventure list, and the
 * attached boxes are spaced evenly across the titled panel.
 */
using CrusadersGame.SpecialEvent;

namespace CrusadersGame.Dialogs.Event.ContentDisplays
{
    public class EventAdventureDisplay : EventContentDisplay
    {
        public EventAdventureDisplay() : base(Context.Adventure)
        {
            for (int i = 0; i < 4; i++)
            {
                AddNewBox();
            }
        }

        public override void Init(SpecialEventHandler specialEvent)
        {
            base.Init(specialEvent);

            RemoveAllBoxes();
            // Stops at whichever runs out first, the four boxes or the objectives; with two
            // objectives only boxes 0 and 1 are attached and counted.
            for (int i = 0; i < boxes.Count; i++)
            {
                if (specialEvent.Objectives.Count <= i)
                    break;

                bool adventureComplete = specialEvent.CompletedAdventureIDs.Contains(specialEvent.Objectives[i].ID);

                boxes[i].Init(specialEvent.Objectives[i], adventureComplete);
                addChild(boxes[i]);
                activeBoxes++;
            }
        }

        public override void Layout(int width, int height)
        {
            base.Layout(width, height);

            LayoutBoxes(BoxSpacing.Even);
        }
    }
}
