/*
 * Damages every living hero in the formation by a percentage of its maximum health each time a
 * monster dies outside a boss area. ApplyEffects stores the controller and subscribes to the
 * monster-killed event, and RemoveEffects unsubscribes. RemoveEffects reads the stored controller,
 * so it must follow ApplyEffects.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameChanges
{
    public class MonsterKillsDamageHeroes : IActiveGameChange, IEffectSource
    {
        private double damagePercent;
        private bool canKill;
        private CrusadersGameController controller;

        public MonsterKillsDamageHeroes(Dictionary<string, object> details) : base()
        {
            damagePercent = SafeRead.Double(details, "percent");
            
            // can_kill defaults to true when the key is absent.
            canKill = details.ContainsKey("can_kill") ? SafeRead.Bool(details, "can_kill") : true;

        }

        public void ApplyEffects(CrusadersGameController controller)
        {
            this.controller = controller;
            controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;
        }

        private void MonsterKilled(ActiveCampaignData e, MonsterDef def)
        {
            if (controller.ActiveCampaignData.CurrentArea.IsBossArea == false)
            {
                EffectKeyQueryParams queryParams = new EffectKeyQueryParams(controller, false, true, true, false, true);

                foreach (FormationSlot s in controller.Formation.Slots)
                {
                    // Only living heroes of the Hero type are hurt; other slot occupants are
                    // skipped.
                    if (s.HasHero && s.GetHero().Type == Hero.HeroType.Hero && s.GetHero().Alive)
                    {
                        Hero h = s.GetHero();
                        double damage = h.MaxHealth * (damagePercent / 100f);
                        // The block value from effect keys is capped at 100 percent, so the factor
                        // (1 - max/100) never goes negative.
                        double max = Math.Min(100, h.EffectKeys.GetEffectKeyValue("block_monster_killed_hero_damage", null, 0, EffectKeyCombineMode.Additive, queryParams));
                        damage = damage * (1-max/100);
                        // Example: MaxHealth 200, percent 10 and block 25 give 20 * 0.75 = 15.
                        // Ceiling rounds fractional damage up, and the cap at current Health means
                        // a hero at 12 health loses 12 and never drops below zero.
                        damage = Math.Min(h.Health, Math.Ceiling(damage));
                        // Full block leaves zero damage, so no health change and no damage text.
                        if (damage > 0)
                        {
                            h.ChangeHealthBy(-damage, true);
                            h.PopDamageText(damage);
                        }
                    }
                }
            }
        }

        public void RemoveEffects()
        {
            controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
        }
    }
}
