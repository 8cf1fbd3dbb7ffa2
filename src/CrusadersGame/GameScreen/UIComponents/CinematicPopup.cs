/*
 * Plays a cinematic by stepping through the sequences of a CinematicDef whose type matches the
 * requested one. Each matching sequence is handed to a single reused CinematicPopupPanel. Show
 * resets the position and calls ShowNextSequence, and the panel gets ShowNextSequence as its own
 * finish callback, so each finished sequence pulls in the next. When no matching sequence is left,
 * Finished unsubscribes from area changes and runs the caller's OnFinish. An area change while
 * showing detaches the popup and hides the panel.
 */
using UnityEngine;
using System;
using System.Linq;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;
using UnityGameEngine.GamePad;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class CinematicPopup : UnityGameEngine.Display.Drawable
    {
        public bool CinematicShowing = false;
        UIController parentUIController = null;
        Drawable questHightlight = new Drawable();
        CinematicPopupPanel panel = null;
        int widthOfPanel = 0;
        int maxHeightOfPanel = 0;
        CinematicDef cinematicDef = null;
        System.Action OnFinish = null;
        int sequenceIndex = 0;

        CinematicDef.CinematicSequenceType type;

        public CinematicPopup(UIController parentUIController)
        {

            this.parentUIController = parentUIController;

            panel = new CinematicPopupPanel(parentUIController);
        }

        void AreaChanged(ActiveCampaignData e, AreaLevel data, bool wasUserAction)
        {
            // Ended
            Clear();
        }

        public void Show(UnityGameEngine.Display.Drawable parent, CinematicDef cinematicDef, System.Action OnFinish, CinematicDef.CinematicSequenceType type)
        {
            CinematicShowing = true;
            this.type = type;
            // Subscribed here and removed in Finished, so an area change ends the cinematic only
            // while it is running.
            parentUIController.GameController.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;

            this.OnFinish = OnFinish;

            this.cinematicDef = cinematicDef;
            this.sequenceIndex = 0;

            // Runs before the popup is attached to parent, so if no sequence matches the type,
            // Finished and OnFinish run while it is still detached.
            ShowNextSequence();

            parent.addChild(this);
            this.addChild(panel);
        }

        /// <summary>
        /// Skips sequences of other types, starting at sequenceIndex; with types [A, B, A] and type
        /// A, successive calls show index 0, then index 2, then finish.
        /// </summary>
        public void ShowNextSequence()
        {
            UnityEngine.Debug.Log("Show Next Sequence");

            // Find next sequence with this type
            while (sequenceIndex < cinematicDef.Sequences.Count)
            {
                if (cinematicDef.Sequences[sequenceIndex].Type == type)
                {
                    break;
                }

                ++sequenceIndex;
            }


            // At the end of the sequences then finish
            if (sequenceIndex == cinematicDef.Sequences.Count)
            {
                // Reached when the scan ran off the end, because the last matching sequence was
                // already shown or none matches.
                Finished();
                
                return;
            }

            CinematicDef.CinematicSequence cinematicSequence = cinematicDef.Sequences[sequenceIndex];
            // Passing ShowNextSequence as the callback chains the sequences: the panel calls it
            // when it hides after its last item. The size comes from the latest Layout call and is
            // 0 by 0 before any Layout.
            panel.Init(cinematicDef.Sequences[sequenceIndex], ShowNextSequence, widthOfPanel, maxHeightOfPanel);

            panel.Show();
            // Moves past the shown sequence so the next scan starts after it.
            ++sequenceIndex;
        }

        void Clear()
        {
            RemoveFromParent();
            panel.Hide();
        }

        public void Finished()
        {
            CinematicShowing = false;
            parentUIController.GameController.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChanged;

            if (OnFinish != null)
            {
                OnFinish();
            }
        }

        /// <summary>
        /// The stored size is handed to the panel again through Init for every later sequence.
        /// </summary>
        public void Layout(int width, int height)
        {
            widthOfPanel = width;
            maxHeightOfPanel = height;

            panel.Layout(width, height);
        }
    }

}
