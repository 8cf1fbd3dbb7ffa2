/*
 * Grants the equivalent of a given number of seconds of idle play. Each part can be switched off:
 * gold drops based on the idle gold rate, XP for each hero, cooldown acceleration for every
 * ability, and tokens for the active special event.
 */
using System;

using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using CrusadersGame.SpecialEvent;

using UnityEngine;

namespace CrusadersGame.Actions
{
    public class SecondsWorthOfPlayAction : GameAction
    {
        private int seconds;
        private bool gold = true;
        private bool xp = true;
        private bool cooldown = true;
        private bool eventTokens = true;

        public SecondsWorthOfPlayAction(int seconds, bool gold = true, bool xp = true, bool cooldown = true, bool eventTokens = true)
        {
            this.seconds = seconds;
            this.gold = gold;
            this.xp = xp;
            this.cooldown = cooldown;
            this.eventTokens = eventTokens;
        }

        public bool Execute(CrusadersGameController controller)
        {
            if (gold)
            {
                // The gold is the idle rate for one second times seconds, rounded. For example, a
                // rate of 50 for 3600 seconds gives 180000.
                controller.GooberManager.DropGoldGoobers(Math.Round(controller.ActiveCampaignData.UserData.ActiveCampaignData.CalculateIdleGoldRate(1, false) * seconds),
                    Math.Max(20, Math.Min(80, seconds / 300)), 25, .01f);
            }

            if (xp)
            {
                foreach (var hero in controller.ActiveCampaignData.HeroHandler.Heroes)
                {
                    hero.AddXPWhileAway(seconds);
                }
            }

            if (cooldown)
            {
                foreach (AbilityDef ability in controller.ActiveCampaignData.UserData.AbilityHandler.Abilities)
                {
                    ability.AccelerateCooldown(seconds);
                }
            }

            if (eventTokens )
            {
                SpecialEvent.SpecialEventHandler activeEvent = controller.UserData.SpecialEvents.GetActiveEvent();
                // Tokens are only dropped while an event with a token is active. A calculated
                // count of zero drops nothing.
                if (activeEvent != null && activeEvent.EventToken != null)
                {
                    int tokens = activeEvent.CalculateSecondsWorthOfTokens(controller.UserData, seconds);
                    if (tokens > 0)
                    {
                        controller.GooberManager.DropEventGoobers(tokens, activeEvent.EventToken,
                            Math.Max(20, Math.Min(80, seconds / 300)), 25, .01f);
                    }
                }
            }

            return true;
        }
    }
}
