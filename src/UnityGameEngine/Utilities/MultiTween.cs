/*
 * Plays a list of tween segments one after another through one reused SimpleTween. Each step's
 * value goes to OnUpdate, and OnFinish runs after the last segment. Start loads a segment into the
 * inner tween, and the inner tween's finish callback (InternalOnFinish) loads the next one.
 * currentTweenIndex and active are shared by AddSimpleTweenAt, Stop and InternalOnFinish. With
 * Loop set, the index wraps back to 0 instead of finishing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UnityGameEngine.Utilities
{
    public class MultiTween
    {
        private int currentTweenIndex;
        private bool active;
        private SimpleTween currentTween = new SimpleTween();
        private List<TweenInfo> tweens = new List<TweenInfo>();

        /// <summary>
        /// Saved arguments for one segment. They are passed to SimpleTween.Init each time the
        /// segment starts, so a looping sequence restarts each segment from these values.
        /// </summary>
        struct TweenInfo
        {
	        public SimpleTween.TweenFunction TweenFunc;
	        public float Start;
	        public float End;
	        public float Time;
	        public bool ToInt;
        }

        public MultiTween(SimpleTweenFinish finish = null, SimpleTweenUpdate update = null)
        {
	        active = false;
	        OnFinish = finish;
	        OnUpdate = update;
	        // This chains the segments: each time the inner tween finishes, InternalOnFinish picks
	        // the next segment.
	        currentTween.OnFinish = InternalOnFinish;
        }

        public float TweenValue { get { return currentTween.tweenValue; } }

        public float MaxTime {
	        get { return currentTween.MaxTime; }
	        set { currentTween.MaxTime = value; }
        }

        public bool Active { get { return active; } }

        public void Pause()
        {
	        currentTween.Pause();
        }

        public void Resume()
        {
	        currentTween.Resume();
        }

        public bool Paused { get { return currentTween.Paused; } }

        public void AddSimpleTween(SimpleTween.TweenType tType, float start, float end, float time,
	        bool toInt = false)
        {
	        AddSimpleTween(SimpleTween.GetTweenFunction(tType), start, end, time, toInt);
        }

        public void AddSimpleTween(SimpleTween.TweenFunction tweenFunc,
	        float start, float end, float time, bool toInt = false)
        {
	        AddSimpleTweenAt(tweens.Count, tweenFunc, start, end, time, toInt);
        }

        public void AddSimpleTweenAt(int index, SimpleTween.TweenType tType,
	        float start, float end, float time, bool toInt = false)
        {
	        AddSimpleTweenAt(index, SimpleTween.GetTweenFunction(tType), start, end, time, toInt);
        }

        public void AddSimpleTweenAt(int index, SimpleTween.TweenFunction tweenFunc,
	        float start, float end, float time, bool toInt = false)
        {
	        tweens.Insert(index, new TweenInfo() {
		        TweenFunc = tweenFunc, Start = start, End = end, Time = time, ToInt = toInt
	        });
	        // Keeps currentTweenIndex on the running segment when a segment is inserted before or
	        // at it. For example, if index 1 is running and a segment is inserted at 0, the index
	        // becomes 2, so the next finish moves on to 3.
	        if (Active && index <= currentTweenIndex)
	        {
		        currentTweenIndex++;
	        }
        }

        public void Clear()
        {
	        Stop();
	        tweens.Clear();
        }


        public void Start()
        {
	        Start(0);
        }

        /// <summary>
        /// On an empty list, OnFinish is called at once and the sequence stays inactive. Otherwise
        /// the index wraps by the list count, so with 3 segments Start(4) begins at segment 1.
        /// </summary>
        public void Start(int tweenIndex)
        {
	        active = true;
	        if (tweens.Count == 0)
	        {
		        active = false;
		        if (OnFinish != null)
		        {
			        OnFinish();
		        }
	        }
	        else
	        {
		        SetupTween(tweenIndex);
	        }
        }

        private void SetupTween(int tweenIndex)
        {
	        currentTweenIndex = tweenIndex % tweens.Count;
	        var info = tweens[currentTweenIndex];
	        currentTween.Init(InternalOnUpdate, info.TweenFunc, info.Start, info.End, info.Time, info.ToInt);
        }

        private void InternalOnUpdate(float val)
        {
	        if (OnUpdate != null)
	        {
		        OnUpdate(val);
	        }
        }

        private void InternalOnFinish()
        {
	        // After the last segment with Loop set, SetupTween(count) wraps to 0 and the sequence
	        // starts over.
	        if (currentTweenIndex + 1 >= tweens.Count && !Loop)
	        {
		        active = false;
		        if (OnFinish != null)
		        {
			        OnFinish();
		        }
	        }
	        else
	        {
		        SetupTween(currentTweenIndex + 1);
	        }
        }

        /// <summary>
        /// Does nothing unless active. Because OnFinish and OnUpdate are cleared, a later Start
        /// runs without callbacks unless they are assigned again.
        /// </summary>
        public void Stop()
        {
	        if (Active)
	        {
		        currentTween.Stop();
		        // Assigned again after the stop so that the inner tween's finish still leads into
		        // InternalOnFinish.
		        currentTween.OnFinish = InternalOnFinish;
		        active = false;
		        OnFinish = null;
		        OnUpdate = null;
	        }
        }

        public void ForceUpdateCall()
        {
	        if (active && currentTween != null)
	        {
		        currentTween.ForceUpdateCall();
	        }
        }

        public SimpleTweenFinish OnFinish;
        public SimpleTweenUpdate OnUpdate;
        public bool Loop;
    }
}
