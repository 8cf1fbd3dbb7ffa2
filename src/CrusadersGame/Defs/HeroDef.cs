/*
 * Holds one hero's static definition, filled from a string-keyed dictionary by ReadData, and
 * derives level-scaled numbers from it. Cost and health at a level come from GetCurveValue, which
 * compounds a base value through sorted per-level multipliers, while damage is linear in level.
 * ReadData fills plain fields, then tags, then the character sheet (whose gender reads the tags),
 * then curves, and ends by adding seat-derived tags. The attack and neighbouring heroes are looked
 * up on demand in CrusadersGameDataSet.Instance, and GetChestCardDef builds the card shown when
 * the hero is unlocked.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class HeroDef : UnityGameEngine.Data.DataDef
    {
        public const int EXP_MULT_AMOUNT = 100;
        public const int EXP_INTERVAL = 300;
        public const float DPSCO = 0.0188f;
        public const float LEVEL_COST = 1.07f;
        public const float HPCO = 0.001f;
        public const float HPCOEF = 5f;
        public const double HP_PER_LEVEL = 1;

        public HeroDef() : base(null)
        {
        }

        /// <summary>
        /// A null dictionary leaves every field at its default; otherwise ReadData overlays only
        /// the keys present.
        /// </summary>
        public HeroDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
                this.ReadData(data);
        }

        #region Fields

        public int Graphic = 0;
        public int GraphicLarge = 0;
        public int HDGraphicFront = 0;
        public int PortraitGraphic = 0;
        public int CardGraphic = 0;
        public double BaseCost = 0;
        public double BaseClickDamage = 0;
        public double BaseHealth = 0;
        public double BaseDamage = 0;

        private CharacterSheetDetails characterDetails;

        public int? CompanionGraphicId = null;
        public int BaseAttackID = 0;
        private AttackDef baseAttack = null;

        public AnimationSequencesDef AnimationFrames = new AnimationSequencesDef();
        public int PortraitOffsetY = 0;
        public List<EffectDef> PermanentEffects = null;

        /// <summary>
        /// Stays -1 until seat_id is read; GenerateAutomaticTags derives row tags from it and
        /// GetChestCardDef groups heroes by it.
        /// </summary>
        public int SeatID = -1;
        public string Description = "FIELD DEPRICATED";
        public string Name = string.Empty;
        public int EyeHeight = 115;
        public UnityEngine.Vector2 PortraitCenterOffset = new UnityEngine.Vector2(82, 63);
        public List<int> PainSounds = new List<int>();
        /// <summary>
        /// Each curve maps a starting level to a per-level multiplier, consumed by GetCurveValue.
        /// ReadData fills the cost and health curves; damage uses no curve.
        /// </summary>
        private Dictionary<int, double> CostCurves = new Dictionary<int, double>();
        private Dictionary<int, double> DamageCurves = new Dictionary<int, double>();
        private Dictionary<int, double> HealthCurves = new Dictionary<int, double>();

        public string HeroType = "human";
        public string SoundType = "human";

        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public Dictionary<string, object> DefaultGraphics = new Dictionary<string, object>();

        public bool IsAnimal = false;
        public bool NeutralType = false;

        public DamageType HeroDamage = DamageType.DPS;
        #endregion

        #region Methods

        public CharacterSheetDetails CharacterDetails { get { return characterDetails; } }

        public double GetLevelUpCost(int level)
        {
            return GetCurveValue(CostCurves, level, BaseCost);
        }

        /// <summary>
        /// Linear in level: level 10 with BaseDamage 4 gives 40, with no curve applied.
        /// </summary>
        public double GetDamageAtLevel(int level)
        {
            return level * BaseDamage;
        }

        public double GetHealthAtLevel(int level)
        {
            return GetCurveValue(HealthCurves, level, BaseHealth);
        }

        /// <summary>
        /// Compounds baseValue level by level. Each breakpoint at or below index applies its
        /// multiplier once per level, from that breakpoint up to the next breakpoint, or up to
        /// index for the last one reached. Breakpoints are sorted first because dictionary key
        /// order is not guaranteed. Example with base 10 and curve {1: 1.07, 100: 1.1} at index
        /// 150: 10 × 1.07^99 × 1.1^50. An empty curve, or an index below the first breakpoint,
        /// returns baseValue unchanged.
        /// </summary>
        public double GetCurveValue(Dictionary<int, double> curve, int index, double baseValue)
        {
            List<int> breakpoints = new List<int>(curve.Keys);
            breakpoints.Sort();

            double output = baseValue;
            for (int i = 0; i < breakpoints.Count; i++)
            {
                // Because the keys are sorted, every later breakpoint is also past index, so the
                // loop can stop here.
                if (breakpoints[i] > index) break;

                double multiplier = curve[breakpoints[i]];

                // The span is the full gap to the next breakpoint when index lies beyond it,
                // otherwise the levels from this breakpoint to index. An index equal to the
                // breakpoint gives 0 and a factor of 1. At index 100 in the example, breakpoint 1
                // gets n = 99 and breakpoint 100 gets n = 0.
                int n = (i != breakpoints.Count - 1 && index > breakpoints[i + 1]) ? breakpoints[i + 1] - breakpoints[i] : index - breakpoints[i];

                //run pow for new curve for level up to index
                output *= Math.Pow(multiplier, n);
            }
            return output;
        }

        /// <summary>
        /// Resolved from the data set on first read and cached. While BaseAttackID is 0 or below,
        /// or the lookup yields null, the field stays null and the lookup is retried on the next
        /// read.
        /// </summary>
        public AttackDef BaseAttack
        {
            get
            {
                if (this.baseAttack == null)
                {
                    if (this.BaseAttackID > 0)
                    {
                        this.baseAttack = CrusadersGameDataSet.Instance.GetAttackDefByID(this.BaseAttackID);
                    }
                }
                return this.baseAttack;
            }
        }

        /// <summary>
        /// Only DPS heroes report base DPS and click heroes get 0; GetBaseClickDamageAtLevel does
        /// the reverse.
        /// </summary>
        public double GetBaseDPSAtLevel(int level)
        {
            if (HeroDamage != DamageType.DPS)
                return 0;
            return GetDamageAtLevel(level);
        }

        public double GetBaseClickDamageAtLevel(int level)
        {
            if (HeroDamage != DamageType.CLK)
                return 0;

            return BaseClickDamage * level;
        }

        public HashSet<string> Tags = new HashSet<string>();

        public bool HasTag(string tag)
        {
            return Tags.Contains(tag);
        }

        /// <summary>
        /// Adds seat-derived tags to whatever Tags already holds. Even seats get bottom_row and odd
        /// seats get top_row. Seats 3, 7, 11 and so on add every_second_top_row, and seats 1, 5, 9
        /// and so on add every_other_top_row. Because the C# remainder keeps the sign, the default
        /// SeatID of -1 gets top_row and every_second_top_row.
        /// </summary>
        private void GenerateAutomaticTags()
        {
            Tags.Add(SeatID % 2 == 0 ? "bottom_row" : "top_row");
            if ((SeatID - 3) % 4 == 0)
            {
                Tags.Add("every_second_top_row");
            }
            if ((SeatID - 1) % 4 == 0)
            {
                Tags.Add("every_other_top_row");
            }
        }

        /// <summary>
        /// Evaluates the expression against this hero's Tags through TagParser, passing defaultVal
        /// on unchanged.
        /// </summary>
        public bool ParseTagExpression(string tagExpression, bool defaultVal = false)
        {
            return TagParser.Parse(tagExpression, this.Tags, defaultVal);
        }

        /// <summary>
        /// These checks read tags only; the character sheet's Gender string is itself derived from
        /// IsMale.
        /// </summary>
        public bool IsMale { get { return HasTag("male"); } }
        public bool IsFemale { get { return HasTag("female"); } }
        public bool IsHuman { get { return HasTag("human"); } }

        /// <summary>
        /// Returns whatever def the data set holds for ID − 1 (NextHero uses ID + 1); seat and
        /// order are not checked.
        /// </summary>
        public HeroDef PreviousHero
        {
            get
            {
                return CrusadersGameDataSet.Instance.GetHeroDefByID(ID - 1);
            }
        }

        public HeroDef NextHero
        {
            get
            {
                return CrusadersGameDataSet.Instance.GetHeroDefByID(ID + 1);
            }
        }

        /// <summary>
        /// Each top-level key is optional, and a missing key keeps the field's current value. Order
        /// matters here. graphic_id is read before the properties block so the graphic fallbacks
        /// use the new value. Tags are replaced before the character sheet is read so Gender sees
        /// them. Automatic tags are added last so replacing Tags does not drop them.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
                this.ID = data.Int("id");
            if (data.ContainsKey("name"))
                this.Name = data.GetString("name");
            if (data.ContainsKey("base_cost"))
                this.BaseCost = data.Double("base_cost");
            if (data.ContainsKey("graphic_id"))
                this.Graphic = data.Int("graphic_id");
            if (data.ContainsKey("seat_id"))
                this.SeatID = data.Int("seat_id");
            if (data.ContainsKey("properties"))
                this.Properties = data.DictStrObj("properties");

            // Cleared on every read, so a def read again without pain_sounds ends up with none.
            PainSounds.Clear();
            // Runs against the current dictionary, which starts empty, so the graphic fallbacks
            // below apply even when no properties key was given.
            if (Properties != null)
            {
                if (Properties.ContainsKey("companion_graphic_id"))
                    CompanionGraphicId = Properties.Int("companion_graphic_id");

                // The large graphic always mirrors Graphic; the card graphic does too unless
                // card_graphic overrides it.
                this.GraphicLarge = Graphic;
                if (Properties.ContainsKey("card_graphic"))
                    CardGraphic = Properties.Int("card_graphic");
                else
                    CardGraphic = Graphic;
                if (Properties.ContainsKey("eye_height"))
                    this.EyeHeight = Properties.Int("eye_height");

                if (Properties.ContainsKey("portrait_center_offset"))
                {
                    List<int> offset = Properties.ListInt("portrait_center_offset");
                    // Needs at least two entries, read as x then y.
                    this.PortraitCenterOffset = new Vector2(offset[0], offset[1]);
                }

                if (Properties.ContainsKey("pain_sounds"))
                {
                    this.PainSounds = Properties.ListInt("pain_sounds");
                }

                if (Properties.ContainsKey("animation_frames"))
                {
                    this.AnimationFrames.ReadData(Properties.DictStrInt("animation_frames"));
                }

                if (Properties.ContainsKey("permanent_effects"))
                {
                    // Only a list value is parsed, each entry becoming one EffectDef in order. Any
                    // other shape leaves PermanentEffects as it was, which is null on a fresh def.
                    if (Properties["permanent_effects"] is List<object>)
                    {
                        this.PermanentEffects = new List<EffectDef>();
                        List<object> effectLists = (List<object>)this.Properties["permanent_effects"];
                        foreach (object effectObj in effectLists)
                        {
                            var effect = EffectDef.GetEffectDefFromJSONObject(effectObj);
                            this.PermanentEffects.Add(effect);
                        }
                    }
                }
            }

            if (data.ContainsKey("base_attack_id"))
                this.BaseAttackID = data.Int("base_attack_id");

            if (data.ContainsKey("base_health"))
                this.BaseHealth = data.Double("base_health");
            if (data.ContainsKey("base_damage"))
                this.BaseDamage = data.Double("base_damage");

            if (data.ContainsKey("portrait_graphic_id"))
                this.PortraitGraphic = data.Int("portrait_graphic_id");

            if (data.ContainsKey("tags"))
            {
                // Replaces the set outright, so tags from an earlier read are discarded.
                this.Tags = new HashSet<string>(data.ListString("tags"));
            }

            if (data.ContainsKey("character_sheet_details"))
            {
                this.characterDetails = new CharacterSheetDetails(data.DictStrObj("character_sheet_details"));
                // Any hero without the male tag is labelled Female.
                this.characterDetails.Gender = IsMale ? "Male" : "Female";
            }

            // A new dictionary replaces any earlier curve instead of merging with it; keys are
            // starting levels and values are per-level multipliers.
            if (data.ContainsKey("cost_curves"))
            {
                this.CostCurves = new Dictionary<int, double>();
                Dictionary<int, object> curves = data.DictIntObj("cost_curves");
                foreach (var keyValue in curves)
                {
                    CostCurves.Add(keyValue.Key, Convert.ToDouble(keyValue.Value));
                }
            }

            if (data.ContainsKey("health_curves"))
            {
                this.HealthCurves = new Dictionary<int, double>();
                Dictionary<int, object> curves = data.DictIntObj("health_curves");
                foreach (var keyValue in curves)
                {
                    HealthCurves.Add(keyValue.Key, keyValue.Value.GetDouble());
                }
            }

            GenerateAutomaticTags();
        }

        //Makes a shallow copy
        public HeroDef Copy()
        {
            // Carries over only the listed fields. Base health, damage and attack ID, the curves,
            // the character sheet, effects, animation frames, pain sounds and the other graphics
            // keep their defaults. With an empty cost curve, the copy prices every level at
            // BaseCost. Tags get a fresh set, so tag edits on the copy do not reach the original.
            HeroDef copy = new HeroDef()
            {
                ID = this.ID,
                Name = this.Name,
                Description = this.Description,
                Graphic = this.Graphic,
                BaseCost = this.BaseCost,
                BaseClickDamage = this.BaseClickDamage,
                SeatID = this.SeatID,
                HeroType = this.HeroType,
                PortraitOffsetY = this.PortraitOffsetY,
                SoundType = this.SoundType,
                Properties = Utils.CopyObject(this.Properties),
                DefaultGraphics = Utils.CopyObject(this.DefaultGraphics),
                Tags = new HashSet<string>(this.Tags),
                CompanionGraphicId = this.CompanionGraphicId,
            };
            return copy;
        }

        public ChestCardDef GetChestCardDef(ActiveCampaignData activeCampaign)
        {
            // Other heroes in the same seat, excluding this one by ID, are listed as swap
            // partners.
            var heroesInSeat = activeCampaign.HeroHandler.GetHeroesBySeatID(this.SeatID).Where(hero => hero.Def.ID != this.ID);
            var heroesString = heroesInSeat.Select(h => h.Def.Name).ToArray();

            // Empty when no other hero shares the seat; otherwise GetListString joins the names in
            // And style after a blank line.
            string swapText = heroesString.Length > 0 ? "\n\n(Swaps with: " + CrusadersUtils.GetListString(heroesString, CrusadersUtils.ListType.And) + ")" : string.Empty;

            // characterDetails is a struct, so without a character_sheet_details key its strings
            // are null and concatenate as empty text.
            return new ChestCardDef()
            {
                CardName = "Unlocked\n" + this.Name,
                CardDescription = characterDetails.Alignment + " " + characterDetails.Race + " " + characterDetails.Class + swapText,
                CardEffectDefs = new List<Pair<EffectDef, Effects.EffectKeyLevelingParam?>>(),
                CardEffectSource = null,
                CardGraphic = this.CardGraphic,
                CardDuration = 0,
                CardRarity = Rarity.Epic,
                ChestCardType = CardType.Hero,
                CardHeroID = this.ID,
                CardLootAction = string.Empty,
                CardShininess = Shininess.Bronze,
            };
        }

        #endregion
        #region CharacterSheetDetails

        public enum DamageType { CLK, DPS };

        /// <summary>
        /// A value type: CharacterDetails returns a copy, so changing a field on that copy does not
        /// change the hero.
        /// </summary>
        public struct CharacterSheetDetails
        {
            public string Class;            //AKA Job | Calling | Occupation
            public int Age;                 //AKA Years
            public string Race;             //AKA Species
            public int Str;
            public int Int;
            public int Dex;
            public int Cha;
            public int Con;
            public int Wis;
            public string Backstory; //AKA Description
            public string Gender;
            public string Alignment; //AKA Personality
            public string Background; //AKA Likes

            #region Constructors

            /// <summary>
            /// class, age, race and backstory are read without a presence check. Alignment and
            /// background fall back to Not Set. Ability scores come from the nested ability_scores
            /// block through a SafeReader. Gender starts empty and is set later by
            /// HeroDef.ReadData.
            /// </summary>
            public CharacterSheetDetails(Dictionary<string, object> data)
            {
                this.Class = data.GetString("class");
                this.Age = data.Int("age");
                this.Race = data.GetString("race");

                Dictionary<string, object> abilityScores = data.DictStrObj("ability_scores");
                var reader = new SafeReader(abilityScores);
                this.Str = reader.Int("str");
                this.Int = reader.Int("int");
                this.Dex = reader.Int("dex");
                this.Cha = reader.Int("cha");
                this.Con = reader.Int("con");
                this.Wis = reader.Int("wis");

                this.Alignment = data.ContainsKey("alignment") ? data.GetString("alignment") : "Not Set";
                this.Background = data.ContainsKey("background") ? data.GetString("background") : "Not Set";
                this.Gender = string.Empty;

                this.Backstory = data.GetString("backstory");
            }
            #endregion Constructors
            #region Methods

            /// <summary>
            /// Case-insensitive lookup of the six ability scores by short name, so STR returns Str;
            /// any other name, such as strength, returns -1.
            /// </summary>
            public int StatFromString(string statName)
            {
                switch (statName.ToLower())
                {
                    case ("str"):
                        return this.Str;
                    case ("int"):
                        return this.Int;
                    case ("dex"):
                        return this.Dex;
                    case ("cha"):
                        return this.Cha;
                    case ("con"):
                        return this.Con;
                    case ("wis"):
                        return this.Wis;
                    default:
                        return -1;
                }
            }

            #endregion Methods
        }
        #endregion
    }
}
