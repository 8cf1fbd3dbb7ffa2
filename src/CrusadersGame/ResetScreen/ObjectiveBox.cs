/*
 * A reset-screen panel that shows an adventure's name with a status line: completed or not, or a
 * note that it has no first rewards. The constructor builds a fixed layout of a nine-sliced
 * background holding title and status text. Go fills in the text, adjusts the layout for long
 * names, and creates a SimpleTimer given Complete, which calls whatever callback Go stored.
 */
using System;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ResetScreen
{
    public class ObjectiveBox : Drawable
    {
        public System.Action OnComplete;
        public bool Active;

        private Drawable backgroundBox = new Drawable("ResetDialog_RewardsBoxBG");

        private Drawable titleText = new Drawable();

        private Drawable completeText = new Drawable();

        public ObjectiveBox ()
        {
            addChild(backgroundBox);
            addChild(titleText);
            addChild(completeText);

            backgroundBox.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
            backgroundBox.Width = 425;
            backgroundBox.Height = 76;

            titleText.TextAreaWidth = backgroundBox.Width + 8;
            titleText.Y = 6;
            titleText.X = -8;
            titleText.SetText("Objective Title Here!", "Tiamat26", "center");

            completeText.TextAreaWidth = backgroundBox.Width - 76;
            completeText.Y = 43;
            completeText.X = 34;
            completeText.SetText("Incomplete! :(", "Tiamat20", "center");
        }

        public void Go(float time, AdventureDef AdventureDef, bool wasCompleted, System.Action completeCallback)
        {
            // The callback is kept in a field because the timer only receives Complete, and the
            // SimpleTimer itself is not stored.
            OnComplete = completeCallback;

            SimpleTimer timer = new SimpleTimer(time, Complete);

            // basic setup
            titleText.SetText(AdventureDef.Name, "Tiamat26", "center");
            // Reset on every call, because a long title in an earlier call may have pushed the
            // status text down.
            completeText.Y = 43;

            // A title that wraps is set again in a smaller font, and the status moves below it
            // with a 3-unit gap but never above 43: with title Y 6 and height 40, it goes to 6 +
            // 40 + 3 = 49.
            if (titleText.NumTextLines > 1)
            {
                titleText.SetText(AdventureDef.Name, "Tiamat22", "center");
                completeText.Y = Math.Max(43, titleText.Y + titleText.TextHeight + 3);
            }
            // Adventures without first rewards get a neutral white line instead of a completion
            // state.
            if (AdventureDef.FirstRewards.Count > 0)
            {
                if (wasCompleted == false)
                {
                    completeText.SetText("Incomplete", "Tiamat20", "center");
                    completeText.SetTint(Color.red);
                } else {
                    completeText.SetText("Complete", "Tiamat20", "center");
                    completeText.SetTint(Color.green);
                }
            } else {
                completeText.SetText("No Rewards", "Tiamat20", "center");
                completeText.SetTint(Color.white);
            }
        }

        private void Complete()
        {
            if(OnComplete != null)
            {
                OnComplete();
            }
        }
    }
}
