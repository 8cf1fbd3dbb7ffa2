using CrusadersGame.Defs;
using System.Collections.Generic;

namespace TwitchPlays
{
    /// <summary>
    /// command to level a hero in the formation
    /// </summary>
    public class LevelCommand : TwitchPlaysCommand
	{
		/// <summary>
		/// Forms: "level &lt;hero&gt; [n | xN | to N | upgrade | max]". "click" or "clickdmg"
		/// levels click damage instead of a hero.
		/// </summary>
		bool isclickdmg;
		bool toupgrade;
		bool tomax;
		bool isToLevel;
		CrusadersGame.GameScreen.Hero hero;
		int numLevels;

		public LevelCommand(CrusadersGame.GameScreen.CrusadersGameController controller)
					   : base(controller)
		{
		}

		public override void Parse(string[] tokens)
		{
			hero = null;
			numLevels = 1;
			isclickdmg = false;
			toupgrade = false;
			isToLevel = false;
			tomax = false;
			lastTokenParsed = 0;

			// look for a hero name or ID
			if (tokens.Length >= 2)
			{
				int heroID;    // parsed hero ID might be numeric or a name

				if (!int.TryParse(tokens[1], out heroID))
				{
					// check if it's a name instead
					if (tokens[1].ToLower() == "click" || tokens[1].ToLower() == "clickdmg")
						isclickdmg = true;
					heroID = parser.GetHeroIDFromName(tokens[1]);
					lastTokenParsed = 1;
				}

				if (tokens.Length >= 3)
				{
					string levelStr = tokens[2].ToLower();
					lastTokenParsed = 2;
					if (levelStr == "to" && tokens.Length >= 4)
					{
						isToLevel = true;
						levelStr = tokens[3].ToLower();
						lastTokenParsed = 3;
					}
					// "x10" gives 10. With "to", the number is a target level and is converted to
					// a count in Execute.
					levelStr = levelStr.TrimStart('x').ToLower();
					if (!int.TryParse(levelStr, out numLevels))
					{
						// upgrade and max are ignored for click damage. Any unrecognised word
						// falls back to a single level.
						toupgrade = !isclickdmg && (levelStr == "upgrade" || levelStr == "upg");
						tomax = !isclickdmg && levelStr == "max";
						if (!toupgrade && !tomax)
						{
							lastTokenParsed = 1;
							numLevels = 1;
						}
						else
						{
							lastTokenParsed = 1;
							isToLevel = false;
						}
					}
				}

				// make sure it exists, and is owned, in the seat, and affordable
				Dictionary<int, CrusadersGame.GameScreen.Hero> CampaignHeroDict = controller.ActiveCampaignData.HeroHandler.HeroesByID;
				hero = CampaignHeroDict.ContainsKey(heroID) ? CampaignHeroDict[heroID] : null;
				// The hero is cleared unless it is owned, in its seat and purchasable. The click
				// damage path does not use hero.
				if (hero != null && hero.Owned && hero.InSeat && controller.UserData.HeroHandler.CanPurchaseHero(heroID))
				{
					if (toupgrade)
					{
						// if an upgrade is available, level to the next one
						List<UpgradeDef> upgs = hero.GetNextUpgrades();
						if (upgs.Count > 0)
							numLevels = upgs[0].RequiredLevel - hero.Level;
						else
							numLevels = 0;
					}

					if (tomax)
					{
						// as many levels as the gold buys, up to the level cap
						numLevels = hero.GetLevelUpInformation(controller.ActiveCampaignData.HeroHandler.MaxHeroLevel - hero.Level, false, controller.ActiveCampaignData.Gold).NumLevels;
					}
				}
				else
					hero = null;
			}
		}

		public override void Execute()
		{
			// did we parse a valid, owned hero and numLevels valid
			success = false;

			if (isclickdmg)
			{
				if (isToLevel)
				{
					// Example: target 50 at click level 42 gives 8. A target at or below the
					// current level does nothing.
					numLevels = numLevels - controller.UserData.ClickLevel;
				}
				if (numLevels > 0)
				{
					controller.ActiveCampaignData.BuyClickLevels(numLevels);
					success = true;
				}
			}
			else if (hero != null)
			{
				if (isToLevel)
				{
					numLevels = numLevels - hero.Level;
				}
				if (numLevels > 0)
				{
					controller.GameScreen.UIController.BottomBar.HeroPanel.ScrollToItemIndex(hero.Def.SeatID, false);
					int oldLevel = hero.Level;
					hero.BulkLevelUp(numLevels, true, true);
					// A partial level-up leaves success false, but the levels already gained
					// remain.
					if (hero.Level - oldLevel == numLevels)  // did we actually level as many levels as planned
						success = true;
				}
			}

		}
	}
}
