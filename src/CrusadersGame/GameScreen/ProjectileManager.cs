/*
 * Keeps one pool of reusable projectiles per string key and launches them on request. A lazily
 * created singleton fills the static key-to-pool table once, from its private constructor.
 * FireProjectile looks up the pool for a name and takes a projectile from it. It copies the
 * caller's source, position, callbacks and user data onto that projectile and starts it. When the
 * projectile reports it is done, it goes back to its pool and the caller's completion action runs;
 * names missing from the table are only logged.
 */
using System;
using System.Collections.Generic;
using Corale.Colore.Core;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
using Random = System.Random;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
	public class ProjectileManager
	{
		/// <summary>
		/// Volatile so the unlocked null check in Instance sees a fully built instance; the second
		/// check inside the lock stops two threads that both saw null from each creating one.
		/// </summary>
		private static volatile ProjectileManager _instance;
		private static object _lock = new object();

		/// <summary>
		/// Static and shared by every caller; keys are the projectile names accepted by
		/// FireProjectile, and each value hands out instances of one projectile class.
		/// </summary>
		private static Dictionary<string,ObjectPoolBase<Projectile>> projectilePools = new Dictionary<string, ObjectPoolBase<Projectile>>();

		public static ProjectileManager Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new ProjectileManager();
						}
					}
				}
				return _instance;
			}
		}

		/// <summary>
		/// Private so Instance is the only way to get the manager, which keeps Init from being run
		/// more than once through construction.
		/// </summary>
		private ProjectileManager()
		{
			Init();
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException on a key already present, so this must fill the
		/// static table only once, as it does from the single constructor call.
		/// </summary>
		public void Init()
		{
			projectilePools.Add("fireball", new ObjectPoolBaseType<Projectile>(typeof(Fireball)));
			projectilePools.Add("green_fireball", new ObjectPoolBaseType<Projectile>(typeof(GreenFireball)));
			projectilePools.Add("magic_missile", new ObjectPoolBaseType<Projectile>(typeof(MagicMissile)));
			projectilePools.Add("flame_strike", new ObjectPoolBaseType<Projectile>(typeof(FlameStrike)));
			projectilePools.Add("guiding_bolt", new ObjectPoolBaseType<Projectile>(typeof(GuidingBolt)));
			projectilePools.Add("song_of_pain", new ObjectPoolBaseType<Projectile>(typeof(SongOfPain)));
			projectilePools.Add("witch_bolt", new ObjectPoolBaseType<Projectile>(typeof(WitchBolt)));
			projectilePools.Add("impale", new ObjectPoolBaseType<Projectile>(typeof(Impale)));
			projectilePools.Add("thunderstorm", new ObjectPoolBaseType<Projectile>(typeof(Thunderstorm)));
			projectilePools.Add("eldritch_blast", new ObjectPoolBaseType<Projectile>(typeof(EldritchBlast)));
			projectilePools.Add("circle_of_death", new ObjectPoolBaseType<Projectile>(typeof(CircleOfDeath)));
			projectilePools.Add("sun_beam", new ObjectPoolBaseType<Projectile>(typeof(SunBeam)));
			projectilePools.Add("flurry", new ObjectPoolBaseType<Projectile>(typeof(Flurry)));
			projectilePools.Add("knife", new ObjectPoolBaseType<Projectile>(typeof(Knife)));
			projectilePools.Add("arrow", new ObjectPoolBaseType<Projectile>(typeof(Arrow)));
			projectilePools.Add("ogre_bolt", new ObjectPoolBaseType<Projectile>(typeof(OgreBolt)));
			projectilePools.Add("sailor_arrow", new ObjectPoolBaseType<Projectile>(typeof(SailorArrow)));
			projectilePools.Add("fire_breath", new ObjectPoolBaseType<Projectile>(typeof(FireBreath)));
			projectilePools.Add("ice_storm", new ObjectPoolBaseType<Projectile>(typeof(IceStorm)));
			projectilePools.Add("chango_unchained", new ObjectPoolBaseType<Projectile>(typeof(ChangoUnchained)));
			projectilePools.Add("spit", new ObjectPoolBaseType<Projectile>(typeof(Spit)));
			projectilePools.Add("shocking_grasp", new ObjectPoolBaseType<Projectile>(typeof(ShockingGrasp)));
			projectilePools.Add("firebolt", new ObjectPoolBaseType<Projectile>(typeof(Firebolt)));
			projectilePools.Add("thunderclap", new ObjectPoolBaseType<Projectile>(typeof(Thunderclap)));
			projectilePools.Add("wall_of_stone", new ObjectPoolBaseType<Projectile>(typeof(WallOfStone)));
			projectilePools.Add("acid_arrow", new ObjectPoolBaseType<Projectile>(typeof(AcidArrow)));
			projectilePools.Add("monkey_skull", new ObjectPoolBaseType<Projectile>(typeof(MonkeySkull)));
			projectilePools.Add("random_chromatic_orb", new ObjectPoolBaseType<Projectile>(typeof(RandomChromaticOrbs)));
			projectilePools.Add("holy_weapon", new ObjectPoolBaseType<Projectile>(typeof(HolyWeapon)));
			projectilePools.Add("web", new ObjectPoolBaseType<Projectile>(typeof(Web)));
			projectilePools.Add("spear", new ObjectPoolBaseType<Projectile>(typeof(Spear)));
			projectilePools.Add("batiri_goblin_spear", new ObjectPoolBaseType<Projectile>(typeof(BatiriGoblinSpear)));
			projectilePools.Add("squirrel", new ObjectPoolBaseType<Projectile>(typeof(Squirrel)));
			projectilePools.Add("cannonball", new ObjectPoolBaseType<Projectile>(typeof(Cannonball)));
			projectilePools.Add("catti_brie_arrow", new ObjectPoolBaseType<Projectile>(typeof(CattiBrieArrow)));
		}

		/// <summary>
		/// Passes userData through, with no damage or area-target callbacks.
		/// </summary>
		public void FireProjectile(CrusadersGameController controller, IEffectSource source, string projectileName, int x, int y, Drawable layer, Target target, Action<Target, Projectile> onComplete, object userData)
		{
			FireProjectile(controller, source, projectileName, x, y, layer, target, null, null, onComplete, userData);
		}

		/// <summary>
		/// Same as above, but userData is left at its default of null.
		/// </summary>
		public void FireProjectile(CrusadersGameController controller, IEffectSource source, string projectileName, int x, int y, Drawable layer, Target target, Action<Target, Projectile> onComplete)
		{
			FireProjectile(controller, source, projectileName, x, y, layer, target, null, null, onComplete);
		}

		public void FireProjectile(CrusadersGameController controller, IEffectSource source, string projectileName, int x, int y, Drawable layer, Target target, Func<Target, float, Projectile, List<MonsterTarget>> DamageCallback, Func<Target, Projectile, List<MonsterTarget>> AOETargetCallback, Action<Target, Projectile> onComplete, object userData = null)
		{
			Projectile p;
			// Unknown names fall to the else branch: nothing is fired and onComplete is never
			// called, so a caller waiting on it gets no signal.
			if (projectilePools.ContainsKey(projectileName))
			{
				p = projectilePools[projectileName].GetNextObject();
				// Pooled projectiles are reused, so every per-shot field is overwritten here,
				// including callbacks set to null by the shorter overloads.
				p.Source = source;
				p.UserData = userData;
				p.X = x;
				p.Y = y;
				p.DamageCallback = DamageCallback;
				p.AOETargetCallback = AOETargetCallback;
				// The lambda captures p and projectileName; when the projectile signals done, p is
				// handed back to its pool before onComplete runs with the same target and
				// projectile.
				p.Go(controller, target, layer, delegate
				{
					projectilePools[projectileName].ReturnObject(p);
					onComplete(target, p);
				});
			}
			else
			{
				Debug.Log(projectileName + " Not found.");
			}
		}
	}
}
