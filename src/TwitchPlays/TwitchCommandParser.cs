/*
 * Turns a chat line into a pooled command object, hands it to the parent handler's queue and takes
 * it back when it finishes. Parse cleans up the text, turns a bare positive number into a button
 * press and picks a Handle method by the first word. Each Handle method takes an object from its
 * type's pool, and ParseAndQueue sets the parser and completion callback before queueing it.
 * ReturnCommand, run as each command's OnComplete, records successful commands and returns the
 * object to its pool. The parser also serves commands with lazily built hero and chest name
 * lookups, the handler's inventory and button forwarding.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Inventory;
using CrusadersGame.GameScreen;
using UnityEngine;
using System.Collections.Generic;
using UnityGameEngine.Utilities;
using CrusadersGame.TwitchPlays;

namespace TwitchPlays
{
    public class TwitchCommandParser
    {
        private TwitchPlaysHandler parent;
        private CrusadersGameController controller;
        /// <summary>
        /// One pool per command type. Objects are reused across chat lines, so each command resets
        /// its own state in Init and Parse.
        /// </summary>
        private UnityGameEngine.Utilities.ObjectPool<VoteCommand, CrusadersGameController> votePool = new UnityGameEngine.Utilities.ObjectPool<VoteCommand, CrusadersGameController>();
        private UnityGameEngine.Utilities.ObjectPool<UltimateCommand, CrusadersGameController> ultimatePool = new UnityGameEngine.Utilities.ObjectPool<UltimateCommand, CrusadersGameController>();
        private UnityGameEngine.Utilities.ObjectPool<ChestCommand, CrusadersGameController> chestPool = new UnityGameEngine.Utilities.ObjectPool<ChestCommand, CrusadersGameController>();
        private UnityGameEngine.Utilities.ObjectPool<SimpleCommand, CrusadersGameController> simplePool = new UnityGameEngine.Utilities.ObjectPool<SimpleCommand, CrusadersGameController>();
        private UnityGameEngine.Utilities.ObjectPool<MoveCommand, CrusadersGameController> movePool = new UnityGameEngine.Utilities.ObjectPool<MoveCommand, CrusadersGameController>();
        private UnityGameEngine.Utilities.ObjectPool<LevelCommand, CrusadersGameController> levelPool = new UnityGameEngine.Utilities.ObjectPool<LevelCommand, CrusadersGameController>();
        private Dictionary<string, int> heroNamesToIDs = new Dictionary<string, int>();
        /// <summary>
        /// Built on the first hero name lookup and then kept for the parser's lifetime.
        /// </summary>
        private TrieTable<int> trieHeroNamesToIDs;
        /// <summary>
        /// Filled on the first chest name lookup; an empty map is read as not loaded yet.
        /// </summary>
        private Dictionary<string, int> chestNamesToIDs = new Dictionary<string, int>();

        public TwitchCommandParser(TwitchPlaysHandler parent)
        {
            this.parent = parent;
        }

        public void SetGameController(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public void Parse(string command, string userName)
        {
            if (command.StartsWith("!"))
            {
                Debug.Log("USERNAME " + userName + " COMMAND " + command);

                // remove the exclaimation mark
                command = command.TrimStart(new char[] {'!'}).Trim().ToLower();

                // RemoveEmptyEntries stops repeated spaces or tabs from giving empty tokens, so
                // tokens[0] is a real word whenever the array is not empty.
                string[] tokens = command.Split(new char[] {' ', '\t'}, System.StringSplitOptions.RemoveEmptyEntries);

                if (tokens.Length > 0)
                {
                    var buttonToken = -1;
                    // Only a positive number is a button shortcut: "!2" becomes "button 2". "!0"
                    // or "!-1" goes on to the switch and is logged as unknown.
                    if (int.TryParse(tokens[0], out buttonToken) && buttonToken > 0)
                    {
                        // command was a button, forward it to the button parse
                        string[] buttonTokens = {
                            "button", tokens[0]
                        };
                        HandleSimple(buttonTokens, userName);
                    }
                    else
                    {
                        switch (tokens[0])
                        {
                            case "v":
                            case "vote":
                                HandleVote(tokens, userName);
                                break;
                            case "l":
                            case "level":
                                HandleLevel(tokens, userName);
                                break;
                            case "m":
                            case "move":
                                HandleMove(tokens, userName);
                                break;
                            case "u":
                            case "ultimate":
                                HandleUltimate(tokens, userName);
                                break;
                            // The "b" alias is routed to the chest handler here, not to the button
                            // case in SimpleCommand.
                            case "b":
                            case "buy":
                            case "buychest":
                            case "o":
                            case "open":
                            case "openchest":
                                HandleChest(tokens, userName);
                                break;
                            case "go":
                            case "nextarea":
                            case "swapin":
                            case "pickup":
                            case "collectgoobers":
                            case "c":
                            case "click":
                            case "focus":
                            case "inventory":
                            case "use":
                            case "useinventory":
                                HandleSimple(tokens, userName);
                                break;
                            // Unknown words are only logged; nothing is queued.
                            default:
                                Debug.LogError("Unknown command: " + tokens[0] + " (" + command + ")");
                                break;
                        }
                    }
                }
            }
            else
            {
                Debug.LogError("That was not a valid command");
            }
        }

        private void HandleVote(string[] tokens, string userName)
        {
            var voteCommand = votePool.GetNextObject(controller);
            // Set on the pooled object before ParseAndQueue, so the voter is in place when Init
            // runs Parse.
            voteCommand.voter = userName;
            ParseAndQueue(voteCommand, tokens, userName);
        }

        private void HandleUltimate(string[] tokens, string userName)
        {
            // Until SetGameController has supplied a controller, the command is dropped without
            // any message.
            if (controller != null)
            {
                var ultimateCommand = ultimatePool.GetNextObject(controller);
                ParseAndQueue(ultimateCommand, tokens, userName);
            }
        }

        private void HandleChest(string[] tokens, string userName)
        {
            if (controller != null)
            {
                var chestCommand = chestPool.GetNextObject(controller);
                ParseAndQueue(chestCommand, tokens, userName);
            }
        }

        private void HandleSimple(string[] tokens, string userName)
        {
            if (controller != null)
            {
                var simpleCommand = simplePool.GetNextObject(controller);
                ParseAndQueue(simpleCommand, tokens, userName);
            }
        }

        private void HandleMove(string[] tokens, string userName)
        {
            if (controller != null)
            {
                var moveCommand = movePool.GetNextObject(controller);
                ParseAndQueue(moveCommand, tokens, userName);
            }
        }

        private void HandleLevel(string[] tokens, string userName)
        {
            if (controller != null)
            {
                var levelCommand = levelPool.GetNextObject(controller);
                ParseAndQueue(levelCommand, tokens, userName);
            }
        }

        /// <summary>
        /// Order matters. The parser is set first so it is already in place when Init runs the
        /// subclass Parse, and OnComplete is set before queueing so the object comes back through
        /// ReturnCommand once Run has executed it.
        /// </summary>
        public void ParseAndQueue(TwitchPlaysCommand command, string[] tokens, string userName)
        {
            Debug.Log("TEST");
            Debug.LogWarning("Parsing " + userName + " tokens " + string.Join(" ", tokens) + " ");
            command.parser = this;
            command.Init(userName, tokens);
            Debug.LogWarning("Parsing INITED");
            command.OnComplete = ReturnCommand;
            Debug.LogWarning("Parsing ONCOMPLETE");
            parent.QueueCommand(command);
            Debug.LogWarning("QUEUED!!! " + userName + " tokens " + string.Join(" ", tokens) + " ");
        }

        public void ReturnCommand(TwitchPlaysCommand command)
        {
            // The text is taken through ToString before the object goes back to its pool, where a
            // later GetNextObject can hand it out and re-init it.
            if (command.Success)
            {
                parent.AddSuccessfulCommand(command.ToString());
            }
            
            // Matches on the full type name, so an object of any type not listed here is not
            // returned to a pool.
            switch (command.GetType().ToString())
            {
                case "TwitchPlays.SimpleCommand":
                    simplePool.ReturnObject((SimpleCommand) command);
                    break;
                case "TwitchPlays.ChestCommand":
                    chestPool.ReturnObject((ChestCommand) command);
                    break;
                case "TwitchPlays.UltimateCommand":
                    ultimatePool.ReturnObject((UltimateCommand) command);
                    break;
                case "TwitchPlays.LevelCommand":
                    levelPool.ReturnObject((LevelCommand) command);
                    break;
                case "TwitchPlays.MoveCommand":
                    movePool.ReturnObject((MoveCommand) command);
                    break;
                case "TwitchPlays.VoteCommand":
                    votePool.ReturnObject((VoteCommand) command);
                    break;
            }
        }

        public int GetHeroIDFromName(string name)
        {
            // Built once from the name and ID of every hero define; later calls reuse it.
            if (this.trieHeroNamesToIDs == null)
            {
                // Load 'em once
                var heroDefs = CrusadersGameDataSet.Instance.HeroDefines;
                string[] names = new string[heroDefs.Count];
                int[] ids = new int[heroDefs.Count];
                for (var i = 0; i < heroDefs.Count; i++)
                {
                    names[i] = heroDefs[i].Name;
                    ids[i] = heroDefs[i].ID;
                }
                
                this.trieHeroNamesToIDs = new TrieTable<int>(names,ids);
            }

            // Strict lookup: the last input character must land on a node that holds a payload, or
            // the result is 0. With the names "axe" and "arrow", "ar" gives the arrow ID, while
            // "a" gives 0 because both names share that node. Chat tokens hold no spaces, so a
            // multi-word name can only be matched by a prefix ending before its first space.
            return this.trieHeroNamesToIDs.GetValue(name);
        }

        public TwitchPlaysHandler TwitchPlaysHandler{
			get { return parent; }
		}

        public int GetChestTypeIDFromName(string name)
        {
            // Each chest define is stored under its lowercased, trimmed name and again with "
            // chest" removed, so "silver chest" and "silver" give the same ID.
            if (chestNamesToIDs.Count == 0)
            {
                // Load 'em once
                var chestDefs = CrusadersGameDataSet.Instance.ChestTypeDefines;
                foreach (var chestDef in chestDefs)
                {
                    var key = chestDef.Name.ToLower().Trim();
                    chestNamesToIDs[key] = chestDef.ID;
                    chestNamesToIDs[key.Replace(" chest", string.Empty)] = chestDef.ID;
                }
            }

            // Unknown names give 0.
            return chestNamesToIDs.ContainsKey(name.ToLower()) ? chestNamesToIDs[name.ToLower()] : 0;
        }

        public List<InventoryItemData> GetInventory()
        {
            return parent.Inventory;
        }

        public void ForwardButtonClick(int buttonIndexPlusOne)
        {
            // The chat number starts at 1 and is passed on as a zero-based index, so "!1" targets
            // the first button.
            parent.ButtonManager.ForwardClick(buttonIndexPlusOne - 1);
        }
    }
}
