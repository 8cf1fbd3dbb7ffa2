/*
 * Bundles what is needed to turn a leveled placeholder in an effect string into a value: the
 * placeholder info, a source that reports a level, and a growth curve. GetLevelingParam builds one
 * from a string and a placeholder key, and AddInfoFrom layers a second bundle over the first,
 * field by field.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	public struct EffectKeyLevelingParam
	{
		/// <summary>
		/// The extra leveling param information.
		/// </summary>
		public EffectStringLevelingParamInfo Info;
		/// <summary>
		/// The leveling source.
		/// </summary>
		public IEffectLevelSource LevelSource;
		/// <summary>
		/// The growth values.
		/// </summary>
		public LevelGrowth Growth;
		
		/// <summary>
		/// Returns a new value where each non-null field of additional wins and each null one falls
		/// back to this instance's field; neither input changes.
		/// </summary>
		public EffectKeyLevelingParam AddInfoFrom(EffectKeyLevelingParam additional)
		{
			return new EffectKeyLevelingParam()
			{
				Info = additional.Info != null ? additional.Info : this.Info,
				LevelSource = additional.LevelSource != null ? additional.LevelSource : this.LevelSource,
				Growth = additional.Growth != null ? additional.Growth : this.Growth
			};
		}
		
		public static EffectKeyLevelingParam GetLevelingParam(string baseEffectString, string replacementKey, IEffectLevelSource source, LevelGrowth growth)
		{
			// Null when the string lacks the key or the key does not fill a single non-list
			// parameter, so Info may be null.
			var info = EffectStringLevelingParamInfo.TryGetEffectLevelInfo(baseEffectString, replacementKey);
			return new EffectKeyLevelingParam()
			{
				Info = info,
				LevelSource = source,
				Growth = growth,
			};
		}

		private class DummyLevelSource : IEffectLevelSource
		{
			private int level;
			public DummyLevelSource(int level = 1)
			{
				this.level = level;
			}
			
 			public System.Action<IEffectLevelSource> OnLevelChanged
			{
				get; set;
			}
			public int GetEffectLevel(GameScreen.ActiveCampaignData acd)
			{
				return level;
			}
		}
	}
}
