/*
 * Grants heroes stacks when monsters die and turns those stacks into an effect on the hero.
 * ApplyEffects subscribes to monster kills and slot changes. Each qualifying kill picks a target
 * hero, either a random hero that is not yet full or the killer, and raises its stack count. It
 * then applies or updates the real effect; in when_full mode, before the count reaches max, it
 * shows a placeholder effect carrying the count instead. An optional overlay graphic on the hero's
 * slot tracks the stack level and follows the hero as it moves or is benched. Everything is
 * cleared on area change unless a timeout is set, and in RemoveEffects, which also unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils;

namespace CrusadersGame.GameChanges
{
	public class StackingActiveEffect : IManualActiveGameChange, IEffectSource
	{
		enum EffectMode { Stack, ActivateWhenFull }

		/// <summary>
		/// Stack count per hero; a hero with no entry has no stacks.
		/// </summary>
		Dictionary<Hero, int> heroStackCount = new Dictionary<Hero, int>();
		/// <summary>
		/// The real effect per hero, whose amount follows the stack count.
		/// </summary>
		Dictionary<Hero, Effect> heroEffects = new Dictionary<Hero, Effect>();
		/// <summary>
		/// Placeholder effects used in when_full mode until the hero's stacks reach max.
		/// </summary>
		Dictionary<Hero, Effect> heroTmpEffects = new Dictionary<Hero, Effect>();

		enum StackEvent { MonsterKilled }

		EffectMode mode;
		StackEvent stackEvent;
		Dictionary<string, object> details;

		string name;
		int maxStacks;
		Pair<int, int> stackAmount;
		bool clearOnAreaChange;
		string target;
		EffectDef effectDef;
		EffectDef tmpEffectDescription;

		double amount;
		int? overlayGraphicId;
		float overlayX;
		float overlayY;
		List<int> overlayStackSequences;

		float? timeout;

		/// <summary>
		/// Keeps the slot the overlay was added to, so the overlay can be removed from that slot
		/// after the hero moves.
		/// </summary>
		Dictionary<Hero, Pair<FormationSlot, Drawable>> heroOverlays = new Dictionary<Hero, Pair<FormationSlot, Drawable>>();

		CrusadersGameController controller;

		public StackingActiveEffect(Dictionary<string, object> details)
		{
			this.details = details;

			// effect is read without a key check, so that entry is required.
			this.effectDef = EffectDef.GetEffectDefFromJSONObject(this.details["effect"]);
			this.amount = SafeRead.Double(details, "amount");
			this.timeout = details.ContainsKey("timeout") ? (float?)SafeRead.Double(details, "timeout") : null;
			// Range of stacks gained per firing, with 1 passed as the default.
			this.stackAmount = SafeRead.IntRangeNoTag(details, "stack_amount", 1);

			switch (SafeRead.GetString(details, "mode"))
			{
				case "when_full":
					this.mode = EffectMode.ActivateWhenFull;
					break;
				case "stack":
				// Any mode other than when_full, including a missing one, stacks.
				default:
					this.mode = EffectMode.Stack;
					break;
			}

			switch (SafeRead.GetString(details, "event"))
			{
				case "monster_killed":
				// monster_killed is the only event, and any other value falls back to it.
				default:
					this.stackEvent = StackEvent.MonsterKilled;
					break;
			}

			this.maxStacks = SafeRead.Int(details, "max");
			this.name = SafeRead.GetString(details, "name");
			this.clearOnAreaChange = details.ContainsKey("clear_on_area_change") ? SafeRead.Bool(details, "clear_on_area_change") : true;

			this.target = details.ContainsKey("target") ? SafeRead.GetString(details, "target") : "random";

			this.overlayGraphicId = details.ContainsKey("overlay_graphic_id") ? (int?)SafeRead.Int(details, "overlay_graphic_id") : null;
			this.overlayStackSequences = details.ContainsKey("overlay_stack_sequences") ? SafeRead.ListInt(details, "overlay_stack_sequences") : null;
			this.overlayX = details.ContainsKey("overlay_x") ? (float)SafeRead.Double(details, "overlay_x") : 0;
			this.overlayY = details.ContainsKey("overlay_y") ? (float)SafeRead.Double(details, "overlay_y") : 0;

			// The placeholder is a description-only effect built from max and the name, and it
			// borrows the real effect's graphic.
			this.tmpEffectDescription = EffectDef.GetEffectDefFromString("do_nothing_stacking_description,0," + this.maxStacks + "," + this.name);
			this.tmpEffectDescription.IsFormationAbility = true;
			this.tmpEffectDescription.Properties["effect_name"] = this.name;
			this.tmpEffectDescription.GraphicId = this.effectDef.GraphicId;
		}

		public void ApplyEffects(CrusadersGameController controller)
		{
			this.controller = controller;

			switch (this.stackEvent)
			{
				case StackEvent.MonsterKilled:
					{
						controller.ActiveCampaignData.EventDispatcher.MonsterKilledPreDeactivate += MonsterKilled;

						break;
					}
			}

			controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += HeroSlotChanged;
		}

		void HeroSlotChanged(ActiveCampaignData e, Hero hero)
		{
			// Benching removes the overlay, but the hero keeps its stacks and effects.
			if (hero.Benched)
			{
				if (heroOverlays.ContainsKey(hero))
				{
					RemoveOverlay(hero);
				}
			} else {
				if (!heroOverlays.ContainsKey(hero))
				{
					// A hero returning to the formation gets an overlay back only if it has a
					// stack entry.
					if (this.overlayGraphicId != null && heroStackCount.ContainsKey(hero))
					{
						AddOverlay(hero);

						UpdateOverlay(hero);
					}
				}
				else
				{
					// A move to another slot re-creates the overlay on the new slot.
					if (heroOverlays[ hero ].First != hero.Slot)
					{
						RemoveOverlay(hero);
						AddOverlay(hero);
						UpdateOverlay(hero);
					}
				}
			}
		}

		void AddOverlay(Hero hero)
		{
			heroOverlays.Add(hero, new Pair<FormationSlot, Drawable>(hero.Slot, hero.Slot.AddOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID(this.overlayGraphicId.Value), this.overlayX, this.overlayY)));
		}

		void RemoveOverlay(Hero hero)
		{
			if (heroOverlays.ContainsKey(hero))
			{
				FormationSlot slot = heroOverlays[ hero ].First;

				slot.RemoveOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID(this.overlayGraphicId.Value));

				heroOverlays.Remove(hero);
			}
		}

		void UpdateOverlay(Hero hero)
		{
			// Expects an overlay entry for the hero, so callers add it first. Zero stacks leave
			// the overlay untouched, and the animation restarts only when the sequence changes.
			if (heroStackCount.ContainsKey(hero))
			{
				if (heroStackCount[ hero ] > 0)
				{
					int seq = this.GetOverlaySequence(heroStackCount[ hero ]);
					Drawable overlay = heroOverlays[ hero ].Second;

					if (overlay.GetSequence() != seq)
					{
						overlay.SetSequence(seq);
						overlay.gotoAndPlay(0, Drawable.PlayMode.Forwards);
					}
				}
			}
		}

		void MonsterKilled(ActiveCampaignData e, Monster monster, Monster.LastHitInfo killer)
		{
			// Without monster_id or monster_ids every kill counts; otherwise the dead monster's ID
			// must match one of them.
			if (!this.details.ContainsKey("monster_id") && !this.details.ContainsKey("monster_ids") ||
				((this.details.ContainsKey("monster_id") && monster.MonsterDef.ID == SafeRead.Int(this.details, "monster_id")) ||
				(this.details.ContainsKey("monster_ids") && SafeRead.ListInt(this.details, "monster_ids").Contains(monster.MonsterDef.ID))))
			{
				// A target other than random or killer never fires.
				if (this.target == "random")
				{
					FireRandom();
				}

				if (this.target == "killer")
				{
					// In killer mode, kills with no hero behind the last hit give no stacks.
					if (killer.Hero != null)
					{
						Fire(killer.Hero);
					}
				}
			}
		}

		void FireRandom()
		{
			List<Hero> heroes = new List<Hero>();

			foreach(FormationSlot slot in this.controller.Formation.Slots)
			{
				// Candidates are slotted heroes of type Hero that are not yet at max; if there are
				// none, the kill gives nothing.
				if (slot.HasHero && slot.GetHero().Type == Hero.HeroType.Hero)
				{
					if (!this.heroStackCount.ContainsKey(slot.GetHero()) || this.heroStackCount[ slot.GetHero()] < this.maxStacks)
					{
						heroes.Add(slot.GetHero());
					}
				}
			}

			if (heroes.Count > 0)
			{
				Fire(heroes[ (int)System.Math.Floor(Utils.RandomDouble() * heroes.Count) ]);
			}
		}

		void Fire(Hero target)
		{
			if (!this.heroStackCount.ContainsKey(target))
			{
				this.heroStackCount.Add(target, 0);
			}

			// The gain is a uniform integer in [First, Second]. For a range of 1..3 and r = 0.9,
			// the gain is 1 + floor(2.7) = 3. The total is clamped to max.
			this.heroStackCount[ target ] = System.Math.Min(this.maxStacks, this.heroStackCount[ target ] + this.stackAmount.First + (int)System.Math.Floor(Utils.RandomDouble() * (this.stackAmount.Second - this.stackAmount.First + 1)));

			// In stack mode every gain applies; in when_full mode a gain applies only once the
			// count reaches max, so with max 5 a count of 4 keeps the placeholder.
			bool fullGain = false;

			switch (this.mode)
			{
				case EffectMode.ActivateWhenFull:
					if (this.heroStackCount[ target ] >= this.maxStacks)
					{
						fullGain = true;
					}
					break;
				case EffectMode.Stack:
					fullGain = true;
					break;
			}

			if (fullGain)
			{
				// The first full gain creates the effect; later gains only update its amount.
				if (!this.heroEffects.ContainsKey(target))
				{
					Effect effect = new Effect(this.controller, this, this.effectDef, target);

					effect.OverrideOwnerName(this.name);

					effect.BaseEffectKey.SetEffectAmount(GetAmount(this.heroStackCount[ target ]));
				
					// With a timeout, the effect ends on its own and EffectTimedOut then resets
					// the hero's stacks.
					if (this.timeout != null)
					{
						effect.SetEffectTime(this.timeout.Value);
						effect.OnUnapplied += this.EffectTimedOut;
						effect.RemoveOnFinish();
					}

					effect.CheckRequirementsAndApply();

					this.heroEffects[ target ] = effect;
				}
				else
				{
					Effect effect = this.heroEffects[ target ];

					effect.BaseEffectKey.SetEffectAmount(GetAmount(this.heroStackCount[ target ]));
				}

				// Once the real effect is active, the placeholder is removed.
				if (this.heroTmpEffects.ContainsKey(target))
				{
					this.heroTmpEffects[ target ].UnApply();
					this.heroTmpEffects.Remove(target);
				}
			}
			else
			{
				if (!this.heroTmpEffects.ContainsKey(target))
				{
					Effect effect = new Effect(this.controller, this, this.tmpEffectDescription, target);

					effect.OverrideOwnerName(this.name);

					effect.BaseEffectKey.EnsureCopiedEffectData();
					// The placeholder carries the current count under stacks, and later kills
					// overwrite that entry in place.
					effect.BaseEffectKey.EffectData[ "stacks" ] = this.heroStackCount[ target ];

					effect.CheckRequirementsAndApply();

					this.heroTmpEffects[ target ] = effect;
				}
				else
				{
					Effect effect = this.heroTmpEffects[ target ];

					effect.BaseEffectKey.EffectData[ "stacks" ] = this.heroStackCount[ target ];
				}
			}

			// Benched heroes get no overlay here; HeroSlotChanged adds it when they return.
			if (this.overlayGraphicId != null && !target.Benched)
			{
				if (!heroOverlays.ContainsKey(target))
				{
					AddOverlay(target);
				}

				UpdateOverlay(target);
			}
		}

		void EffectTimedOut(Effect effect)
		{
			// The hero's stack entry is dropped as well, so its next gain starts from zero.
			// Entries are removed inside the loop, so the break right after is needed to stop
			// enumerating the changed dictionary.
			effect.OnUnapplied -= this.EffectTimedOut;

			foreach (Hero hero in this.heroEffects.Keys)
			{
				if (this.heroEffects[ hero ] == effect)
				{
					heroEffects.Remove(hero);
					heroStackCount.Remove(hero);
					RemoveOverlay(hero);
					break;
				}
			}
		}

		int GetOverlaySequence(int stacks)
		{
			// Counts leading thresholds met and stops at the first unmet one, so the list is read
			// as ascending: with thresholds 3, 6, 10 and 7 stacks the sequence is 2.
			int seq = 0;

			if (this.overlayStackSequences != null)
			{
				foreach(int stackThreshold in this.overlayStackSequences)
				{
					if (stacks >= stackThreshold)
					{
						seq++;
					}
					else
					{
						break;
					}
				}
			}

			return seq;
		}

		double GetAmount(int stacks)
		{
			switch (this.mode)
			{
				case EffectMode.ActivateWhenFull:
					// when_full gives the full amount or nothing; stack mode scales the amount, so
					// 0.1 per stack at 4 stacks gives 0.4.
					return stacks >= this.maxStacks ? this.amount : 0;
				case EffectMode.Stack:
					return stacks * this.amount;
			}

			return 0;
		}

		public void HandleAreaChanged(int areaLevel)
		{
			// Timed stacks are left to expire through their timeout.
			if (this.clearOnAreaChange && this.timeout == null)
			{
				Clear();
			}
		}

		void Clear()
		{
			this.heroStackCount.Clear();

			foreach (Effect effect in this.heroEffects.Values)
			{
				// The timeout handler is detached first so that unapplying does not run it while
				// heroEffects is being iterated.
				effect.OnUnapplied -= this.EffectTimedOut;
				effect.UnApply();
			}

			this.heroEffects.Clear();

			foreach (Effect effect in this.heroTmpEffects.Values)
			{
				effect.UnApply();
			}

			this.heroTmpEffects.Clear();

			// A copy of the keys is iterated because RemoveOverlay removes entries from
			// heroOverlays.
			foreach(Hero hero in this.heroOverlays.Keys.ToList())
			{
				RemoveOverlay(hero);
			}
		}

		public void RemoveEffects()
		{
			this.Clear();

			// Relies on the controller stored by ApplyEffects, so this must follow that call.
			switch (this.stackEvent)
			{
				case StackEvent.MonsterKilled:
					{
						controller.ActiveCampaignData.EventDispatcher.MonsterKilledPreDeactivate -= MonsterKilled;

						break;
					}
			}

			controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= HeroSlotChanged;
		}
	}
}
