/*
 * Builds the data behind one tooltip panel: a single mutable object whose fields are filled by
 * whichever BuildFrom overload matches the thing being hovered (buff, upgrade, achievement, hero
 * level-up, attack, adventure, familiar, special event or free text). Each overload writes only
 * the fields it needs and leaves the rest as they were. A reused instance can therefore carry
 * values over from an earlier build unless an overload clears them. The stored controller supplies
 * user and campaign data for cost, level and effect lookups. A few setters let callers patch the
 * time, effect and reset flag after a build.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    /// <summary>
    /// Plain holder for tooltip content; the getters expose whatever the last BuildFrom or setter
    /// call left in each field.
    /// </summary>
    public class ToolTipData
    {
        // Info
        private string name;
        private string description;

        // Adventure info
        private string adventureStartCost;

        // Stat info
        private string bigDescription;

        // Crusader Info
        private string heroProperties;

        // Item and Buff & Formation Info
        private string effect;

        // Attack Info
        private string attackName;
        private string attackDescription;
        private string attackDamage;
        private string attackCooldown;

        // Shared Item Cost Info
        private Rarity? itemRarity;
        /// <summary>
        /// These are nullable so that a value that was never set can be told apart from a real zero
        /// or false.
        /// </summary>
        private double? cost;
        private double? gemCost;
        private bool? costMet;
        private int? requiredLevel;
        private bool? requiredLevelMet;    

        // Buff Info
        private int? buffTimeRemaining;
        private bool? keepBuffOnReset;
        private bool isInventoryBuff;

        // Achievement Info
        private double? userAmount;
        private double? requiredAmount;

        // Chest card info
        private bool isCard;
        private string currentLevelDescription;
        private string nextLevelDescription;
        private int? maxLevel;
        private int? requiredMaxAreaCompleted;
        private bool? requiredMaxAreaCompletedMet;
        private double? idolCost;
        private bool? idolCostMet;

        private int? minHeight;
        private int? minWidth;

        private string overrideFont;
        private int? fixedBoxWidth;

        // Icon Item List Info
        private string itemListTitle;
        private List<string> itemListIcons;
        private List<string> itemListDescs;

        // Specialization Info
        private List<string> names;
        private List<string> descriptions;
        private bool? specialization;
        private int? unlockLevel;
        private bool? unlockLevelMet;

        private CrusadersGameController controller;
        private ChestCardDef cardDef;
        private double? enchantLevel;

        /// <summary>
        /// Every BuildFrom that reads user or campaign data goes through this controller, so it
        /// must be a live game controller.
        /// </summary>
        public ToolTipData(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public string Name { get { return name; } }
        public string Description { get { return description; } set { description = value; } }

        public string AdventureStartCost { get { return adventureStartCost; } }

        public string BigDescription { get { return bigDescription; } }

        public string HeroProperties { get { return heroProperties; } }

        public string Effect { get { return effect; } set { effect = value; } }

        public string AttackName { get { return attackName; } }
        public string AttackDescription { get { return attackDescription; } }
        public string AttackDamage { get { return attackDamage; } }
        public string AttackCooldown { get { return attackCooldown; } }
        
        public Rarity? ItemRarity { get { return itemRarity; } }
        public double? Cost { get { return cost; } }
        public double? GemCost { get { return gemCost; } }
        public bool? CostMet { get { return costMet; } }
        public int? RequiredLevel { get { return requiredLevel; } }
        public bool? RequiredLevelMet { get { return requiredLevelMet; } }

        public int? BuffTimeRemaining { get { return buffTimeRemaining; } set { buffTimeRemaining = value; } }
        public bool? KeepBuffOnReset { get { return keepBuffOnReset; } set { keepBuffOnReset = value; } }
        public bool IsInventoryBuff { get { return isInventoryBuff; } }

        public double? UserAmount { get { return userAmount; } }
        public double? RequiredAmount { get { return requiredAmount; } }

        public bool IsCard { get { return isCard; } }
        public string CurrentLevelDescription { get { return currentLevelDescription; } }
        public string NextLevelDescription { get { return nextLevelDescription; } }
        public int? MaxLevel { get { return maxLevel; } }
        public int? RequiredMaxAreaCompleted { get { return requiredMaxAreaCompleted; } }
        public bool? RequiredMaxAreaCompletedMet { get { return requiredMaxAreaCompletedMet; } }
        public double? IdolCost { get { return idolCost; } }
        public bool? IdolCostMet { get { return idolCostMet; } }

        public int? MinHeight { get { return minHeight; } }
        public int? MinWidth { get { return minWidth; } }

        public string OverrideFont { get { return overrideFont; } }
        public int? FixedBoxWidth { get { return fixedBoxWidth; } }

        public string ItemListTitle { get { return itemListTitle; } }
        public List<string> ItemListIcons { get { return itemListIcons; } }
        public List<string> ItemListDescs { get { return itemListDescs; } }

        public List<string> Names { get { return names; } }
        public List<string> Descriptions { get { return descriptions; } }
        public bool? Specialization { get { return specialization; } }
        public int? UnlockLevel { get { return unlockLevel; } }
        public bool? UnlockLevelMet { get { return unlockLevelMet; } }

        public double? EnchantLevel { get { return enchantLevel; } }

        public ChestCardDef CardDef { get { return cardDef; } }

        #region From Methods
        /// <summary>
        /// Marks the tooltip as a card and keeps the given definition as it is.
        /// </summary>
        public void InitCard(ChestCardDef cardDef)
        {
            isCard = true;
            this.cardDef = cardDef;
        }
        /// <summary>
        /// Resolves the card definition against the active campaign data at the time of the call,
        /// so the result follows the current campaign.
        /// </summary>
        public void InitCard(IChestCardSource cardSource)
        {
            isCard = true;
            cardDef = cardSource.GetChestCardDef(controller.ActiveCampaignData);
        }

        /// <summary>
        /// Sets only the name and description; every other field keeps its previous value.
        /// </summary>
        public void BuildFrom(string name, string description, Hero hero)
        {
            this.name = name;
            this.description = description;
        }

        /// <summary>
        /// Free-text tooltip. A minimum height of 0 lets the box shrink to fit the text, and
        /// minWidth stays null unless a width is given.
        /// </summary>
        public void BuildFromDescription(string bigDescription, string overrideFont = null, int? minWidth = null)
        {
            this.bigDescription = bigDescription;
            this.overrideFont = overrideFont;
            this.minWidth = minWidth;
            minHeight = 0;
        }

        /// <summary>
        /// Parses a newline-separated list. The first line becomes the title, and each later line
        /// is "icon|text". For example, "Rewards\n12|Gold\nstar|Gems" gives the title "Rewards",
        /// the icons [name of graphic 12, "star"] and the descriptions ["Gold", "Gems"].
        /// </summary>
        public void BuildFromItemListDescription(string embeddedDescription, int? minWidth = null)
        {
            this.minWidth = minWidth;
            minHeight = 0;
           
            // Fresh lists on every call, so items from an earlier build never mix in.
            itemListIcons = new List<string>();
            itemListDescs = new List<string>();

            itemListTitle = null;

            string[] embeddedDescs = embeddedDescription.Split('\n');

            foreach (string desc in embeddedDescs)
            {
                // Only the first line is taken as the title, even when it is empty, because an
                // empty string is not null.
                if (itemListTitle == null)
                {
                    itemListTitle = desc;
                    continue;
                }

                // A line without '|' throws at embeddedDesc[1]. Because the icon is added only
                // after the text has been read, a bad line adds to neither list, and the two lists
                // stay the same length.
                string[] embeddedDesc = desc.Split('|');
                try
                {
                    string icon = embeddedDesc[0];
                    int possibleGraphicDefID = 0;
                    // A failed parse leaves the value at 0, so non-numeric icons (and a literal
                    // "0") are kept as plain names.
                    int.TryParse(icon, out possibleGraphicDefID);

                    if (possibleGraphicDefID != 0)
                    {
                        // A non-zero number is read as a graphic definition ID and replaced with
                        // that graphic's name.
                        icon = UnityGameEngine.Display.GraphicFactory.Instance.GetGraphicDefByID(possibleGraphicDefID).Name;
                    }

                    string text = embeddedDesc[1];
                    itemListIcons.Add(icon);

                    itemListDescs.Add(text);
                }
                catch (Exception)
                {
                    Debug.LogError("Error: Icon embedded list tooltip could not parse the given description.");
                }
            }
        }

        /// <summary>
        /// The loot goes through an InitCard overload, so the tooltip is marked as a card before
        /// the enchant level is stored.
        /// </summary>
        public void BuildFrom(LootDef lootDef)
        {
            InitCard(lootDef);
            enchantLevel = lootDef.Enchant;
        }

        public void BuildFrom(AchievementDef achievementDef)
        {
            name = achievementDef.Name;
            description = achievementDef.Description;
            // The user's current progress and the required amount are stored side by side so the
            // view can compare them.
            userAmount = controller.UserData.AchievementHandler.GetUserAchievementValue(achievementDef.ID);
            requiredAmount = achievementDef.RequiredAchievementValue;
            effect = achievementDef.GetEffectDescription(controller);
        }

        /// <summary>
        /// isActive chooses which time is shown. An active buff shows its remaining time, cut to
        /// whole seconds by the int cast. An inventory buff shows its full duration and is flagged
        /// with isInventoryBuff.
        /// </summary>
        public void BuildFrom(BuffDef buffDef, bool isCard = false, bool isActive = true)
        {
            if (isCard)
            {
                InitCard(buffDef);
            }

            name = buffDef.Name;
            description = buffDef.Description;
            buffTimeRemaining = isActive ? (int)buffDef.RemainingTime : buffDef.Duration;
            itemRarity = buffDef.RarityValue;
            isInventoryBuff = !isActive;

            // Inventory buffs always show their effect. An active buff that cannot be used in the
            // current campaign shows the "cannot use" text instead.
            if (buffDef.CanUse(controller.ActiveCampaignData) || !isActive)
            {
                effect = buffDef.GetEffectDescription(controller);
            } else
            {
                effect = CrusadersGameDataSet.Instance.GetTextDefineByKey("active_buff_tooltip_cannot_use");
            }
        }

        public void BuildFrom(UpgradeDef upgradeDef, double gold, Hero hero = null)
        {
            // names and descriptions are only ever created together in the list overload, so when
            // names is non-null, descriptions is too. Clearing them removes specialization output
            // left from an earlier multi-upgrade build.
            if (names != null)
            {
                names.Clear();
                descriptions.Clear();
                specialization = null;
                unlockLevel = null;
            }

            name = upgradeDef.Name;
            description = upgradeDef.Description;
            requiredLevel = upgradeDef.RequiredLevel;
            // Without a hero, requiredLevelMet is not touched and keeps any earlier value.
            if (hero != null)
            {
                requiredLevelMet = upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData);
            }

            effect = upgradeDef.EffectDef.GetEffectDescription(controller, upgradeDef);
        }

        /// <summary>
        /// Expects at least one upgrade, because index 0 is read on both paths. A single upgrade is
        /// shown as a normal upgrade. Two or more are shown as a choice of specializations.
        /// </summary>
        public void BuildFrom(List<UpgradeDef> upgradeDefs, double gold, Hero hero = null, int? fixedWidth=null)
        {
            fixedBoxWidth = fixedWidth;

            if (upgradeDefs.Count == 1)
            {
                BuildFrom(upgradeDefs[0], gold, hero);
                // For a single upgrade, the required level is moved into the unlock fields and the
                // required fields are nulled, so the level is reported as an unlock level rather
                // than a purchase requirement.
                unlockLevel = requiredLevel;
                unlockLevelMet = requiredLevelMet;
                requiredLevel = null;
                requiredLevelMet = null;
                return;
            }

            // Specialization mode blanks the single-upgrade text so only the per-option names and
            // descriptions are shown.
            name = null;
            description = null;
            effect = null;
            requiredLevel = null; 
            requiredLevelMet = false;
            specialization = true;
            // The unlock level of the whole group is taken from the first upgrade only.
            unlockLevel = upgradeDefs[0].RequiredLevel;
            if(hero != null)
            {
                unlockLevelMet = upgradeDefs[0].MeetsRequiredLevel(controller.ActiveCampaignData);
            }

            if(names == null)
            {
                names = new List<string>();
            } else
            {
                names.Clear();
            }

            if (descriptions == null)
            {
                descriptions = new List<string>();
            }
            else
            {
                descriptions.Clear();
            }

            // names[i] and descriptions[i] come from the same upgrade, so the indexes line up.
            foreach (UpgradeDef upgradeDef in upgradeDefs)
            {
                names.Add(upgradeDef.SpecializationName);
                descriptions.Add(upgradeDef.SpecializationDescription);
            }
        }

        /// <summary>
        /// Builds one "label: value" line for each stat the level-up raises. Stats with no positive
        /// increase are left out, and each included line ends with a newline.
        /// </summary>
        public void BuildFrom(Hero hero, LevelUpProperties levelUpProperties)
        {
            name = hero.Def.Name;

            heroProperties 
                = levelUpProperties.ClickDamageIncrease > 0 ? CrusadersGameDataSet.Instance.GetTextDefineByKey("formation_click_dmg_increase") + ": " + levelUpProperties.ClickDamageIncrease.FormatBigNumber(false) + "\n" : string.Empty;
            heroProperties += levelUpProperties.DPSIncrease > 0 ? CrusadersGameDataSet.Instance.GetTextDefineByKey("formation_dps_increase") + ": " + levelUpProperties.DPSIncrease.FormatBigNumber(false) + "\n" : string.Empty;
            heroProperties += levelUpProperties.BaseClickDamageIncrease > 0 ? CrusadersGameDataSet.Instance.GetTextDefineByKey("base_click_dmg_increase") + ": " + levelUpProperties.BaseClickDamageIncrease.FormatBigNumber(false) + "\n" : string.Empty;
            heroProperties += levelUpProperties.BaseDPSIncrease > 0 ? CrusadersGameDataSet.Instance.GetTextDefineByKey("base_dps_increase") + ": " + levelUpProperties.BaseDPSIncrease.FormatBigNumber(false) + "\n" : string.Empty;
            heroProperties += levelUpProperties.HPIncrease > 0 ? CrusadersGameDataSet.Instance.GetTextDefineByKey("hp_increase") + ": " + levelUpProperties.HPIncrease.FormatBigNumber(false) + "\n" : string.Empty;

            // The description is replaced by the three buy-modifier hints, so any earlier
            // description is lost.
            description
                = CrusadersGameDataSet.Instance.GetTextDefineByKey("shift_click_buy") + "\n"
                + CrusadersGameDataSet.Instance.GetTextDefineByKey("shift_ctrl_buy") + "\n"
                + CrusadersGameDataSet.Instance.GetTextDefineByKey("ctrl_buy");
        }

        public void BuildFrom(AbilityDef abilityDef, Hero hero = null)
        {
            name = abilityDef.Name;
            description = abilityDef.Description;
            
            // The effect text is the ability description, then a blank line, then the duration
            // line and the cooldown line.
            effect = controller.UserData.AbilityHandler.GetAbilityDescription(controller, abilityDef, hero, false);
            effect += "\n\n" + CrusadersGameDataSet.Instance.GetTextDefineByKey("duration_word") + ": " + controller.UserData.AbilityHandler.GetDurationText(abilityDef);
            effect += "\n" + CrusadersGameDataSet.Instance.GetTextDefineByKey("cooldown_word") + ": " + controller.UserData.AbilityHandler.GetCooldownString(abilityDef);
        }

        /// <summary>
        /// Fills the attack fields and an effect text taken from the attack's long description,
        /// resolved for this hero.
        /// </summary>
        public void BuildFrom(Hero hero, AttackDef attack)
        {
            attackName = attack.Name;
            attackDescription = hero.Def.Name + "'s Ultimate Attack";
            EffectDescription eD = new EffectDescription(controller, hero);
            eD.InitFromDescriptionString(attack.LongDescription);
            effect = eD.GetDescription();

            // This local shadows the attackDamage field and is copied into it at the end.
            string attackDamage = string.Empty;
            string attackDamageSuffix = string.Empty;
            // Damage is shown unless the animation data has no_damage_display set to true. When it
            // is hidden, the damage text and suffix both stay empty.
            if (!attack.AnimationInfo.AllData.ContainsKey("no_damage_display") || !attack.AnimationInfo.AllData.Bool("no_damage_display"))
            {
                attackDamageSuffix = " Damage";
                string toolTipAttackDamageFormat = "{0}";
                // The first number is the main attack alone, computed as if the hero were fielded
                // and hitting a single target.
                attackDamage = string.Format(toolTipAttackDamageFormat, hero.AttackDamage(attack, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly).FormatBigNumber(true));
                AttackDef subAttackDef = attack.ChainedAttackDef;
                // Each chained attack adds "+N" and switches the suffix to the shorter " Dmg". For
                // example, a main hit of 100 with one chained hit of 20 gives "100+20 Dmg"
                // (numbers as formatted), while no chain gives "100 Damage".
                while(subAttackDef != null)
                {
                    attackDamageSuffix = " Dmg";
                    attackDamage += "+" + string.Format(toolTipAttackDamageFormat, hero.AttackDamage(subAttackDef, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly).FormatBigNumber(true));
                    subAttackDef = subAttackDef.ChainedAttackDef;
                }
            }

            double attackDamageNumber = hero.AttackDamage(attack, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.IncludeChainedAttacks);

            attackDamage += attackDamageSuffix;
            // Up to two decimals with trailing zeros dropped: 2.5 gives "2.5s Cooldown", 3 gives
            // "3s Cooldown" and 1.234 gives "1.23s Cooldown".
            string formattedCooldown = string.Format("{0:0.##}s Cooldown", attack.CooldownTime);
            this.attackDamage = attackDamage;
            attackCooldown = formattedCooldown;
        }

        public void BuildFrom(AdventureDef AdventureDef, bool showCost = false, bool showFreeplayCost = false)
        {
            name = AdventureDef.Name;
            description = AdventureDef.Description;
            
            if (showCost)
            {
                adventureStartCost = AdventureDef.RequirementsText;
            }

            // Needs AdventureDef.EventID to have a value, because .Value is read.
            if (showFreeplayCost)
            {
                SpecialEvent.SpecialEventHandler specialEvent = UserData.Instance.SpecialEvents.GetEvent(AdventureDef.EventID.Value);
                if (specialEvent != null)
                {
                    // The newline is added only when the regular cost text was written first.
                    // Without showCost, the text is appended to whatever adventureStartCost
                    // already held.
                    adventureStartCost += (showCost ? "\n" : string.Empty) + specialEvent.FreeplayCostDescription;
                }
            }
        }

        public void BuildFrom(FamiliarDef familiarDef)
        {
            name = familiarDef.Name;
            description = familiarDef.Description;

            // A gem cost is shown only for familiars that are not owned and have a positive cost.
            if (!familiarDef.Owned && familiarDef.GemCost > 0)
            {
                gemCost = familiarDef.GemCost;
                // The comparison is strict, so a balance exactly equal to the cost leaves costMet
                // false.
                costMet = controller.UserData.RedRubies > gemCost;
            }
        }

        public void BuildFrom(SpecialEvent.SpecialEventHandler specialEvent, CrusadersGame.Defs.HeroDef hero, bool onNotification = false)
        {
            // The event effects are resolved against the live hero instance, so the text reflects
            // that hero's current state.
            Hero heroInstance = controller.ActiveCampaignData.HeroHandler.GetHeroByID(hero.ID);
            EffectDescription eD = new EffectDescription(controller, heroInstance);
            List<string> heroSpecificOverrides = specialEvent.EffectsByCrusader.ContainsKey(hero.ID) ? specialEvent.EffectsByCrusader[hero.ID] : null;

            // Without buff info, the title falls back to "Weekend Promo" and no buff time is set.
            name = specialEvent.BuffInfo != null ? specialEvent.BuffInfo.Title : "Weekend Promo";
            BuffDef buffDef = specialEvent.BuffInfo != null ? UserData.Instance.BuffHandler.GetActiveBuff(specialEvent.BuffInfo.BuffID.Value) : null;
            if(buffDef != null)
            {
                buffTimeRemaining = (int)(buffDef.RemainingTime);
            }

            description = onNotification ? "See the notification at the top for more details about the " + name + "." : string.Empty;
            effect = string.Empty;
            if (heroSpecificOverrides != null)
            {
                // A single EffectDescription is re-initialized for each override string, and the
                // results are joined with no separator.
                foreach(string th in heroSpecificOverrides)
                {                   
                    eD.InitFromEffectString(th);
                    effect += eD.GetDescription();
                }
            }            
        }
        #endregion
    }
}
