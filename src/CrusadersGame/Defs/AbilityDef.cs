/*
 * Defines a hero ability and tracks its per-user runtime state. ReadData loads the static fields
 * and turns the effect text into BaseEffectData; AllDataLoaded then builds EffectDef from it, and
 * ReadUserData restores the cooldown and use count. The cooldown is stored as an absolute end
 * time, availableAt, and CooldownRemaining converts to and from a remaining amount against
 * Utils.NowTime. The AbilityHandler of the UserData singleton answers whether the ability is
 * available, active or ready.
 */
using System;
using System.Collections.Generic;

using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityGameEngine.Utilities;
namespace CrusadersGame.Defs {
	public class AbilityDef:UnityGameEngine.Data.DataDef, IEffectSource, IEffectOwner, ICrusadersObject {
		public static readonly int AbilityStormRider=7;

		public string Name=String.Empty;
		public string Description=String.Empty;
		public int Level;
		public int Graphic;
		public List<int> HeroIDs=new List<int>();
		public int Duration;
		public Dictionary<string, object> BaseEffectData=null;
		public int BaseCooldown=0;

		public bool Unlocked=false;
		public bool DataDirty=false;

		public int UseCount=0;

		/// <summary>
		/// Absolute time at which the cooldown ends, on the Utils.NowTime scale; CooldownRemaining
		/// is derived from it.
		/// </summary>
		private long availableAt;

		private EffectKeyCollection buffEffectKeys = null;

		public AbilityDef():base(null)
		{
		}

		public AbilityDef(Dictionary<string,object> data):base(null)
		{
			if(data!=null)
				ReadData(data);
		}

		public EffectDef EffectDef {
			get; internal set;
		}

		public bool IsInstant {
			get {
				return Duration<=0;
			}
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if(data.ContainsKey("id"))
				ID=SafeRead.Int(data, "id");

			if(data.ContainsKey("name"))
				Name=SafeRead.GetString(data, "name");

			if(data.ContainsKey("description"))
				Description=SafeRead.GetString(data, "description");

			if(data.ContainsKey("graphic_id"))
				Graphic=SafeRead.Int(data, "graphic_id");

			if(data.ContainsKey("duration"))
				Duration=SafeRead.Int(data, "duration");

			if(data.ContainsKey("effect"))
			{
				string effectDataStr=SafeRead.GetString(data, "effect");
				// Text starting with { is parsed as a JSON object; any other text, empty included,
				// is wrapped as the effect_string entry of a new dictionary.
				if(effectDataStr.Length>0 && effectDataStr[0]=='{')
				{
					BaseEffectData=(Dictionary<string, object>)MiniJSON.Json.Deserialize(effectDataStr);
				} else
					BaseEffectData=new Dictionary<string, object>() { { "effect_string", effectDataStr } };
			}

			if(data.ContainsKey("base_cooldown"))
				BaseCooldown=SafeRead.Int(data, "base_cooldown");
		}

		public override void AllDataLoaded()
		{
			// EffectDef stays null until this runs.
			EffectDef=EffectDef.GetEffectDefFromString(null, BaseEffectData);
		}

		public void ReadUserData(Dictionary<string, object> data)
		{
			// The setter clamps against BaseCooldown, so ReadData must have set BaseCooldown
			// first; otherwise the restored cooldown becomes 0.
			if(data.ContainsKey("cooldown_remaining"))
				CooldownRemaining=SafeRead.Int(data, "cooldown_remaining");

			if(data.ContainsKey("use_count"))
				UseCount=SafeRead.Int(data, "use_count");
		}

		public AbilityDef Copy()
		{
			// BaseCooldown is assigned before CooldownRemaining, so the setter clamps with the
			// copied value; HeroIDs, EffectDef and buffEffectKeys are shared with the source, not
			// duplicated.
			AbilityDef ability=new AbilityDef() {
				ID=ID,
				Name=Name,
				Description=Description,
				Graphic=Graphic,
				Duration=Duration,
				EffectDef=EffectDef,
				BaseCooldown=BaseCooldown,
				HeroIDs=HeroIDs,
				CooldownRemaining=CooldownRemaining,
				UseCount=UseCount,
				buffEffectKeys=buffEffectKeys,
				Unlocked=Unlocked
			};

			return ability;
		}

		public bool AbilityUnlockedButHeroBenched {
			get {
				return CrusadersGame.User.UserData.Instance.AbilityHandler.AbilityUnlockedButHeroBenched(this);
			}
		}

		public bool Available {
			get {
				return UserData.Instance.AbilityHandler.AbilityAvailable(this);
			}
		}

		public bool Active {
			get {
				return UserData.Instance.AbilityHandler.AbilityActive(this);
			}
		}

		public bool Ready {
			get {
				return UserData.Instance.AbilityHandler.AbilityReady(this);
			}
		}

		public int CooldownRemaining {
			get {
				// Example: with availableAt 1000 and NowTime 940 the result is 60; once NowTime
				// passes 1000 it stays 0.
				return (int)Math.Max(0, availableAt-UnityGameEngine.Utilities.Utils.NowTime());
			}

			set {
				// The value is first clamped to 0..BaseCooldown: with BaseCooldown 300, a value of
				// 500 becomes 300 and -5 becomes 0.
				availableAt=UnityGameEngine.Utilities.Utils.NowTime()+Math.Max(0, Math.Min(BaseCooldown, value));
			}
		}

		public EffectKeyCollection EffectKeys {
			get {
				return buffEffectKeys;
			}
		}

		public void CampaignActivated(ActiveCampaignData acd)
		{
			// Only the first call creates the collection; later campaigns keep the one built for
			// the first.
			if(buffEffectKeys==null)
				buffEffectKeys=new EffectKeyCollection(acd, this);
		}

		public void AccelerateCooldown(int seconds)
		{
			// Subtracts seconds directly from the end time, so the cooldown is shortened by that
			// many NowTime units; availableAt never drops below 0.
			availableAt=Math.Max(0, availableAt-seconds);
		}

		public Dictionary<string, object> GetSaveData()
		{
			// cooldown_remaining is the amount left at save time, not the absolute end time, which
			// is the form ReadUserData expects.
			Dictionary<string, object> saveData=new Dictionary<string, object>() {
				{ "ability_id", ID },
				{ "cooldown_remaining", CooldownRemaining },
				{ "use_count", UseCount }
			};

			return saveData;
		}
	}
}
