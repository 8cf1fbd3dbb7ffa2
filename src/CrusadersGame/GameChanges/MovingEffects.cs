/*
 * Places graphics that wander across the hero formation, each applying its effect to the formation
 * slot it currently stands on. The outer class reads shared defaults for dwell time, transition
 * time and graphic from the config, and builds one MovingEffect per entry whose effect resolves.
 * ApplyEffects starts them and RemoveEffects stops them. Each MovingEffect loops: it stays on a
 * slot for its time, unapplies its effect, tweens to a random adjacent slot, then applies a new
 * effect there. Values on an entry override the shared ones.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using System.Text;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;
using System.Linq;

namespace CrusadersGame.GameChanges
{
    public class MovingEffects : IActiveGameChange
    {
        private CrusadersGameController controller;

        /// <summary>
        /// Defaults are 10 seconds on a slot and 1 second to move; both can be overridden for the
        /// whole change and again per entry.
        /// </summary>
        private float time = 10;
        private float transitionTime = 1;

        private List<MovingEffect> movingEffects = new List<MovingEffect>();

        public MovingEffects(Dictionary<string, object> details)
        {
            if (details.ContainsKey("time")) {
                time = (float)SafeRead.Double(details, "time");
            }
            if (details.ContainsKey("transition_time")) {
                transitionTime = (float)SafeRead.Double(details, "transition_time");
            }
            List<Dictionary<string, object>> dicts = SafeRead.ListDictStrObj(details, "moving_effects");
            int graphicId = 1;
            if(details.ContainsKey("graphic_id")) {
                graphicId = SafeRead.Int(details, "graphic_id");
            }
            foreach(Dictionary<string, object> sub in dicts) {
                EffectDef effectDef = null;
                if (sub.ContainsKey("effect"))
                {
                    // The effect may be given as a name string or as an inline dictionary. Entries
                    // with neither, or whose effect resolves to null, are skipped.
                    if (sub["effect"] is string)
                    {
                        effectDef = EffectDef.GetEffectDefFromString((string)sub["effect"]);
                    }

                    if (sub["effect"] is Dictionary<string, object>)
                    {
                        effectDef = EffectDef.GetEffectDefFromString(null, (Dictionary<string, object>)sub["effect"]);
                    }
                }
                if (effectDef != null) {
                    movingEffects.Add(new MovingEffect(this, details, sub, effectDef, time, transitionTime, graphicId));
                }
            }
        }

        /// <summary>
        /// Read by each MovingEffect when it creates its Effect; it stays null until ApplyEffects
        /// runs.
        /// </summary>
        public CrusadersGameController GameController
        {
            get
            {
                return controller;
            }
        }

        public void ApplyEffects(CrusadersGameController controller)
        {
            this.controller = controller;
            foreach(MovingEffect m in movingEffects) {
                m.Start(controller);
            }
        }

        public void RemoveEffects()
        {
            foreach(MovingEffect m in movingEffects) {
                m.Stop();
            }
        }

        /// <summary>
        /// One wandering graphic. It serves as both the effect source and the display object, with
        /// the animated art loaded into a child holder.
        /// </summary>
        private class MovingEffect : Drawable, IEffectSource
        {
            private string transitionType = "none";

            private float time;
            private float transitionTime;
            /// <summary>
            /// True from TimerDone until the following TransitionDone; during that time no effect
            /// is applied.
            /// </summary>
            private bool transitioning;
            private int graphicId;

            private Drawable holder = new Drawable();

            private SimpleTimer timer = new SimpleTimer();

            private FormationSlot oldSlot;
            private FormationSlot targetSlot;

            private SimpleTween transitionTween = new SimpleTween();

            private Dictionary<string, object> parentData;
            private Dictionary<string, object> baseData;

            private EffectDef effectDef;
            private Effect effect;
            private MovingEffects parentEffect;
            private bool active;

            private CrusadersGameController controller;

            public MovingEffect(MovingEffects parentEffect, Dictionary<string, object> parentData, Dictionary<string, object> baseData, EffectDef effectDef, float time, float transitionTime, int graphicId)
            {
                addChild(holder);
                this.parentEffect = parentEffect;
                this.time = time;
                this.transitionTime = transitionTime;
                this.effectDef = effectDef;
                this.parentData = parentData;
                this.baseData = baseData;


                // Precedence for time and transition time: the shared value passed in, then the
                // entry's own value. Transition type goes from "none" to the shared config value,
                // then the entry's own value.
                if (baseData.ContainsKey("time")) {
                    this.time = (float)SafeRead.Double(baseData, "time");
                }
                if (baseData.ContainsKey("transition_time")) {
                    this.transitionTime = (float)SafeRead.Double(baseData, "transition_time");
                }

                if (parentData.ContainsKey("transition_type"))
                {
                    transitionType = SafeRead.GetString(parentData, "transition_type");
                }

                if (baseData.ContainsKey("transition_type")) {
                    transitionType = SafeRead.GetString(baseData, "transition_type");
                }

                this.graphicId = graphicId;

                holder.LoadFromGraphicID(graphicId);

                // Graphic offsets come from the shared config and are overridden by the entry;
                // missing values fall back to 0 or to the shared value.
                holder.X = parentData.ContainsKey("graphic_x") ? (float)SafeRead.Double(parentData, "graphic_x") : 0;
                holder.Y = parentData.ContainsKey("graphic_y") ? (float)SafeRead.Double(parentData, "graphic_y") : 0;

                holder.X = baseData.ContainsKey("graphic_x") ? (float)SafeRead.Double(baseData, "graphic_x") : holder.X;
                holder.Y = baseData.ContainsKey("graphic_y") ? (float)SafeRead.Double(baseData, "graphic_y") : holder.Y;

                MouseEnabled = false;
                MouseChildren = false;
            }

            public void Start(CrusadersGameController controller)
            {
                // Repeated Start calls are ignored while active, so the graphic isn't added twice
                // and its timer isn't started twice.
                if (active)
                {
                    return;
                }

                active = true;
                this.controller = controller;
                controller.GameScreen.CharacterLayer.addChild(this);

                // Clearing the target makes the first pick choose from all slots instead of
                // adjacent ones. TransitionDone then snaps to that slot and applies the first
                // effect.
                targetSlot = null;
                PickNewSlot();
                TransitionDone();

                SetSequence(0);
                holder.play(Drawable.PlayMode.Forwards);
            }

            private void PickNewSlot()
            {
                List<FormationSlot> positions = new List<FormationSlot>();
                if (targetSlot == null)
                {
                    positions.AddRange(controller.Formation.Slots);
                }
                else
                {
                    // Later picks are limited to slots adjacent to the current target, looked up
                    // by index in Formation.Slots.
                    positions.AddRange(targetSlot.SlotDef.Adjacent.Select(id => controller.Formation.Slots[id]));
                }

                // Example: with 3 candidates, a random value of 0.7 gives floor(2.1) = 2, the
                // third slot. The candidate list must not be empty.
                int i = (int)Math.Floor(Utils.RandomDouble() * positions.Count);
                targetSlot = positions[i];
            }

            private void TransitionDone()
            {
                transitioning = false;
                X = targetSlot.SlotBasePosition.x;
                Y = targetSlot.SlotBasePosition.y;
                // Z is derived from Y plus 5, both here and during the tween, so depth tracks
                // vertical position.
                Z = Y + 5;

                // A new Effect is created only when none is held. TimerDone clears the old one, so
                // each arrival applies a fresh effect targeting the new slot.
                if (effect == null)
                {
                    effect = new Effect(parentEffect.GameController, this, effectDef, targetSlot);
                    effect.CheckRequirementsAndApply();
                }

                timer.Start(time, TimerDone, false);
            }

            private void TimerDone()
            {
                // The old slot is kept for interpolation, and the effect is removed before the
                // move starts.
                transitioning = true;
                oldSlot = targetSlot;
                PickNewSlot();
                effect.UnApply();
                effect = null;
                // The tween runs val from 0 to 1 over transitionTime with quadratic ease-in-out
                // and calls UpdateTransition along the way. TransitionDone fires at the end and
                // restarts the dwell timer.
                transitionTween.Init(UpdateTransition, SimpleTween.QuadEaseInOut, 0, 1, transitionTime, false);
                transitionTween.OnFinish = TransitionDone;
            }

            private void UpdateTransition(float val)
            {
                // Straight blend between slot positions: at val 0.25 the graphic is a quarter of
                // the way from oldSlot to targetSlot.
                X = oldSlot.SlotBasePosition.x * (1 - val) + targetSlot.SlotBasePosition.x * val;
                Y = oldSlot.SlotBasePosition.y * (1 - val) + targetSlot.SlotBasePosition.y * val;
                Z = Y + 5;

                if (transitionType == "leap")
                {
                    float leapHeight = 150;
                    if (parentData.ContainsKey("leap_height"))
                    {
                        leapHeight = (float)SafeRead.Double(parentData, "leap_height");
                    }

                    if (baseData.ContainsKey("leap_height"))
                    {
                        leapHeight = (float)SafeRead.Double(baseData, "leap_height");
                    }

                    // Parabolic hop: 1 - ((val - 0.5) * 2)^2 is 0 at both ends and 1 at val 0.5.
                    // With the default 150, the graphic is offset 150 from the straight path at
                    // mid-move and lands exactly on the slot.
                    Y -= (float)(1 - Math.Pow((val - 0.5f) * 2, 2)) * leapHeight;
                }
            }

            /// <summary>
            /// Mirror of Start: it is ignored when not active, and otherwise detaches the graphic
            /// and halts both the timer and the tween.
            /// </summary>
            public void Stop()
            {
                if (active == false)
                {
                    return;
                }
                active = false;
                RemoveFromParent();
                timer.Stop();
                transitionTween.Stop();
                // During a transition the effect was already unapplied and cleared, so only an
                // effect held on a slot needs removing here.
                if (transitioning == false && effect != null)
                {
                    effect.UnApply();
                    effect = null;
                }
                stop();
            }
        }
    }
}
