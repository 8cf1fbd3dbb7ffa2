/*
 * A reset-screen box that shows the first of a reward list centred in a nine-sliced background. Go
 * lays out the item and keeps the callback for Complete, which a SimpleTimer receives, as in
 * ObjectiveBox.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.CampaignSelect;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ResetScreen
{
    public class ObjectiveRewardBox : Drawable
    {
        public System.Action OnComplete;

        private Drawable backgroundBox = new Drawable("ContainerBox1");

        private ObjectiveRewardItem rewardItem = new ObjectiveRewardItem();

        public ObjectiveRewardBox ()
        {
            addChild(backgroundBox);
            addChild(rewardItem);

            backgroundBox.NineRect = Drawable.DefaultNineRect;
            backgroundBox.Width = 280;
            backgroundBox.Height = 65;
            rewardItem.X = 50;
            rewardItem.Y = 0;
        }

        public Drawable BackgroundBox { get { return backgroundBox; } }

        public void Go(float time, System.Collections.Generic.List<AdventureRewardData> rewards, System.Action completeCallback)
        {
            OnComplete = completeCallback;

            SimpleTimer timer = new SimpleTimer(time, Complete);

            // Only the first reward is shown; the background grows to the item height plus 8 when
            // the item is taller than that, so an 80-high item makes it 88.
            if (rewards.Count > 0)
            {
                rewardItem.Init(rewards[0], true);
                if (rewardItem.Height > backgroundBox.Height + 8)
                    backgroundBox.Height = rewardItem.Height + 8;

            }
            // Centring runs even with no rewards; in a 280-wide box, a 200-wide item gets X = 40,
            // and Y is offset by the background's own Y.
            rewardItem.X = (backgroundBox.Width - rewardItem.GetWidth()) * .5f;
            rewardItem.Y = backgroundBox.Y + (backgroundBox.Height - rewardItem.Height) * .5f;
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
