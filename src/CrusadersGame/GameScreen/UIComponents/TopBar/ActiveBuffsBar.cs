/*
 * Keeps a row of pooled icons for the user's active buffs, grouped into columns by effect kind.
 * Init returns old icons to the pool, adds one per current active buff, lays them out and
 * subscribes once to buff events. Activation adds a box and relays out, cooldown ticks update each
 * box, and expiry or a box's own callback removes it and returns it to the pool. Layout rebuilds
 * the child list so each column stacks its boxes downward sorted by rarity, then fires OnLayedOut.
 * GetBuffTargetPosition gives the screen point of a matching box, or an estimate near the bar when
 * none exists.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
    public class ActiveBuffsBar : Drawable
    {
        // Details
        private UserData userData;
        private CrusadersGameController controller;
        /// <summary>
        /// Guards SetListeners so repeated Init calls subscribe to the user's buff events only
        /// once.
        /// </summary>
        private bool eventsAdded;
        /// <summary>
        /// Column counter for Layout; each category moves the next column one box width plus 4 to
        /// the right.
        /// </summary>
        private int index;
        
        // Buff categories
        private Dictionary<string, List<ActiveBuffBox>> buffBoxes = new Dictionary<string, List<ActiveBuffBox>>();
        /// <summary>
        /// Boxes are reused: Clear and RemoveBuff return them here and AddBuffBox draws from it.
        /// </summary>
        private ObjectPool<ActiveBuffBox> activeBuffBoxPool = new ObjectPool<ActiveBuffBox>();
        /// <summary>
        /// Invoked at the end of every Layout so a parent can reposition after MaxWidth changes.
        /// </summary>
        public Action OnLayedOut;
        /// <summary>
        /// Right edge of the last placed box after Layout, or 0 when there are no boxes.
        /// </summary>
        public int MaxWidth;

        /// <summary>
        /// Matches by buff ID, so the first box with that ID in any category wins.
        /// </summary>
        public Vector2 GetBuffTargetPosition(BuffDef def)
        {
            foreach (string key in buffBoxes.Keys)
            {
                foreach (ActiveBuffBox box in buffBoxes[key])
                {
                    if (box.Def.ID == def.ID)
                    {
						return new Vector2((box.ScreenRect.xMin + (box.ScreenRect.width / 2)), (box.ScreenRect.yMin + (box.ScreenRect.height / 2)));
                    }
                }
            }

            // With no matching box, uses local point 25,25 shifted 50 left per category; for
            // example 2 categories gives local (-75, 25), converted to global coordinates.
            VectorD point = LocalToGlobal(new VectorD(25 + (buffBoxes.Count * -50), 25f));
            return new Vector2((float)point.x, (float)point.y);
        }

        public object GameDialog { get; private set; }


        public void Init(UserData userData, CrusadersGameController controller)
        {
            this.userData = userData;
            this.controller = controller;

            // Clearing first sends boxes from an earlier Init back to the pool before current
            // buffs are added.
            this.Clear();

            List<BuffDef> activeBuffs = this.userData.BuffHandler.ActiveBuffs;
            foreach (BuffDef def in activeBuffs)
            {
                this.AddBuffBox(def);
            }
            this.Layout();
            this.SetListeners();
        }
        
        private void AddBuffBox(BuffDef activeBuff)
        {
            // Buffs flagged as hidden from the display get neither a box nor a category.
            if (!activeBuff.ShowOnActiveBuffDisplay)
                return;

            // Unrecognised effect keys map to the empty string, so all of them share one column.
            string buffType = this.GetBuffType(activeBuff);
            if (!buffBoxes.ContainsKey(buffType))
            {
                buffBoxes.Add(buffType, new List<ActiveBuffBox>());
            }

            // Only one time scale box is shown however many time scale buffs are active.
            if (buffType == "time_scale" && buffBoxes[buffType].Count > 0)
                return;

            ActiveBuffBox buffBox = activeBuffBoxPool.GetNextObject();
            // RemoveBuff is handed to the box as its callback so a box can ask to be removed.
            buffBox.Init(activeBuff, this.controller, RemoveBuff);
            buffBox.buffBoxClicked = BuffBoxClicked;
            buffBoxes[buffType].Add(buffBox);
            addChild(buffBox);
        }
        
        public void SetListeners()
        {
            if (!this.eventsAdded)
            {
                this.userData.EventDispatcher.BuffActivated += BuffActivatedEvent;
                this.userData.EventDispatcher.BuffCooldown += BuffCooldownEvent;
                this.userData.EventDispatcher.BuffExpired += BuffExpiredEvent;
                eventsAdded = true;
            }
        }

        /// <summary>
        /// Detaches every box, returns it to the pool and drops all categories; the event listeners
        /// stay attached.
        /// </summary>
        public void Clear()
        {
            foreach (List<ActiveBuffBox> boxList in buffBoxes.Values)
            {
                foreach (ActiveBuffBox buffBox in boxList)
                {
                    this.removeChild(buffBox);
                    this.activeBuffBoxPool.ReturnObject(buffBox);
                }
            }
            this.buffBoxes.Clear();
        }
        
        private void BuffExpiredEvent(UserData e)
        {
			foreach (List<ActiveBuffBox> boxList in buffBoxes.Values)
			{
				foreach (ActiveBuffBox buffBox in boxList)
				{
                    if (buffBox.Def.RemainingTime <= 0)
                    {
                        this.RemoveBuff(buffBox);
                        // Returning once the box is gone stops enumerating a list that just
                        // changed; any other expired boxes wait for the next expiry event.
                        if (!boxList.Contains(buffBox))
                            return;
                    }
				}
			}
		}
        
        private void BuffCooldownEvent(UserData e)
        {
            foreach (List<ActiveBuffBox> boxList in buffBoxes.Values)
            {
                foreach (ActiveBuffBox buffBox in boxList)
                {
                    buffBox.Update();
                }
            }
        }
        
        private void BuffActivatedEvent(UserData e, BuffDef def)
        {
            // Buffs with zero duration get no box.
            if (def.Duration == 0)
                return;
            this.AddBuffBox(def);
            this.Layout();
        }
        
        private void BuffBoxClicked(float x, float y)
        {
            
        }

        private string GetBuffType(BuffDef def)
        {
            // Maps the effect key taken from the base effect string to a display category.
            switch (CrusadersUtils.EffectKey(def.BaseEffectString))
            {
                case "global_dps_multiplier_mult":
                    return "dps";
                case "click_damage_seconds_global_dps":
                case "click_damage_percent_max_health":
                    return "click";
                case "gold_multiplier_mult":
                    return "gold";
                case "all_hero_max_health":
                    return "health";
                case "seconds_worth_of_rewards":
                    return "rewards";
                case "time_scale":
                    return "time_scale";
                default:
                    return string.Empty;
            }
        }

        private void RemoveBuff(ActiveBuffBox buffBox)
        {
            // One box stands for all time scale buffs, so it stays while any of them still has
            // time left.
            if (this.GetBuffType(buffBox.Def) == "time_scale")
            {
                List<BuffDef> activeBuffs = controller.UserData.BuffHandler.ActiveBuffs;
                foreach (BuffDef def in activeBuffs)
				{
                    if (this.GetBuffType(def) == "time_scale" && def.RemainingTime > 0.0f)
                        return;
				}
            }
            
            removeChild(buffBox);
            string buffType = this.GetBuffType(buffBox.Def);
			// The key exists because the box was added under this same category.
			List<ActiveBuffBox> buffList = buffBoxes[buffType];
			this.activeBuffBoxPool.ReturnObject(buffBox);
            buffList.Remove(buffBox);
            // Empty categories are dropped so Layout leaves no blank column.
            if (buffList.Count == 0)
                buffBoxes.Remove(buffType);
            this.Layout();
        }

        public void Layout()
        {
            // All children are detached and re-added in sorted order so later boxes in a column
            // draw above earlier ones.
            this.RemoveAllChildren();
            this.index = 0;
            this.MaxWidth = 0;
            foreach (string key in this.buffBoxes.Keys)
            {
                int count = 0;
                int yOffset = 0;
                // Each box sits two thirds of a box below the one above; for example BoxSize 60
                // gives yAmount 40 and a covered height of 20 for every box but the last.
                int yAmount = 2 * ActiveBuffBox.BoxSize / 3;

                // Sort so order left to right is most rare on top
                this.buffBoxes[key].Sort(delegate (ActiveBuffBox a, ActiveBuffBox b) {
                    return a.Def.RarityValue.CompareTo(b.Def.RarityValue);
                });

                foreach (ActiveBuffBox buffBox in this.buffBoxes[key])
                {
                    // Set each buff icon up to draw on top, so they will stack correctly
                    this.addChild(buffBox);
                    // Mask layer rises with position in the column, starting at 1.
                    buffBox.UpdateMaskLayer(count + 1);
                    if (count < this.buffBoxes[key].Count - 1)
                    {
                        buffBox.CoveredHeight = ActiveBuffBox.BoxSize - yAmount;
                    } else {
                        buffBox.CoveredHeight = 0;
                    }
                    // Every box in a column shares the column's X.
                    buffBox.X = this.index * (ActiveBuffBox.BoxSize + 4);
                    MaxWidth = (int)buffBox.X + ActiveBuffBox.BoxSize;
                    buffBox.Y = yOffset;
                    yOffset += yAmount;
                    count++;
                }
                index++;
            }

            if (OnLayedOut != null)
            {
                OnLayedOut.Invoke();
            }
        }
    }
}
