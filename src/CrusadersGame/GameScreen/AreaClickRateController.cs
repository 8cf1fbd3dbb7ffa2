/*
 * Limits how fast click actions run: each click spends time credit that Update refills, and clicks
 * with no credit wait in a queue of at most 20. The queue is dropped after half a second with no
 * clicks. Update also keeps a smoothed clicks-per-second value in ClickRate, and it must be called
 * every frame for credit to build up and queued clicks to run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrusadersGame.GameScreen
{
    public class AreaClickRateController
    {
        Area area;

        float maxClicksPerSecond = 20f;
        float secondsPerClick;
        float timeSinceLastClick = 0f;
        float clickRateTimer;
        float clickRate;
        float clickCountLastSecond;
        float clickTimeAllowed;
        float queueExpireTime = 0.5f;

        Queue<Action> queuedClicks = new Queue<Action>();

        public AreaClickRateController(Area parentArea)
        {
            MaxClicksPerSecond = 20f;
            area = parentArea;
        }

        /// <summary>
        /// Setting the maximum also sets what one click costs: at 20 clicks per second, each click
        /// costs 0.05 seconds.
        /// </summary>
        public float MaxClicksPerSecond
        {
            get
            {
                return maxClicksPerSecond;
            }
            set
            {
                maxClicksPerSecond = value;
                secondsPerClick = 1 / maxClicksPerSecond;
            }
        }

        public void Click(Action clickAction)
        {
            timeSinceLastClick = 0;
            clickCountLastSecond++;
            // With enough credit the action runs at once; otherwise it waits in the queue, and a
            // 21st waiting click is dropped.
            if (clickTimeAllowed >= secondsPerClick)
            {
                clickTimeAllowed -= secondsPerClick;
                clickAction();
            }
            else if (queuedClicks.Count < 20)
                queuedClicks.Enqueue(clickAction);
        }

        public float ClickRate { get { return clickRate; } }

        public void Update(float timeElapsed)
        {
            clickTimeAllowed += timeElapsed;
            // Credit above one click is capped at 1.1 clicks, so idle time cannot bank a burst; at
            // 0.05 per click the cap is 0.055, which means at most one queued click runs per
            // Update.
            if (clickTimeAllowed > secondsPerClick)
                clickTimeAllowed = secondsPerClick * 1.1f;
            while (queuedClicks.Count > 0 && clickTimeAllowed >= secondsPerClick)
            {
                Action clickAction = queuedClicks.Dequeue();
                clickAction();
                Debug.Log("**************** Queued Click Used.");
                clickTimeAllowed -= secondsPerClick;
            }
            clickRateTimer += timeElapsed;
            if (clickRateTimer > 1)
            {
                // After each second the rate moves halfway to the latest count, so a rate of 10
                // with 20 new clicks becomes 15.
                clickRate = clickRate * 0.5f + clickCountLastSecond * 0.5f;
                clickCountLastSecond = 0;
                clickRateTimer = 0;
            }
            if (timeSinceLastClick < queueExpireTime)
            {
                timeSinceLastClick += timeElapsed;
                if (timeSinceLastClick >= queueExpireTime)
                    queuedClicks.Clear();
            }
        }
    }
}
