/*
 * Counts down whole seconds to an expiry moment held in milliseconds against Utils.GetTimer;
 * TimeRemaining floors the remaining seconds at zero, and BaseTime re-anchors the expiry to a
 * given start time using InitialSecondsRemaining.
 */
using System;
using UnityEngine;

namespace UnityGameEngine.Utilities {

	public class SimpleTimeRemaining {
		
		private long expireTimeMS;
		
		public SimpleTimeRemaining(int seconds = 0) {
			TimeRemaining = seconds;
		}
		
		public int TimeRemaining { get {
				return (int)Math.Max(0, (expireTimeMS - Utils.GetTimer()) / 1000L);
			}
			set {
				InitialSecondsRemaining = value;
				expireTimeMS = Utils.GetTimer() + value * 1000;
			}
		}
		public int InitialSecondsRemaining;

		public long BaseTime {
			set {
				expireTimeMS = value + InitialSecondsRemaining * 1000;
			}
		}

	}
}
