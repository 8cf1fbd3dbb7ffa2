/*
 * Animates one flame falling onto a monster and deals damage as a percentage of the monster's
 * maximum health. Start waits out a delay, StartFall picks a random offset and runs a short linear
 * tween, and FinishedFall applies the damage. Done hides the flame, unhooks the monster and calls
 * OnDone so the owner can recycle the object.
 */
using System;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen
{
	public class FireStormFireball : Drawable
	{
		public Action<FireStormFireball> OnDone = null;

		bool inited = false;
		CrusadersGameController controller;

		Monster target;
		double amount;
		float relStartX, relStartY;
		float progress = 0;
		bool shown = false;

		SimpleTimer timer = new SimpleTimer();
		SimpleTween fallTween = new SimpleTween();
		public FireStormFireball() : base()
		{
			LoadFromGraphicName("Doodad_Forest_Flame2", -1, -1);
		}

		public bool Inited { get { return inited; } }
		public void Init(CrusadersGameController controller)
		{
			inited = true;
			this.controller = controller;
		}

		private bool active = false;
		/// <summary>
		/// A fireball already in flight ignores further starts, so a pooled object is never sent at
		/// two monsters at once.
		/// </summary>
		public void Start(float delay, Monster target, double amount)
		{
			// if its already active then just return
			if (active == true) return;
			active = true;
			this.amount = amount;
			this.target = target;
			target.OnDeactivate += MonsterDeactivated;
			timer.Start(delay, StartFall);
		}

		private void MonsterDeactivated(Monster m)
		{
			Done();
		}

		private void StartFall()
		{
			if (target.Active == false)
			{
				Done();
				return;
			}

			VectorD zeroPos = target.LocalToGlobal(new VectorD());




			// The Y offset is minus the target's global y minus 30, and the X offset is 60 to 100
			// units; UpdatePosition scales both by (1 - progress), so the flame ends on the
			// target.
			relStartY = (float)(-zeroPos.y - 30);
			relStartX = (float)(60 + (Utils.RandomDouble() * 40));
			progress = 0;
			UpdatePosition();
			fallTween.Init(UpdateFall, SimpleTween.EaseLinear, 0, 1, 0.2f + (float)Utils.RandomDouble() * 0.15f);
			fallTween.OnFinish = FinishedFall;

			Show();
		}

		void FinishedFall()
		{
			// Double check the target is still alive
			if (target.Active == false)
			{
				Done();
				return;
			}

			// amount is a percentage: amount 5 on a 2000-health monster gives 100 damage, halved
			// to 50 for a boss.
			double damage = target.MaxHealth * (amount / 100);

			if (target.MonsterDef.Boss)
				damage *= 0.5;

			target.DamageMonster(damage, Monster.MonsterDamageCategory.Other, 1);

			Done();
		}

		void UpdateFall(float cVal)
		{
			progress = cVal;
			UpdatePosition();
		}

		void UpdatePosition()
		{
			this.X = target.X + relStartX * (1 - progress);
			this.Y = target.Y + relStartY * (1 - progress);
		}


		void Show()
		{
			if (shown == false)
			{
				controller.GameScreen.CharacterLayer.addChild(this);
				shown = true;
				OnGraphicLoaded += Loaded;
				play(PlayMode.Forwards);
			}
		}

        private void Loaded(Drawable d)
        {
			play(PlayMode.Forwards);
        }

        void Done()
		{
			// Makes Done run only once, even when both monster deactivation and the end of the
			// fall reach it.
			if (!active) return;
			active = false;
			target.OnDeactivate -= MonsterDeactivated;
			fallTween.Stop();
			timer.Stop();

			Hide();

			if (OnDone != null)
			{
				OnDone(this);
			}
		}

		public void Hide()
		{
			if (shown == true)
			{
				controller.GameScreen.CharacterLayer.removeChild(this);
				shown = false;
				OnGraphicLoaded -= Loaded;
				stop();
			}
		}
	}
}
