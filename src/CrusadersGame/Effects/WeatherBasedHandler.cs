/*
 * Turns an effect on only while the current area's weather is in a configured set. Init parses a
 * single weather name or a list of names. AddEffect checks the area that is already loaded and
 * then re-checks on every area change. Activation creates a timed percent-damage action only when
 * the parent key is "weather_percent_damage_per_second"; for any other key it only sets the flag.
 * Deactivation switches off and forgets every action it created, and RemoveEffect unsubscribes
 * before deactivating.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class WeatherBasedHandler : ActiveEffectKeyHandler
    {
        private EffectKey effectKey;
        public HashSet<AreaDef.WeatherType> weatherTypes = new HashSet<AreaDef.WeatherType>();
        /// <summary>
        /// Guards SetEffectActive and SetEffectInactive, so repeated checks never create or disable
        /// the timed actions twice.
        /// </summary>
        private bool active = false;

        /// <summary>
        /// Keeps the actions created on activation so they can be switched off later.
        /// </summary>
        private List<EffectKeyTimedAction> timedActions = new List<EffectKeyTimedAction>();

        public WeatherBasedHandler()
        {
        }

        /// <summary>
        /// Any type other than a string or a List&lt;object&gt; leaves the set empty, so the effect
        /// never activates; a list element that is not a string makes the cast throw.
        /// </summary>
        public void Init(EffectKey parentEffectKey, object weather)
        {
            effectKey = parentEffectKey;

            weatherTypes.Clear();
            if (weather is string)
            {
                weatherTypes.Add(AreaDef.GetWeatherFromString((string)weather));
            }
            if (weather is List<object>)
            {
                weatherTypes.AddRange(((List<object>)weather).Select(w => AreaDef.GetWeatherFromString((string)w)));
            }
        }

        protected override void AddEffect()
        {
            // Checking before subscribing makes the effect match the area already loaded, without
            // waiting for the next change.
            CheckAreaType();
            controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;
        }

        private void AreaChanged(ActiveCampaignData acd, AreaLevel areaLevel, bool userAction)
        {
            CheckAreaType();
        }

        protected override void RemoveEffect()
        {
            controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChanged;
            SetEffectInactive();
        }

        private void CheckAreaType()
        {
            // With no area level the current active state is kept until a later area change.
            if (controller.Area.AreaLevel == null)
            {
                return;
            }

            bool newActive = weatherTypes.Contains(controller.Area.AreaLevel.AreaDef.Weather);
            if (newActive != active)
            {
                if (newActive)
                {
                    SetEffectActive();
                }
                else
                {
                    SetEffectInactive();
                }
            }
        }

        private void SetEffectActive()
        {
            if (active)
            {
                return;
            }
            active = true;

            if (effectKey.ParentEffectKeyHandler.Def.Key == "weather_percent_damage_per_second")
            {
                // The computed amount is divided by 100 and passed in Percent mode. The condition
                // lets damage apply only when an area and level exist, no transition or cinematic
                // is running, and the area is not a boss area.
                SlotHealOrDamageHandler handler = new SlotHealOrDamageHandler(
                    SlotHealOrDamageHandler.Mode.Damage,
                    effectKey.ParentEffect,
                    effectKey.GetDefaultComputedAmount(null) / 100,
                    SlotHealOrDamageHandler.ValueModeType.Percent,
                    ((ICrusadersObject)effectKey.Target).GetThisAs<FormationSlot>(),
                    null,
                    () => {
                        if (controller.Area == null) return false;
                        if (controller.Area.AreaLevel == null) return false;
                        return (!controller.Transistioning && !controller.Area.InCinematic && !controller.Area.AreaLevel.IsBossArea);
                    },
                    true
                );
                effectKey.AddTimerAction(1, handler);
                timedActions.Add(handler);
            }
        }

        private void SetEffectInactive()
        {
            if (!active)
            {
                return;
            }
            active = false;

            // Each action is marked inactive rather than removed from the effect key's timer. The
            // list is then emptied so the next activation starts fresh.
            foreach (var timedAction in timedActions)
            {
                timedAction.Active = false;
            }
            timedActions.Clear();
        }
    }
}
