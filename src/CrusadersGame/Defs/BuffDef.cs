/*
 * Describes one buff: its name, rarity, duration, graphics and flags read from a data record, plus
 * runtime state such as inventory count and remaining time. ReadData fills the fields, but
 * EffectDef stays unset until AllDataLoaded or UpdateEffectString parses the effect string.
 * GetChestCardDef, CanUse and GetEffectDescription all read EffectDef. Changing InventoryAmount
 * raises OnBuffChanged so listeners can react. Copy gives a new object that still shares
 * Properties and EffectDef with the source.
 */
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
	public class BuffDef : DataDef, IEffectSource, IChestCardSource, ICrusadersObject
	{
		public string Name;

		public Rarity RarityValue;

		public int Duration;

		public int Graphic;

		public int InventoryGraphic;

		public int Odds;

		public bool DontShowOnBuffPanel;

		public bool ApplyOffline;

		public bool IsServerBuff;

		public bool WaitForInventoryDecrement;

		public bool KeepOnReset;

		/// <summary>
		/// Raised by MarkAsChanged with this buff as its argument; it stays null unless a listener
		/// assigns it.
		/// </summary>
		public Action<BuffDef> OnBuffChanged;

		public Effect ActiveEffect;

		public int TotalDuration;

		public float RemainingTime;

		private int inventoryAmount;

		public int buffUseCount;

		public bool CardTooltip;

		public bool IsNewItem;

		public int ActiveBuffSavedTime;

		public string Description = string.Empty;

		public string BaseEffectString = string.Empty;

		public bool ShowOnActiveBuffDisplay = true;

		public bool ShouldBuffDuration = true;

		public bool HasUseCounts = true;

		public Dictionary<string, object> Properties = new Dictionary<string, object>();

		/// <summary>
		/// A duration of zero or less, including an unset Duration, means the buff is instant.
		/// </summary>
		public bool IsInstant
		{
			get
			{
				return this.Duration <= 0;
			}
		}

		/// <summary>
		/// Durations at or above 31536000 are treated as lasting until reset.
		/// </summary>
		public bool LastsUntilReset
		{
			get
			{
				return this.Duration >= 31536000;
			}
		}

		public EffectDef EffectDef
		{
			get;
			internal set;
		}

		public BuffDef()
			: base(null)
		{
		}

		public BuffDef(Dictionary<string, object> data)
			: base(null)
		{
			if (data != null)
			{
				this.ReadData(data);
			}
		}

		/// <summary>
		/// Builds a buff card. CardDuration comes from the user's buff handler rather than from
		/// Duration, so it may differ from the raw value. EffectDef must already be set.
		/// </summary>
		public ChestCardDef GetChestCardDef(ActiveCampaignData activeCampaign)
		{
			ChestCardDef chestCardDef = new ChestCardDef();
			chestCardDef.CardName = this.Name;
			chestCardDef.CardDescription = this.Description;
			chestCardDef.CardEffectDefs = ChestCardDef.BasicEffectDef(this.EffectDef, null);
			chestCardDef.CardEffectSource = this;
			chestCardDef.CardGraphic = this.Graphic;
			chestCardDef.CardDuration = activeCampaign.UserData.BuffHandler.GetBuffedDurationTime(this);
			chestCardDef.CardRarity = this.RarityValue;
			// The card counts as gold when any of the effect's key params originally had the key
			// "seconds_worth_of_rewards"; otherwise it counts as a buff.
			chestCardDef.ChestCardType = this.EffectDef.EffectKeyParams.Any((EffectKeyParams keyParams) => keyParams.OriginalEffectKey == "seconds_worth_of_rewards") ? CardType.Gold : CardType.Buff;
			chestCardDef.CardHeroID = 0;
			chestCardDef.CardShininess = Shininess.Bronze;
			chestCardDef.CardLootAction = string.Empty;
			chestCardDef.CardDisenchantPoints = default(int?);
			return chestCardDef;
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
			{
				base.ID = SafeRead.Int(data, "id");
			}
			if (data.ContainsKey("name"))
			{
				this.Name = SafeRead.GetString(data, "name");
			}
			if (data.ContainsKey("description"))
			{
				this.Description = SafeRead.GetString(data, "description");
			}
			if (data.ContainsKey("effect"))
			{
				this.BaseEffectString = SafeRead.GetString(data, "effect");
			}
			if (data.ContainsKey("rarity"))
			{
				// Rarity is stored as an integer and converted with Rarity.Common passed as the
				// fallback.
				this.RarityValue = DataDef.ReadEnum<Rarity>(SafeRead.Int(data, "rarity"), Rarity.Common);
			}
			if (data.ContainsKey("duration"))
			{
				this.Duration = SafeRead.Int(data, "duration");
			}
			if (data.ContainsKey("graphic_id"))
			{
				this.Graphic = SafeRead.Int(data, "graphic_id");
			}
			if (data.ContainsKey("odds"))
			{
				this.Odds = SafeRead.Int(data, "odds");
			}
			// Without a "properties" key the rest is skipped, so Properties and every flag below
			// keep their current values. On a new instance these are the initializers:
			// ShowOnActiveBuffDisplay, ShouldBuffDuration and HasUseCounts are true, and the rest
			// are false.
			if (!data.ContainsKey("properties"))
			{
				return;
			}
			// Properties holds its own dictionary built from the entries read from the record.
			this.Properties = new Dictionary<string, object>((IDictionary<string, object>)SafeRead.DictStrObj(data, "properties"));
			if (this.Properties.ContainsKey("show_on_active_buff_display"))
			{
				this.ShowOnActiveBuffDisplay = SafeRead.Bool(this.Properties, "show_on_active_buff_display");
			}
			if (this.Properties.ContainsKey("dont_show_on_buff_panel"))
			{
				this.DontShowOnBuffPanel = SafeRead.Bool(this.Properties, "dont_show_on_buff_panel");
			}
			if (this.Properties.ContainsKey("apply_offline"))
			{
				this.ApplyOffline = SafeRead.Bool(this.Properties, "apply_offline");
			}
			if (this.Properties.ContainsKey("should_buff_duration"))
			{
				this.ShouldBuffDuration = SafeRead.Bool(this.Properties, "should_buff_duration");
			}
			if (this.Properties.ContainsKey("inventory_graphic_id"))
			{
				this.InventoryGraphic = SafeRead.Int(this.Properties, "inventory_graphic_id");
			}
			if (this.Properties.ContainsKey("server_call"))
			{
				this.IsServerBuff = SafeRead.Bool(this.Properties, "server_call");
			}
			// A true server_call also turns on WaitForInventoryDecrement; an explicit
			// wait_for_inventory_decrement key, read later, overrides that.
			if (this.Properties.ContainsKey("server_call"))
			{
				this.IsServerBuff = SafeRead.Bool(this.Properties, "server_call");
				if (this.IsServerBuff)
				{
					this.WaitForInventoryDecrement = true;
				}
			}
			if (this.Properties.ContainsKey("has_use_count"))
			{
				this.HasUseCounts = SafeRead.Bool(this.Properties, "has_use_count");
			}
			if (this.Properties.ContainsKey("wait_for_inventory_decrement"))
			{
				this.WaitForInventoryDecrement = SafeRead.Bool(this.Properties, "wait_for_inventory_decrement");
			}
			if (this.Properties.ContainsKey("keep_on_reset"))
			{
				this.KeepOnReset = SafeRead.Bool(this.Properties, "keep_on_reset");
			}
		}

		/// <summary>
		/// Copies the static fields along with the runtime timers and count. OnBuffChanged is not
		/// carried over, so setting InventoryAmount on the copy notifies nobody until a listener is
		/// attached.
		/// </summary>
		public BuffDef Copy()
		{
			BuffDef buffDef = new BuffDef();
			buffDef.ID = this.ID;
			buffDef.Name = this.Name;
			buffDef.Description = this.Description;
			buffDef.BaseEffectString = this.BaseEffectString;
			buffDef.RarityValue = this.RarityValue;
			buffDef.Duration = this.Duration;
			buffDef.Graphic = this.Graphic;
			buffDef.InventoryGraphic = this.InventoryGraphic;
			buffDef.Odds = this.Odds;
			buffDef.EffectDef = this.EffectDef;
			buffDef.TotalDuration = this.TotalDuration;
			buffDef.RemainingTime = this.RemainingTime;
			buffDef.InventoryAmount = this.InventoryAmount;
			buffDef.ShowOnActiveBuffDisplay = this.ShowOnActiveBuffDisplay;
			buffDef.DontShowOnBuffPanel = this.DontShowOnBuffPanel;
			buffDef.ApplyOffline = this.ApplyOffline;
			buffDef.IsServerBuff = this.IsServerBuff;
			buffDef.HasUseCounts = this.HasUseCounts;
			buffDef.WaitForInventoryDecrement = this.WaitForInventoryDecrement;
			buffDef.ShouldBuffDuration = this.ShouldBuffDuration;
			buffDef.KeepOnReset = this.KeepOnReset;
			buffDef.Properties = this.Properties;
			return buffDef;
		}

		public int InventoryAmount
		{
			get
			{
				return this.inventoryAmount;
			}
			// Every assignment notifies listeners, even when the value is unchanged.
			set
			{
				this.inventoryAmount = value;
				this.MarkAsChanged();
			}
		}

		public bool CanUse(ActiveCampaignData acd)
		{
			// True when none of the effect's key params has an original key listed in the current
			// rules' disabled buff effects, so an effect with no key params is usable.
			return this.EffectDef.EffectKeyParams.None((EffectKeyParams keyParams) => acd.CurrentRules.DisabledBuffEffects.Contains(keyParams.OriginalEffectKey));
		}

		public void MarkAsChanged()
		{
			if (this.OnBuffChanged != null)
			{
				this.OnBuffChanged(this);
			}
		}

		/// <summary>
		/// A non-null userEffectString replaces BaseEffectString for this parse only.
		/// BaseEffectString itself is left unchanged, so passing null restores the base effect.
		/// </summary>
		public void UpdateEffectString(string userEffectString = null)
		{
			string text = (userEffectString != null) ? userEffectString : this.BaseEffectString;
			this.EffectDef = CrusadersGame.Defs.EffectDef.GetEffectDefFromString(text, null);
		}

		public override void AllDataLoaded()
		{
			this.UpdateEffectString(null);
		}

		public string GetEffectDescription(CrusadersGameController controller)
		{
			return this.EffectDef.GetEffectDescription(controller, this, null, null);
		}
	}
}
