/*
 * Carries read-only options, set once in the constructor, that choose which heroes and which
 * effects a hero stat lookup takes in.
 */
using System;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen
{
	public class HeroStatParams
	{
		public readonly bool OnlyFielded;
		public readonly bool OnlyAlive;
		public readonly bool Offline;
		public readonly bool IncludeBuffs;
		public readonly bool WithStatus;
		public readonly bool LocalOnly;
		public readonly Func<EffectKey, bool> FilterFunc;

		/// <summary>
		/// With the defaults, only fielded, alive heroes are included, along with their buffs and
		/// status. No effect filter is applied.
		/// </summary>
		public HeroStatParams(bool onlyFielded = true, bool onlyAlive = true, bool offline = false, bool includeBuffs = true, bool withStatus = true, bool localOnly = false, Func<EffectKey, bool> filterFunc = null)
		{
			OnlyFielded = onlyFielded;
			OnlyAlive = onlyAlive;
			Offline = offline;
			IncludeBuffs = includeBuffs;
			WithStatus = withStatus;
			LocalOnly = localOnly;
			FilterFunc = filterFunc;
		}
	}
}
