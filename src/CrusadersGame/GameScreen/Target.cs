/*
 * Base for anything that can be hit. It holds a position and an optional QueuedDamageHelper, and
 * provides virtual defaults (zero health, a damage call that reports no hit) for subclasses to
 * override. The queued-damage methods forward to the helper and return 0, null or false when there
 * is none. Update must be called so queued tokens age and expire. HitPool is one MeleeHit pool
 * shared by all targets.
 */
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.VisualEffects;
using UnityGameEngine.Core;

namespace CrusadersGame.GameScreen
{
	public class Target
	{
		protected QueuedDamageHelper queuedDamageHelper;
		protected Vector2 position = new Vector2(0, 0);

		public struct DamageResult
		{
			public bool Hit;
			public bool Killed;
			public int NumUniqueHits;
		};

		public Target(QueuedDamageHelper queuedDamageHelper = null)
		{
			this.queuedDamageHelper = queuedDamageHelper;
		}
		/// <summary>
		/// Leaves the helper null, so queued damage is disabled, just as when null is passed.
		/// </summary>
		public Target()
		{ }

		/// <summary>
		/// Vector2 is a struct, so this returns a copy; only SetPosition changes the stored
		/// position.
		/// </summary>
		public Vector2 Position
		{
			get { return position; }
		}

		public void SetPosition(float x, float y)
		{
			position.x = x;
			position.y = y;
		}

		public float X
		{
			get { return position.x; }
		}

		public float Y
		{
			get { return position.y; }
		}

		virtual public Area GetArea()
		{
			return null;
		}

		static public ObjectPool<MeleeHit> HitPool
		{
			get { return hitPool; }
			set { hitPool = value; }
		}

		virtual public double Health
		{
			get { return 0; }
		}

		virtual public double QueuedDamage
		{
			get
			{
				return (queuedDamageHelper == null) ? 0 : queuedDamageHelper.GetQueuedDamage(QueuedDamageHelper.SumQueuedMode.Damage);
			}
		}

		/// <summary>
		/// The token expires after 10 s unless a time is given. It is returned so the caller can
		/// unqueue it later; without a helper the result is null.
		/// </summary>
		virtual public QueuedDamageToken QueueDamage(double dmg, int numUniqueHits, Target source, double? time = null)
		{
			if (queuedDamageHelper != null)
			{
				QueuedDamageToken qdt = new QueuedDamageToken
				{
					Amount = dmg,
					NumUniqueHits = numUniqueHits,
					Source = source,
					Target = this,
					TimeLeft = time ?? QueuedDamageHelper.DefaultDamageQueueTime,
				};
				queuedDamageHelper.QueueDamage(qdt);
				return qdt;
			}
			return null;
		}

		public bool UnqueueDamage(QueuedDamageToken token)
		{
			if (queuedDamageHelper != null)
			{
				return queuedDamageHelper.UnqueueDamage(token);
			}
			return false;
		}

		public void ClearQueuedDamage()
		{
			if (queuedDamageHelper != null)
			{
				queuedDamageHelper.ClearQueuedDamage();
			}
		}

		virtual public void Stun(float time, int? stunGraphic = null)
		{
		}

		virtual public string Name
		{
			get { return string.Empty; }
		}

		virtual public void AddDot(AttackDef.DamageOverTimeData doTData, HeroAttackInstance.AttackSource source, double dmg)
		{
		}

		virtual public Vector2 EstimatePositionIn(float v)
		{
			return new Vector2(0, 0);
		}

		/// <summary>
		/// The default reports no hit and no kill, and passes the hit count back unchanged.
		/// </summary>
		virtual public DamageResult Damage(double amount, int numUniqueHits, IEffectSource source = null)
		{
			return new DamageResult { Hit = false, Killed = false, NumUniqueHits = numUniqueHits };
		}

		virtual public void AddHitEffect()
		{
		}

		virtual public void UpdatePosition()
		{
		}

		public void ClearTarget()
		{
		}

		virtual public bool IsAlive
		{
			get;
			set;
		}

		/// <summary>
		/// Follows IsAlive unless a subclass overrides it.
		/// </summary>
		virtual public bool AvailableForEffects
		{
			get { return IsAlive; }
		}

		public void Update(float timeElapsed)
		{
			if (queuedDamageHelper != null)
			{
				queuedDamageHelper.Update(timeElapsed);
			}
		}

		static private ObjectPool<MeleeHit> hitPool = new ObjectPool<MeleeHit>();
	}
}
