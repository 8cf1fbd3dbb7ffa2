/*
 * Shows the largest power-up multiplier among the registered monsters, plus a bar whose masked
 * width tracks how far that monster's boost timer has run. Init and Deinit keep a per-monster
 * dictionary. Reset rewrites the text, restarts the bar tween and pulses the text when the value
 * rises. FadeIn and FadeOut only change alpha and leave the tracked monsters in place.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Formations.Character;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class BossPowerupPopup : Drawable
    {
        private double highestPowerup;
        private CrusadersGameController controller;
        private DropShadowText powerupText = new DropShadowText();
        private Drawable barDark = new Drawable("BossPowerupBarDark");
        private Drawable bar = new Drawable("BossPowerupBar");

        private Drawable barMask = new Drawable();

        /// <summary>
        /// Holds the multiplier for each monster. highestPowerup holds the value on display, which
        /// does not change when a monster other than the top one is removed.
        /// </summary>
        private Dictionary<Monster, double> powerups = new Dictionary<Monster, double>();

        private SimpleTween pulseTween = new SimpleTween();
        private SimpleTween nextPowerupTimer = new SimpleTween();
        private SimpleTween fadeTween = new SimpleTween();

        public BossPowerupPopup(CrusadersGameController controller)
        {
            this.controller = controller;
            addChild(barDark);
            addChild(barMask);
            barMask.SetMask(53);

            addChild(bar);
            bar.SetMaskedBy(barMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            addChild(powerupText);

            powerupText.SetText("Boss Powering Up: 0x", "Tiamat26", "center", 1f);

            // The text starts invisible until FadeIn sets its alpha.
            powerupText.Alpha = 0;
            powerupText.Tint = new Color32(255, 255, 50, 255);
        }

        public bool Empty { get { return powerups.Count == 0; } }

        public void Init(Monster monster, double powerupAmount)
        {
            // An empty dictionary starts a new sequence, so any positive amount replaces the
            // display.
            if (Empty)
            {
                highestPowerup = 0;
            }

            if (!powerups.ContainsKey(monster))
            {
                powerups.Add(monster, powerupAmount);
            }
            else
            {
                powerups[monster] = powerupAmount;
            }

            // A monster whose amount rises but stays at or below the displayed maximum is stored
            // without changing the text or bar.
            if (powerupAmount > highestPowerup)
            {
                Reset(monster, powerupAmount);
            }
        }

        private void Reset(Monster monster, double powerup)
        {
            this.timerTime = controller.CurrentRules.MonsterBaseStats.PowerBoostTime;
            this.monsterTimeLeft = monster.powerBoostTimer.TimeLeft;
            powerupText.SetText((monster.MonsterDef.Tags.Contains("boss") ? "Boss" : "Enemies") + " Powering Up: " + Utils.FormatBigNumber(powerup, true) + "x", "Tiamat26", "center", 1f);
            // Pulses only on a rise. When SetNextHighestPowerup falls back to a lower value, the
            // text and bar update without a pulse.
            Pulse(powerup > highestPowerup);
            highestPowerup = powerup;
        }

        /// <summary>
        /// Picks the largest stored multiplier; on a tie, it picks the monster with less boost time
        /// left.
        /// </summary>
        private void SetNextHighestPowerup(double removedMonsterPowerup)
        {
            double highestPowerup = 0;
            Monster nextMonster = null;
            foreach (KeyValuePair<Monster, double> kvp in powerups)
            {
                if (kvp.Value > highestPowerup)
                {
                    highestPowerup = kvp.Value;
                    nextMonster = kvp.Key;
                }
                else if (kvp.Value == highestPowerup)
                {
                    if (kvp.Key.powerBoostTimer.TimeLeft < nextMonster.powerBoostTimer.TimeLeft)
                    {
                        nextMonster = kvp.Key;
                    }
                }
            }

            Reset(nextMonster, highestPowerup);
        }

        public void Deinit(Monster monster)
        {
            if (powerups.ContainsKey(monster))
            {
                double monstersPowerup = powerups[monster];
                powerups.Remove(monster);

                // When the removed monster held the displayed value, the display moves to the next
                // highest. When the dictionary becomes empty, the display is left as it was.
                if (!Empty)
                {
                    if (highestPowerup == monstersPowerup)
                    {
                        SetNextHighestPowerup(monstersPowerup);
                    }
                }
            }
        }

        public void Layout(int width)
        {
            powerupText.TextAreaWidth = width;
            powerupText.ReSetText();

            // The bar is centred at half the width, just below the text. The mask is offset by
            // half the bar's size to its top-left corner, so the box drawn in TimerStep grows from
            // the bar's left edge.
            barDark.X = width / 2;
            barDark.Y = powerupText.Y + powerupText.TextHeight + barDark.Height / 2;

            bar.X = barDark.X;
            bar.Y = barDark.Y;

            barMask.X = bar.X - bar.Width / 2;
            barMask.Y = bar.Y - bar.Height / 2;
        }

        private void Pulse(bool doPulse)
        {
            if (doPulse)
            {
                // The angle runs from 0 to pi over 0.15 s, so the scale in PulseStep goes from 1
                // up to 1.0625 at pi/2 and back to 1.
                this.pulseTween.Init(t => PulseStep(t), SimpleTween.EaseLinear, 0, (float)Math.PI, 0.15f);
            }

            // The tween runs from the time already used to the full boost time, over the seconds
            // left. Example: a 10 s boost with 4 s left goes from 6 to 10 in 4 s, growing the mask
            // from 60% to 100% of the bar.
            nextPowerupTimer.Init(t => TimerStep(t), SimpleTween.EaseLinear, this.timerTime - this.monsterTimeLeft, this.timerTime, this.monsterTimeLeft);
        }

        private void PulseStep(float t)
        {
            float w = powerupText.TextAreaWidth;
            float h = powerupText.TextHeight;

            powerupText.ScaleY = powerupText.ScaleX = 1 + (float)Math.Sin(t) / 16f;

            float neww = powerupText.TextAreaWidth * powerupText.ScaleX;
            float newh = powerupText.TextHeight * powerupText.ScaleX;

            // Offsets by half the growth so the text scales about its centre; at scale 1.0625 the
            // offset is negative.
            powerupText.X = (w - neww) / 2f;
            powerupText.Y = (h - newh) / 2f;
        }

        private void TimerStep(float time)
        {
            barMask.GetSprite().SetAsBox((int)((time / this.timerTime) * this.bar.Width), (int)bar.Height);
        }

        private float timerTime;
        private float monsterTimeLeft;

        public void FadeIn()
        {
            powerupText.Alpha = barDark.Alpha = bar.Alpha = 1;
        }

        /// <summary>
        /// Fades all three parts from the text's current alpha to zero over 0.5 s, then invokes the
        /// callback.
        /// </summary>
        public void FadeOut(Action callback)
        {
            fadeTween.Init(a => powerupText.Alpha = barDark.Alpha = bar.Alpha = a, SimpleTween.EaseLinear, powerupText.Alpha, 0, .5f);
            fadeTween.OnFinish = () => callback.Invoke();
        }

        /// <summary>
        /// True only during the short pulse, not while the bar timer or a fade runs.
        /// </summary>
        public bool IsActive()
        {
            return pulseTween.Active;
        }
    }
}
