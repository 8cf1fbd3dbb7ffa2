/*
 * Decides when a Drawable should bake its live effects into a temporary frame and when that baked
 * frame must be dropped. Baking needs three things at once: the global BakingAllowed setting, a
 * per-drawable AllowBake, and no unbakeable children. A bake request does not bake at once. It
 * starts a frame counter that EnterNextFrame, registered with EnterFrameManager, advances until
 * FramesUntilRebake frames have passed, and only then calls BakeLiveEffects. When any condition
 * turns off, UnBake cancels a pending countdown and removes the baked frame.
 */
using UnityEngine;
using System;
using UnityGameEngine.Core;

namespace UnityGameEngine.Display {
    public class BakeHandler {
        /// <summary>
        /// Setting the value notifies every handler subscribed through BakingAllowedChanged, even
        /// when the value does not change.
        /// </summary>
        public static bool BakingAllowed {
            get {
                return bakingAllowed;
            }
            set {
                bakingAllowed = value;
                if (BakingAllowedChanged != null) {
                    BakingAllowedChanged (bakingAllowed);
                }
            }
        }
        /// <summary>
        /// Static, so each handler subscribed in its constructor stays referenced here until
        /// Release unsubscribes it.
        /// </summary>
        public static Action<bool> BakingAllowedChanged = null;

        private static bool bakingAllowed = true; 
        public Action BakeStarting = null;

		/// <summary>
		/// A value of -1 means no bake is pending; 0 or more counts frames since a bake was
		/// requested.
		/// </summary>
		int currentFramesUntilRebake = -1;
		int FramesUntilRebake = 30;
        float currSecondsToRebake = -1f;
        float maxSecondsToRebake = 0.5f;
        protected bool gameSettingsAllow = false;
        protected bool bakeAllowed = false;

        private int unbakeableChildren = 0;
        private Drawable parentDrawable = null;
        private bool showLog = false;
        bool baking = false;

        /// <summary>
        /// Counts a pending countdown as baked. Callers check this before calling Bake, because
        /// Bake would reset a running countdown back to 0.
        /// </summary>
        private bool Baked {
            get {
				return parentDrawable.HasTempFrame || currentFramesUntilRebake >= 0;
            }
        }

		public BakeHandler (Drawable parent, bool showLog = false) {
            parentDrawable = parent;
            this.showLog = showLog;
            EnterFrameManager.Instance.Add(this, EnterNextFrame);
            gameSettingsAllow = BakingAllowed;
            BakingAllowedChanged += UpdateUICaching;
        }

        /// <summary>
        /// Unhooks the frame update and the setting's callback; the drawable's Destroy calls it.
        /// </summary>
        public void Release() {
            EnterFrameManager.Instance.Remove(this);
            BakingAllowedChanged -= UpdateUICaching;
        }

        /// <summary>
        /// Turning the setting on only records it, and nothing bakes until AllowBake or a
        /// child-count change asks for it. Turning it off unbakes at once.
        /// </summary>
        private void UpdateUICaching(bool currentValue) {
            if (gameSettingsAllow != currentValue) {
                gameSettingsAllow = currentValue;
            }
            if (!gameSettingsAllow) {
                UnBake();
            }
        }

        /// <summary>
        /// numChildren is a signed delta, and the count is clamped at zero. Only transitions act:
        /// dropping from above zero to zero requests a bake, and rising from zero unbakes. For
        /// example, +2 then -1 then -1 requests a bake only on the last call.
        /// </summary>
        public void ChangeUnbakeableChildren(int numChildren) {
            int nbc = unbakeableChildren;
            unbakeableChildren += numChildren;
            if (unbakeableChildren < 0) {
                unbakeableChildren = 0;
            }
            if (showLog) {
                Debug.Log ("BakeHandler::  " + parentDrawable.GetGameObjectName () + " unbakeableChildren " + (numChildren > 0 ? "+1" : "-1") + " curr: " + unbakeableChildren);
            }
            if (!gameSettingsAllow) {
                return;
            }
			if (unbakeableChildren == 0 && nbc > 0 && bakeAllowed && !Baked) {
                if (showLog) {
			        Debug.Log ("BakeHandler::  " + parentDrawable.GetGameObjectName () + " CHILDREN ALLOWED TO REBAKE");
                }
                Bake();
            } else if (unbakeableChildren > 0 && nbc == 0 && Baked) {
                UnBake();
            }
        }

        public void AllowBake(bool bakeAllowed) {
            if (this.bakeAllowed != bakeAllowed) {
                if (showLog) {
                    Debug.Log ("BakeHandler::  " + parentDrawable.GetGameObjectName () + " AllowBake " + (bakeAllowed ? "turn on" : "turn off"));
                }
                this.bakeAllowed = bakeAllowed;
                if (gameSettingsAllow) {
                    if (bakeAllowed && unbakeableChildren <= 0) {
                        if (!Baked) {
                            Bake ();
                        }
                    } else if (!bakeAllowed && Baked) {
						UnBake();
                    }
                }
            }
        }

        /// <summary>
        /// With actualBake false this only arms the countdown; EnterNextFrame later calls it with
        /// true to render. Nothing happens while a temp frame already exists. The baking flag is
        /// set for the duration, so a call made while it runs does nothing.
        /// </summary>
        private void Bake(bool actualBake = false) {
            if (!gameSettingsAllow) {
                return;
            }
            if (!bakeAllowed) {
                return;
            }
            if (!baking) {
                baking = true;
				if (!parentDrawable.HasTempFrame) {
					if (actualBake) {
                        currSecondsToRebake = -1;
						currentFramesUntilRebake = -1;
						parentDrawable.BakeLiveEffects (false);
					} else {
                        if (showLog) {
                            Debug.Log ("BakeHandler::  " + parentDrawable.GetGameObjectName () + " setting currseconds to" + maxSecondsToRebake);
                        }
                        currSecondsToRebake = 0;
						currentFramesUntilRebake = 0;
					}
			    }
                baking = false;
            }
        }

        private void UnBake() {
            // The countdown is cleared first, so a pending bake is cancelled even when no temp
            // frame exists yet.
            currSecondsToRebake = -1;
			currentFramesUntilRebake = -1;
			if (parentDrawable.HasTempFrame) {
                if (showLog) {
                    Debug.Log ("BakeHandler:: " + parentDrawable.GetGameObjectName () + " Unbaking");
                }
				parentDrawable.RemoveBakedFrame ();
			}
        }

		/// <summary>
		/// Runs once per frame. With FramesUntilRebake at 30, a request that set the counter to 0
		/// bakes on the 30th call, which resets the counter to -1.
		/// </summary>
		private void EnterNextFrame(float timeElapsed) {
            if (!gameSettingsAllow) {
                return;
            }
			if (currentFramesUntilRebake >= 0) {
                if (showLog) {
                    Debug.Log ("BakeHandler::  " + parentDrawable.GetGameObjectName () + " altering currseconds " + currentFramesUntilRebake);
                }
                currentFramesUntilRebake++;
                if (currentFramesUntilRebake >= FramesUntilRebake && bakeAllowed) {
                    if (showLog) {
                        Debug.Log ("BakeHandler::  " + parentDrawable.GetGameObjectName () + " Next Frame Baking");
                    }
					Bake (true);
				}
			}

        }
    }
}
