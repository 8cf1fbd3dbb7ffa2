/*
 * Keeps a set of pending damage tokens for one target, each with its own countdown. Callers add or
 * remove tokens and can sum either their amounts or their hit counts. Update must run every frame
 * so that tokens whose time runs out are dropped. The set compares tokens by reference, so queuing
 * the same token twice keeps one entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace CrusadersGame.GameScreen
{
	public class QueuedDamageToken
	{
		public double Amount;
		public int NumUniqueHits;
		public Target Source;
		public Target Target;
		public double TimeLeft;
	}

	public class QueuedDamageHelper
	{
		public enum SumQueuedMode
		{
			Damage,
			UniqueHits
		}

		protected Target damageSource;
		/// <summary>
		/// Holds each pending token once; Update removes tokens here once their TimeLeft reaches
		/// zero or below.
		/// </summary>
		protected HashSet<QueuedDamageToken> queuedDamage = new HashSet<QueuedDamageToken>();
		public string DamageSourceString = string.Empty;

		public static readonly double DefaultDamageQueueTime = 10;

		public void QueueDamage(QueuedDamageToken token)
		{
			if (token == null)
			{
				return;
			}
			queuedDamage.Add(token);
		}

		public bool UnqueueDamage(QueuedDamageToken token)
		{
			if (token == null)
			{
				return false;
			}
			return queuedDamage.Remove(token);
		}

		/// <summary>
		/// Sums the chosen field across all live tokens; an empty set gives 0.
		/// </summary>
		public double GetQueuedDamage(SumQueuedMode mode)
		{
			if (mode == SumQueuedMode.Damage)
			{
				return queuedDamage.Sum(qdt => qdt.Amount);
			}
			else if (mode == SumQueuedMode.UniqueHits)
			{
				return queuedDamage.Sum(qdt => qdt.NumUniqueHits);
			}
			return 0;
		}

		public void ClearQueuedDamage()
		{
			queuedDamage.Clear();
		}

		public Target DamageSource
		{
			get { return damageSource; }
		}

		private List<QueuedDamageToken> tmpRemovedTokens = new List<QueuedDamageToken>();
		/// <summary>
		/// Expired tokens are gathered first and removed afterwards because a HashSet cannot be
		/// changed while it is being enumerated. For example, TimeLeft 0.3 with elapsed 0.5 becomes
		/// -0.2, so that token is removed.
		/// </summary>
		public void Update(float timeElapsed)
		{
			foreach (QueuedDamageToken qdt in queuedDamage)
			{
				qdt.TimeLeft -= timeElapsed;
				if (qdt.TimeLeft <= 0)
				{
					tmpRemovedTokens.Add(qdt);
				}
			}
			foreach (QueuedDamageToken qdt in tmpRemovedTokens)
			{
				queuedDamage.Remove(qdt);
			}
			tmpRemovedTokens.Clear();
		}

	}
}
