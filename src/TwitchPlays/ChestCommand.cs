/*
 * Handles a chat command that opens or buys a chest of a given type. Parse resets the fields, then
 * takes the action from the first token and the chest type from the second, as a number or else as
 * a name built from all remaining tokens. Execute acts on those fields and reports the result
 * through success, so Parse must run first.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.User;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Dialogs;


namespace TwitchPlays
{
	public class ChestCommand : TwitchPlaysCommand
	{
		public int chestTypeID = 0;
		public string action = "";

		public ChestCommand(CrusadersGame.GameScreen.CrusadersGameController controller)
					   : base(controller)
		{
		}

		public override void Execute()
		{
			success = false;
			// A chest type ID of zero or less is treated as nothing parsed, and the command fails.
			if (chestTypeID > 0)
			{
				ChestTypeDef chestTypeDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeID);
				switch (action)
				{
					case "o":
					case "open":
					case "openchest":
						// Opening needs at least one non-pack chest of this type. An already
						// active open-chest dialog is reused, or a new one is shown, and the
						// command succeeds only if that dialog reports it is ready to open.
						if (UserData.Instance.ChestHandler.GetChestCount(chestTypeID, UserChestHandler.PackMode.NonPackChests) >= 1)
						{
							var openDialog = UnityGameEngine.Dialogs.DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.OpenChestDialog", DialogManager.UseLayer.Dialogs);
							OpenChestDialog openChestDialog = (OpenChestDialog)openDialog;
							if (openChestDialog == null)
							{
								openChestDialog = GameDialogs.Instance.ShowOpenChestDialog(controller, null);
							}
							if (openChestDialog.ReadyToOpen)
							{
								openChestDialog.OpenLoot(chestTypeDef, null, () =>
								{
									openChestDialog.StartShowTimer();
								});
								success = true;
							}
						}
						break;

					case "b":
					case "buy":
					case "buychest":
						// Only red rubies are checked against the cost. success is set once the
						// purchase is requested, and the callback ignores the outcome.
						if (UserData.Instance.RedRubies >= chestTypeDef.SoftCurrencyCost)
						{
							UserData.Instance.ChestHandler.BuyJeweledChest(buyCallback, chestTypeID, 1);
							success = true;
						}
						break;
				}
			}
		}

		private void buyCallback(bool ok, List<CrusadersGame.User.UserLootHandler.ChestLootDetails> ChestLoot)
		{
		}

		public override void Parse(string[] tokens)
		{

			action = "";
			chestTypeID = 0;
			lastTokenParsed = 0;

			// type: chest(action)<name OR xID>
			// ex: chest open 123 or chest open green
			// ex: chest buy 121
			if (tokens.Length >= 1)
			{
				action = tokens[0];
				lastTokenParsed = 0;
			}

			if (tokens.Length >= 2)
			{
				string name = tokens[1];

				// "open 123" gives ID 123. "open big green" fails the number parse, so "big green"
				// is looked up by name.
				if (!int.TryParse(name, out chestTypeID))
				{
					int nextToken = 2;
					while (tokens.Length > nextToken)
					{
						name = name + " " + tokens[nextToken++];
					}

					chestTypeID = parser.GetChestTypeIDFromName(name);
				}
				// This is 1 even when a multi-token name used up more tokens.
				lastTokenParsed = 1;
			}

		}
	}
}
