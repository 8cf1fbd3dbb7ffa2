using CrusadersGame.Defs;
using System.Collections.Generic;
using System.Linq;

namespace TwitchPlays
{
    /// <summary>
    /// command to move a hero to a new formation slot
    /// </summary>
    public class MoveCommand : TwitchPlaysCommand
	{
		/// <summary>
		/// Handles "move &lt;hero&gt; [to] &lt;slot&gt;", where the slot number is 1-based.
		/// </summary>
		CrusadersGame.GameScreen.Hero hero;
		int newSlotNum;

		public MoveCommand(CrusadersGame.GameScreen.CrusadersGameController controller)
					   : base(controller)
		{
		}

		public override void Parse(string[] tokens)
		{
			hero = null;
			newSlotNum = -1;
			lastTokenParsed = 0;

			// look for a hero name or ID
			if (tokens.Length >= 2)
			{
				int heroID;    // parsed hero ID might be numeric or a name

				if (!int.TryParse(tokens[1], out heroID))
				{
					// check if it's a name instead
					heroID = parser.GetHeroIDFromName(tokens[1]);
					lastTokenParsed = 1;
				}
				// make sure it exists, and is owned, and in the seat
				Dictionary<int, CrusadersGame.GameScreen.Hero> CampaignHeroDict = controller.ActiveCampaignData.HeroHandler.HeroesByID;
				hero = CampaignHeroDict.ContainsKey(heroID) ? CampaignHeroDict[heroID] : null;
				if (hero == null || !hero.Owned || !hero.InSeat)
					hero = null;

				if (tokens.Length >= 3)
				{
					string slotStr = tokens[2].ToLower();
					if (slotStr == "to" && tokens.Length >= 4)
						slotStr = tokens[3].ToLower();

					// A non-numeric slot becomes -1, which Execute rejects.
					if (!int.TryParse(slotStr, out newSlotNum))
						newSlotNum = -1;
					lastTokenParsed = 2;
				}

			}
		}

		public override void Execute()
		{
			success = false;

			// did we parse a valid, owned hero and newSlotNum valid, and a formation in play
			if (hero != null && controller.Formation != null && newSlotNum > 0 && newSlotNum <= controller.Formation.Slots.Count && hero.Level > 0)
			{
				// A hero in a locked slot cannot be moved.
				if (hero.Slot != null)
					if (hero.Slot.Locked)
					{
						success = false;
						return;
					}

				CrusadersGame.GameScreen.FormationSlot newSlot = controller.Formation.Slots[newSlotNum - 1];

				if (controller.Formation.IsEndDragAllowed(newSlot, hero))
				{
					// if it's occupied by a forced hero, only allow if the moving hero comes from a slot
					if (newSlot.HasHero && controller.CurrentRules != null && controller.CurrentRules.ForceUseHeroes != null && controller.CurrentRules.ForceUseHeroes.Contains(newSlot.HeroDef.ID) && hero.Slot == null)
					{
						success = false;
						return;
					}
					// A hero with no slot is placed directly, with no swap.
					if (hero.Slot == null) // if formation not in play, just init.
					{
						newSlot.Init(hero);
						success = true;
					}
					else if (newSlot.GetHero() == null || !newSlot.GetHero().IsEscort) // formation in play, do a slot swap
					{
						newSlot.SwapIn(hero.Slot);
						success = true;
					}
				}
			}
		}
	}
}
