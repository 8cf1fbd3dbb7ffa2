/*
 * Jitters an x/y offset by a random amount that first swells to a target and then decays back to
 * zero, after which it deactivates and raises OnComplete. Init sets the target and rate, Active
 * must be set elsewhere, and Update advances the effect each frame. Stop halts it and zeroes the
 * offset without raising OnComplete.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display {
    public class AnimationShake : Animation {
        private float targetShake;
        private float shake;
        private float decreaseFactor = 0.1f;
        private bool swelling;
        private bool positiveYOnly;

        public AnimationShake() {
            Active = false;
            x = 0;
            y = 0;
        }

        public override string Type { get { return "Position"; } }

        public void Init(float amount, float time, bool positiveYOnly = false) {
            x = 0;
            y = 0;
            swelling = true;
            shake = 0;
            targetShake = amount;
            // The rate covers both the rise and the fall within the given time: amount 4 over 2
            // seconds gives 4 per second, peaking after about 1 second and ending after about 2.
            decreaseFactor = amount / time * 2;
            this.positiveYOnly = positiveYOnly;
        }

        public void Complete() {
            Active = false;
            if (OnComplete != null) {
                OnComplete ();
            }
        }

        public void Stop () {
            Active = false;
            x = 0;
            y = 0;
        }

        public override void Update(float timeElapsed) {
            if (Active) {
                if (swelling) {
                    shake += timeElapsed * decreaseFactor;
                    // Swelling ends only once shake passes the target, so the peak can overshoot
                    // by up to one frame's step.
                    if (shake > targetShake) {
                        swelling = false;
                    }
                }

                if (shake > 0) {
                    x = (-1 + (float)Utils.RandomDouble() * 2) * shake;
                    y = positiveYOnly ? (float)Utils.RandomDouble()*-shake : (-1 + (float)Utils.RandomDouble() * 2) * shake;
                    if (!swelling) {
                        shake -= timeElapsed * decreaseFactor;
                    }
                } else {
                    shake = 0;
                    x = 0;
                    y = 0;
                    Complete();
                }
            }
        }
    }
}
