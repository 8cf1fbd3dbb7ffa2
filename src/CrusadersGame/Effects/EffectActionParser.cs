/*
 * Turns a comma-separated effect string into a runnable game action. Init splits the string: the
 * first field becomes the key, which GetActionType maps to an ActionType, and the remaining fields
 * are kept as raw string parameters. GetAction then switches on that type to build the action. The
 * result is one of three things: an EffectAction subclass initialized from the stored effect key
 * handler, a dedicated action class fed the parsed parameters, or a SimpleCallbackAction whose
 * delegate runs later against the game controller. Numbers are parsed in GetAction, or inside
 * those delegates when they run, so a malformed parameter throws there and not in Init.
 */
using CrusadersGame.Abilities;
using CrusadersGame.Actions;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.CardUpgrade;
using CrusadersGame.Dialogs.HeroSelector;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class EffectActionParser
    {
        /// <summary>
        /// Handler of the effect key this action belongs to. Many branches read its Parent (owner,
        /// source, default target), so those action types need Init to have been given a non-null
        /// handler.
        /// </summary>
        private EffectKeyHandler baseEffectKey;
        private ActionType action;
        /// <summary>
        /// Every comma field after the key, kept as unparsed strings. Each case in GetAction
        /// decides how many it reads and as what type, and a missing field throws
        /// IndexOutOfRangeException.
        /// </summary>
        protected string[] actionParams;
        /// <summary>
        /// Kept after parsing because the SecondsWorthOfPlay case still compares the full key to
        /// tell its variants apart.
        /// </summary>
        private string key;

        /// <summary>
        /// Leaves action at None, so GetAction returns null until Init is called.
        /// </summary>
        public EffectActionParser()
        {
        }

        public EffectActionParser(string effectString, EffectKeyHandler baseEffectKey = null)
        {
            Init(effectString, baseEffectKey);
        }

        public ActionType Action
        {
            get
            {
                return action;
            }
        }

        /// <summary>
        /// Types without a case, None included, fall through to default and give null. Several
        /// cases also return null when the parent's source or target is not the expected kind.
        /// activeCampaignData is read only by the LevelUpLoot and RandomShiny cases.
        /// </summary>
        public GameAction GetAction(ActiveCampaignData activeCampaignData)
        {
            switch (action)
            {
                case ActionType.ClicksPerSecond:
                    // These ability cases ignore actionParams entirely and take all their state
                    // from the effect key handler through GetEffectAction.
                    return GetEffectAction<ClicksPerSecondAbility>();
                case ActionType.DamageEnemies:
                    return GetEffectAction<DamageEnemiesAbility>();
                case ActionType.NextAbilityMultiplier:
                    return GetEffectAction<NextAbilityMultiplierAbility>();
                case ActionType.StackStormRider:
                    return GetEffectAction<StackStormRiderAbility>();
                case ActionType.FreezeEnemies:
                    return GetEffectAction<FreezeEnemiesAbility>();
                case ActionType.RegenPartyHealth:
                    return GetEffectAction<RegenPartyHealthAbility>();
                case ActionType.SecondsWorthOfPlay:
                    // Any key starting with "seconds_worth_of_" lands here. The third argument is
                    // false only for "seconds_worth_of_gold", and the fourth is true only for
                    // "seconds_worth_of_rewards". Parameter 0 must be an integer.
                    return new SecondsWorthOfPlayAction(int.Parse(actionParams[0]), true, key != "seconds_worth_of_gold", key == "seconds_worth_of_rewards", true);
                case ActionType.SpendGold:
                    // The parameter is a percentage turned into a fraction: "spend_gold,25" gives
                    // 0.25.
                    return new SpendGoldAction(double.Parse(actionParams[0]) / 100.0);
                case ActionType.DamageRandomEnemy:
                    // Same percentage-to-fraction conversion as SpendGold: a parameter of "50"
                    // gives 0.5.
                    return new DamageRandomEnemyAction(double.Parse(actionParams[0]) / 100.0, baseEffectKey);
                case ActionType.SwapEnemies:
                    // Both parameters are handed over as raw strings, so at least two are
                    // required.
                    return new SwapRandomEnemies(baseEffectKey, actionParams[0], actionParams[1]);
                case ActionType.DamageAndStun:
                    return new DamageAndStunAction(baseEffectKey.Parent.Controller, baseEffectKey.Parent.Source, double.Parse(actionParams[0]), double.Parse(actionParams[1]), baseEffectKey.EffectData);
                case ActionType.PushbackEnemies:
                    // The second parameter is optional: "enemies_pushback,3" passes null, while
                    // "enemies_pushback,3,5" passes 5.
                    return new PushbackEnemiesAction(int.Parse(actionParams[0]), actionParams.Length > 1 ? (int?)int.Parse(actionParams[1]) : null);
                case ActionType.ActivateUltimate:
                    return new ActivateUltimateAction(baseEffectKey.Parent.Owner);
                case ActionType.HealAllToPercent:
                    return new HealAllToPercentAction(double.Parse(actionParams[0]), baseEffectKey.Parent);
                case ActionType.SetUltimateAttack:
                    // The attack def is looked up once, when the action is built, and reaches the
                    // delegate as ad.
                    AttackDef attackDef = CrusadersGameDataSet.Instance.GetAttackDefByID(int.Parse(actionParams[0]));
                    return new SimpleCallbackAction<AttackDef>(baseEffectKey, attackDef, delegate(CrusadersGameController gameController, EffectKeyHandler ekh, AttackDef ad)
                    {
                        // Nothing happens if the parent has no owner. A required level is passed
                        // only when the parent's source is an UpgradeDef; otherwise it stays null.
                        if (ekh.Parent.Owner != null)
                        {
                            int? requiredLevel = null;
                            UpgradeDef upgradeDef = ekh.Parent.Source.GetThisAs<UpgradeDef>();
                            if (upgradeDef != null)
                            {
                                requiredLevel = upgradeDef.RequiredLevel;
                            }
                            ekh.Parent.Owner.SetNewUltimateAttack(ad, requiredLevel);
                        }
                    });
                case ActionType.GrantInstantTemporaryHP:
                case ActionType.GrantInstantTemporaryHPWithBonus:
                    {
                        // Both temporary-HP types share this callback. The delegate captures this
                        // parser and reads its action and actionParams fields when it runs, so
                        // calling Init again before the callback runs changes which branch it
                        // takes.
                        double tempHPAmount = double.Parse(actionParams[0]);
                        return new SimpleCallbackAction<double>(baseEffectKey, tempHPAmount, delegate(CrusadersGameController gameController, EffectKeyHandler ekh, double amount)
                        {
                            double bonusMult = 1.0;
                            if (action == ActionType.GrantInstantTemporaryHPWithBonus)
                            {
                                // Bonus variant only: parameter 1 is an upgrade ID, parsed at run
                                // time. That upgrade's "effect_bonuses_mult" chain, starting from
                                // 1.0, supplies the extra multiplier.
                                bonusMult = CrusadersGameDataSet.Instance.GetUpgradeDefByID(int.Parse(actionParams[1])).EffectKeys.GetEffectChainValue("effect_bonuses_mult", 1.0, new EffectKeyQueryParams(gameController, false, true, true, false, true, null));
                            }
                            foreach (FormationSlot slot in gameController.Formation.Slots)
                            {
                                // Only heroes whose Type is 0 receive the HP; empty slots are
                                // skipped.
                                if (slot.HasHero && slot.GetHero().Type == 0)
                                {
                                    // Example: a base amount of 100, a parent BonusMult of 1.5 and
                                    // a bonus multiplier of 2 grant 300 temporary HP.
                                    slot.GetHero().ActivateTemporaryHP(tempHPAmount * ekh.Parent.BonusMult * bonusMult, baseEffectKey.Parent);
                                }
                            }
                        });
                    }
                case ActionType.BooUltimate:
                    // Reads four parameters in order: one int, then three doubles.
                    return new BooUltimateAction("increase_monster_damage", baseEffectKey.Parent.Owner, int.Parse(actionParams[0]), double.Parse(actionParams[1]), double.Parse(actionParams[2]), double.Parse(actionParams[3]));
                case ActionType.StealPercentGold:
                    // The parameter is a percentage: "10" reaches the delegate as 0.1.
                    return new SimpleCallbackAction<double>(baseEffectKey, double.Parse(actionParams[0]) / 100.0, delegate(CrusadersGameController gameController, EffectKeyHandler ekh, double percent)
                    {
                        // With 5000 gold and a percent of 0.1, 500 is stolen and gold becomes
                        // 4500. Math.Max keeps gold from going below zero.
                        double stolenGold = gameController.ActiveCampaignData.Gold * percent;
                        gameController.ActiveCampaignData.SetGold(Math.Max(0.0, gameController.ActiveCampaignData.Gold - stolenGold));
                        FloatText floatText = new FloatText();
                        Monster monster = ekh.Parent.Source.GetThisAs<Monster>();
                        // The text defaults to screen centre. When the source is a Monster, it
                        // moves to the monster's global position with y reduced by 80.
                        int centerX = (int)((double)GameSettings.ScreenWidth * 0.5);
                        int centerY = (int)((double)GameSettings.ScreenHeight * 0.5);
                        if (monster != null)
                        {
                            Vector2 vector = (Vector2)monster.LocalToGlobal(default(VectorD));
                            centerX = (int)vector.x;
                            centerY = (int)vector.y - 80;
                        }
                        floatText.Play(Utils.FormatBigNumber(stolenGold, false) + " Gold Stolen", Color.red, centerX, centerY, null, gameController.GameScreen.GooberFlyLayer);
                    });
                case ActionType.LevelUpLoot:
                    {
                        // Works only when the parent's source is a BuffDef and at least one
                        // parameter is given; otherwise it returns null without a message.
                        BuffDef buffDef = baseEffectKey.Parent.Source.GetThisAs<BuffDef>();
                        if (buffDef != null && actionParams.Length > 0)
                        {
                            // If no owned hero has exactly six loot items, the message is shown
                            // and null is returned, so nothing is offered.
                            if (activeCampaignData.UserData.HeroHandler.Heroes.Count((Hero h) => h.Owned && h.Loot.Count == 6) == 0)
                            {
                                GameDialogs.Instance.ShowPrettyMessageBox("You have no Champions with full loot slots, so you can't use this item!");
                                return null;
                            }
                            int levels = int.Parse(actionParams[0]);
                            // One level reads "an additional Level"; 3 reads "an additional 3
                            // Levels".
                            string levelText = ((levels != 1) ? (levels + " Levels") : "Level");
                            // The selector's filter lists heroes with exactly six loot items, the
                            // same count the check above requires.
                            ServerSideBuffLootAction.ChooseHero chooseHero = new ServerSideBuffLootAction.ChooseHero
                            {
                                Desc = "Select a Champion with full loot slots. A random one of their items will gain an additional " + levelText + ".",
                                Filter = (Hero h) => h.Loot.Count == 6,
                                HeroDisplay = HeroSelectorItem.DisplayType.Portrait,
                                ShowLoot = true
                            };
                            // The "$hero" text is passed through literally to
                            // ServerSideBuffLootAction.
                            return new ServerSideBuffLootAction(buffDef.ID, chooseHero, buffDef.Name, "Use a " + buffDef.Name + " to gain " + levelText + " on a random piece of loot for $hero", "Level Up", CardUpgradeDialog.BGMode.Hero);
                        }
                        return null;
                    }
                case ActionType.RandomShiny:
                    {
                        BuffDef buffDef = baseEffectKey.Parent.Source.GetThisAs<BuffDef>();
                        // This check runs before the BuffDef check. The message can therefore
                        // appear even when the source is not a BuffDef. It triggers when no
                        // current loot has Gild equal to Bronze.
                        if (activeCampaignData.UserData.LootHandler.CurrentLoot.None((LootDef l) => l.Gild == Shininess.Bronze))
                        {
                            GameDialogs.Instance.ShowPrettyMessageBox("You have no non-Shiny loot, so you can't use this item!");
                            return null;
                        }
                        // Also requires at least one parameter, although no parameter is read.
                        if (buffDef != null && actionParams.Length > 0)
                        {
                            return new ServerSideBuffLootAction(buffDef.ID, null, buffDef.Name, "Use a " + buffDef.Name + " to turn one random piece of loot into its Shiny version", "Add Shiny", CardUpgradeDialog.BGMode.CardBack);
                        }
                        return null;
                    }
                case ActionType.ResetSpecializations:
                    {
                        BuffDef buffDef = baseEffectKey.Parent.Source.GetThisAs<BuffDef>();
                        if (buffDef != null)
                        {
                            return new ResetSpecializationsBuffAction(buffDef);
                        }
                        return null;
                    }
                case ActionType.SwapSlotCrusaders:
                    {
                        // Every parameter is parsed as an int here, so any non-integer throws. The
                        // two picks come from different list positions because the first is
                        // removed before the second draw. Example with [0,2,4]: a draw of 0.5
                        // gives index floor(1.5)=1, which is hero 2. That leaves [0,4], and a draw
                        // of 0.9 gives index 1, which is hero 4. Fewer than two entries returns
                        // null.
                        List<int> heroIndices = new List<int>(actionParams.Select(int.Parse));
                        if (heroIndices.Count >= 2)
                        {
                            int index = (int)Math.Floor(Utils.RandomDouble() * (double)heroIndices.Count);
                            int heroIndex = heroIndices[index];
                            heroIndices.RemoveAt(index);
                            index = (int)Math.Floor(Utils.RandomDouble() * (double)heroIndices.Count);
                            int otherHeroIndex = heroIndices[index];
                            return new SwapCrusadersAction(heroIndex, otherHeroIndex);
                        }
                        return null;
                    }
                case ActionType.AddMonsterHealth:
                    // Parameter 1 picks the target. "self" heals the parent's source if it is a
                    // Monster. Any other value is parsed at run time as a monster def ID, and
                    // every active, living monster with that ID is healed.
                    return new SimpleCallbackAction<double, string>(baseEffectKey, double.Parse(actionParams[0]), actionParams[1], delegate(CrusadersGameController gameController, EffectKeyHandler ekh, double amount, string target)
                    {
                        if (target == "self")
                        {
                            Monster monster = ekh.Parent.Source.GetThisAs<Monster>();
                            if (monster != null)
                            {
                                monster.HealMonster(amount);
                            }
                        }
                        else
                        {
                            int id = int.Parse(target);
                            foreach (Monster activeMonster in gameController.Area.ActiveMonsters)
                            {
                                if (activeMonster.Active && activeMonster.IsAlive && activeMonster.MonsterDef.ID == id)
                                {
                                    activeMonster.HealMonster(amount);
                                }
                            }
                        }
                    });
                case ActionType.DamageHeroPercent:
                    {
                        // The hero comes from the parent's default target; if that target is not a
                        // Hero, null is returned.
                        Hero hero = baseEffectKey.Parent.DefaultTarget.GetThisAs<Hero>();
                        if (hero != null)
                        {
                            return new SimpleCallbackAction<Hero, double>(baseEffectKey, hero, double.Parse(actionParams[0]) / 100.0, delegate(CrusadersGameController gameController, EffectKeyHandler ekh, Hero target, double percent)
                            {
                                // The percentage is of max health: "25" on a hero with 400
                                // MaxHealth changes health by -100.
                                double healthChange = -target.MaxHealth * percent;
                                target.ChangeHealthBy(healthChange);
                                if (target.Slot != null)
                                {
                                    // Damage text pops only when the hero currently sits in a
                                    // slot.
                                    target.Slot.PopHealthText(healthChange, FormationSlot.PopHealthType.Damage);
                                }
                            });
                        }
                        return null;
                    }
                case ActionType.CattiBrieMarkForDeath:
                    {
                        Monster monster = baseEffectKey.Parent.DefaultTarget.GetThisAs<Monster>();
                        if (monster != null)
                        {
                            return new CattiBrieMarkForDeathHandler(monster, baseEffectKey);
                        }
                        return null;
                    }
                case ActionType.AddMonsterCritChanceFromSource:
                    {
                        Hero hero = baseEffectKey.Parent.Source.GetThisAs<Hero>();
                        Monster monster = baseEffectKey.Parent.DefaultTarget.GetThisAs<Monster>();
                        if (hero != null && monster != null)
                        {
                            // The hero comes from the parent's source and the monster from its
                            // default target; both must match. The optional second parameter works
                            // as in PushbackEnemies.
                            return new AddMonsterCritChanceFromSourceHandler(hero, monster, double.Parse(actionParams[0]), actionParams.Length > 1 ? (int?)int.Parse(actionParams[1]) : null);
                        }
                        return null;
                    }
                case ActionType.ReduceEffectTimeout:
                    {
                        // Parameter 0 is the tracking source name, kept as a string. Parameter 1
                        // is the reduction in time, parsed when the action is built.
                        float timeReduction = float.Parse(actionParams[1]);
                        return new SimpleCallbackAction<string, float>(baseEffectKey, actionParams[0], timeReduction, delegate(CrusadersGameController gameController, EffectKeyHandler ekh, string trackingName, float time)
                        {
                            foreach (FormationSlot slot in gameController.Formation.Slots)
                            {
                                if (!slot.HasHero)
                                {
                                    continue;
                                }
                                Hero slotHero = slot.GetHero();
                                // For each slotted hero, every incoming tracked key registered
                                // under that source name is shortened. A time of 2.5 calls
                                // AddTimeLimitTime(-2.5).
                                foreach (EffectKey trackedKey in slotHero.IncomingTrackedEffects.GetKeysBySource(trackingName))
                                {
                                    trackedKey.AddTimeLimitTime(0f - time);
                                }
                            }
                        });
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the ability with its parameterless constructor, then hands it the stored handler,
        /// which is null if Init got none.
        /// </summary>
        private GameAction GetEffectAction<T>() where T : EffectAction, new()
        {
            T effectAction = new T();
            effectAction.Init(baseEffectKey);
            return effectAction;
        }

        /// <summary>
        /// All keys match exactly, except that anything beginning with "seconds_worth_of_" is
        /// accepted. Unknown keys return None. Note that "swap_two_crusaders" maps to SwapEnemies,
        /// while "swap_slot_crusaders" maps to SwapSlotCrusaders.
        /// </summary>
        public static ActionType GetActionType(string effectKey)
        {
            if (effectKey == "gain_gold")
            {
                return ActionType.GainGold;
            }
            if (effectKey == "spend_gold")
            {
                return ActionType.SpendGold;
            }
            // IndexOf returning 0 means the key starts with this prefix.
            if (effectKey.IndexOf("seconds_worth_of_") == 0)
            {
                return ActionType.SecondsWorthOfPlay;
            }
            if (effectKey == "instant_damage_random_enemy_for_percent_dps")
            {
                return ActionType.DamageRandomEnemy;
            }
            if (effectKey == "reset_world")
            {
                return ActionType.ResetWorld;
            }
            if (effectKey == "clicks_per_seconds")
            {
                return ActionType.ClicksPerSecond;
            }
            if (effectKey == "damage_enemies")
            {
                return ActionType.DamageEnemies;
            }
            if (effectKey == "next_ability_multiplier")
            {
                return ActionType.NextAbilityMultiplier;
            }
            if (effectKey == "stack_storm_rider")
            {
                return ActionType.StackStormRider;
            }
            if (effectKey == "freeze_enemies")
            {
                return ActionType.FreezeEnemies;
            }
            if (effectKey == "regen_party_health")
            {
                return ActionType.RegenPartyHealth;
            }
            if (effectKey == "swap_two_crusaders")
            {
                return ActionType.SwapEnemies;
            }
            if (effectKey == "damage_and_stun")
            {
                return ActionType.DamageAndStun;
            }
            if (effectKey == "enemies_pushback")
            {
                return ActionType.PushbackEnemies;
            }
            if (effectKey == "activate_ultimate")
            {
                return ActionType.ActivateUltimate;
            }
            if (effectKey == "heal_all_to_percent")
            {
                return ActionType.HealAllToPercent;
            }
            if (effectKey == "set_ultimate_attack")
            {
                return ActionType.SetUltimateAttack;
            }
            if (effectKey == "grant_all_instant_temporary_hp")
            {
                return ActionType.GrantInstantTemporaryHP;
            }
            if (effectKey == "grant_all_instant_temporary_hp_with_bonus")
            {
                return ActionType.GrantInstantTemporaryHPWithBonus;
            }
            if (effectKey == "boo_ultimate")
            {
                return ActionType.BooUltimate;
            }
            if (effectKey == "steal_gold_percent")
            {
                return ActionType.StealPercentGold;
            }
            if (effectKey == "level_up_loot")
            {
                return ActionType.LevelUpLoot;
            }
            if (effectKey == "reset_specializations")
            {
                return ActionType.ResetSpecializations;
            }
            if (effectKey == "random_shiny")
            {
                return ActionType.RandomShiny;
            }
            if (effectKey == "swap_slot_crusaders")
            {
                return ActionType.SwapSlotCrusaders;
            }
            if (effectKey == "add_monster_health")
            {
                return ActionType.AddMonsterHealth;
            }
            if (effectKey == "damage_hero_percent")
            {
                return ActionType.DamageHeroPercent;
            }
            if (effectKey == "cattibrie_mark_for_death")
            {
                return ActionType.CattiBrieMarkForDeath;
            }
            if (effectKey == "add_monster_crit_chance_from_source")
            {
                return ActionType.AddMonsterCritChanceFromSource;
            }
            if (effectKey == "reduce_effect_timeout")
            {
                return ActionType.ReduceEffectTimeout;
            }
            return ActionType.None;
        }

        /// <summary>
        /// Example: "damage_and_stun,200,3" gives key "damage_and_stun" and params ["200","3"].
        /// Nothing is trimmed, so the key must match GetActionType's strings exactly. Calling Init
        /// again replaces all state.
        /// </summary>
        public void Init(string effectString, EffectKeyHandler baseEffectKey = null)
        {
            this.baseEffectKey = baseEffectKey;
            action = ActionType.None;
            string[] parts = effectString.Split(',');
            key = parts[0];
            actionParams = parts.Skip(1).ToArray();
            action = GetActionType(key);
        }

        /// <summary>
        /// Values are implicit and None is 0, the default. Inserting a member renumbers every later
        /// one.
        /// </summary>
        public enum ActionType
        {
            None,
            ResetWorld,
            GainGold,
            ClicksPerSecond,
            DamageEnemies,
            NextAbilityMultiplier,
            StackStormRider,
            FreezeEnemies,
            RegenPartyHealth,
            SecondsWorthOfPlay,
            SpendGold,
            DamageRandomEnemy,
            SwapEnemies,
            DamageAndStun,
            PushbackEnemies,
            ActivateUltimate,
            HealAllToPercent,
            SetUltimateAttack,
            GrantInstantTemporaryHP,
            GrantInstantTemporaryHPWithBonus,
            BooUltimate,
            StealPercentGold,
            LevelUpLoot,
            ResetSpecializations,
            RandomShiny,
            SwapSlotCrusaders,
            AddMonsterHealth,
            DamageHeroPercent,
            CattiBrieMarkForDeath,
            AddMonsterCritChanceFromSource,
            ReduceEffectTimeout
        }
    }
}
