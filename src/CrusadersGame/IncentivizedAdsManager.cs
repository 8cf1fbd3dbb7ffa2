/*
 * Provides a single lazily created instance for rewarded video ads. In the code shown, no ad is
 * ever available and watching a video grants its reward immediately. The listener methods only
 * flip a flag, so repeated hook or unhook calls have no extra effect.
 */
using CrusadersGame.User;
using System;
using UnityEngine;

namespace CrusadersGame
{
    public class IncentivizedAdsManager
    {
        /// <summary>
        /// volatile plus the lock in Instance give double-checked creation, so concurrent first
        /// calls share one instance.
        /// </summary>
        private static volatile IncentivizedAdsManager _instance;
        private static object _lock;

        private bool eventListenersHooked;
        static IncentivizedAdsManager()
        {
            _lock = new object();
        }

        private IncentivizedAdsManager()
        {

        }

        public static IncentivizedAdsManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new IncentivizedAdsManager();
                        }
                    }
                }

                return _instance;
            }
        }

        public void Init()
        {
			AddEventListeners();
        }

		/// <summary>
		/// Always false.
		/// </summary>
		public bool AdAvailable
		{
			get
			{
				return false;
			}
		}

		public void AddEventListeners()
		{
			if(eventListenersHooked) return;
			eventListenersHooked = true;
		}

		public void RemoveEventListeners()
		{
			if(!eventListenersHooked) return;
			eventListenersHooked = false;
		}

        protected void RewardedVideoInitSuccessEvent()
        {
        }

        protected void RewardedVideoAdOpenedEvent()
        {
            // Opening an ad marks the ad bonus protip as seen in the user's stats.
            UserData.Instance.StatHandler.AdBonusProtipSeen = true;
        }

        protected void RewardedVideoAdClosedEvent()
        {

        }

		protected void VideoAvailabilityChangedEvent(bool available)
		{
			bool boolValue = available;
			Debug.Log("Video Available");
		}

		string analyticsType = "UnknownType";
		System.Action callback;
		/// <summary>
		/// Invokes the callback at once on the caller's thread; a null callback does nothing.
		/// </summary>
		public void WatchAvailableVideo(System.Action callback, string analyticsType)
		{
            if(callback != null) callback();
		}

		protected void VideoStartEvent()
		{
		}

		protected void VideoEndEvent()
		{
		}

		protected void RewardedVideoAdRewardedEvent()
		{
			// Does nothing while the callback field is null.
			if(callback != null) callback();
		}
        
    }
}
