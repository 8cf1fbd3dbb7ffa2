/*
 * Drops a fireball on each target monster, each after a random delay of up to 0.4 seconds, and
 * calls OnDone once every fireball has finished. Fireballs come from a static pool shared by all
 * storms and go back to it in FireballDone.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
  public class FireStorm
	{
		public Action<FireStorm> OnDone = null;

		double amount = 0;
		List<Monster> targets;
		CountWaiter waiter = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);
		public void Init(CrusadersGameController controller, List<Monster> targets, double amount)
		{
			this.targets = targets;
			this.amount = amount;
			waiter.Init(Done);
			foreach (Monster monster in targets)
			{
				waiter.Wait();
				FireStormFireball fireBall = GetFireball(controller);
				fireBall.OnDone = FireballDone;
				fireBall.Start((float)Utils.RandomDouble() * 0.4f, monster, amount);
			}
			waiter.Go();
		}

		void FireballDone(FireStormFireball fireball)
		{
			fireballs.ReturnObject(fireball);
			waiter.WaitDone();
		}

		void Done()
		{
			if (OnDone != null)
			{
				OnDone(this);
			}
		}
		
		static ObjectPool<FireStormFireball> fireballs = new ObjectPool<FireStormFireball>();
		/// <summary>
		/// Pooled fireballs keep their controller, so Init runs only on an object's first use.
		/// </summary>
		static FireStormFireball GetFireball(CrusadersGameController controller)
		{
			FireStormFireball ret = fireballs.GetNextObject();
			if (ret.Inited == false)
			{
				ret.Init(controller);
			}
			return ret;
		}
	}
}
