/*
 * Plain data holder describing one card shown for a chest or loot item. Producers such as the buff
 * and chest type definitions fill it, and CopyDetails duplicates one card into another.
 */
using CrusadersGame.Effects;
using System;
using System.Collections.Generic;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class ChestCardDef
	{
		public string CardName = string.Empty;

		public string CardDescription = string.Empty;

		public Rarity CardRarity = Rarity.Common;

		public CardType ChestCardType = CardType.Buff;

		public IEffectSource CardEffectSource;

		public List<Pair<EffectDef, EffectKeyLevelingParam?>> CardEffectDefs;

		public IEffectLevelSource CardLevelSource;

		public string CardTitle;

		public int CardGraphic;

		public int CardHeroID;

		public int CardSlotID;

		public int CardDuration;

		public Shininess CardShininess;

		public string CardLootAction = string.Empty;

		/// <summary>
		/// Starts at 0; the producers shown here set it to null instead.
		/// </summary>
		public int? CardDisenchantPoints = 0;

		public Func<double> DisenchantMultBonus;

		public string FlipMessage = string.Empty;

		public ChestCardDef()
		{
		}

		/// <summary>
		/// Wraps a single effect and its optional leveling parameter in a one-element list, the
		/// shape CardEffectDefs expects.
		/// </summary>
		public static List<Pair<EffectDef, EffectKeyLevelingParam?>> BasicEffectDef(EffectDef effectDef, EffectKeyLevelingParam? levelingParam = null)
		{
			List<Pair<EffectDef, EffectKeyLevelingParam?>> list = new List<Pair<EffectDef, EffectKeyLevelingParam?>>();
			list.Add(new Pair<EffectDef, EffectKeyLevelingParam?>(effectDef, levelingParam));
			return list;
		}

		/// <summary>
		/// Copies field values only, so CardEffectDefs and the other reference fields end up shared
		/// between both cards rather than duplicated.
		/// </summary>
		public void CopyDetails(ChestCardDef other)
		{
			this.CardName = other.CardName;
			this.CardDescription = other.CardDescription;
			this.CardLevelSource = other.CardLevelSource;
			this.CardEffectSource = other.CardEffectSource;
			this.CardEffectDefs = other.CardEffectDefs;
			this.CardTitle = other.CardTitle;
			this.CardGraphic = other.CardGraphic;
			this.CardRarity = other.CardRarity;
			this.ChestCardType = other.ChestCardType;
			this.CardHeroID = other.CardHeroID;
			this.CardSlotID = other.CardSlotID;
			this.CardDuration = other.CardDuration;
			this.CardShininess = other.CardShininess;
			this.CardDisenchantPoints = other.CardDisenchantPoints;
			this.DisenchantMultBonus = other.DisenchantMultBonus;
			this.FlipMessage = other.FlipMessage;
		}
	}
}
