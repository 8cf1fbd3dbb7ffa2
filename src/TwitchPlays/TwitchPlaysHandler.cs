/*
 * Runs a chat-controlled game session. A background thread reads IRC lines from a TCP connection,
 * answers PINGs and passes the text and sender of each PRIVMSG to the command parser. The game
 * loop calls Update, which reconnects after a disconnect, runs one queued command per call and
 * advances votes. TwitchPlaysVoteHandler holds one timed vote at a time, counts one choice per
 * voter name and writes the tally as JSON to a cached file. Reset and adventure votes are built
 * here from user data and act on the game through callbacks when the timer ends. Init must succeed
 * before Start, because the reader thread uses the stream that Init opens.
 */
using CrusadersGame;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.CampaignMap;
using CrusadersGame.Dialogs.Inventory;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace TwitchPlays{
	/// <summary>
	/// One option in a vote: its label, a payload read by the finish callback (a bool for reset
	/// votes, an adventure ID or -1 for adventure votes), its running count and the tie-break
	/// inputs.
	/// </summary>
	public class VoteData {
		public string Label;
		public System.Object Data;
		public int NumVotes;
		/// <summary>
		/// Tie-break bonus added in CompareTo; while it is 0, the time of the option's last vote is
		/// used instead.
		/// </summary>
		public int TieBreakMod; 
		/// <summary>
		/// Seconds left on the vote clock when this option last gained a vote, set by VoteCast; a
		/// larger value means the vote came earlier.
		/// </summary>
		public float SecondsLeftLastVote;

		/// <summary>
		/// Reused by getSerializedData, so each call returns the same dictionary with its entries
		/// overwritten.
		/// </summary>
		private Dictionary<string, object> serializeData = new Dictionary<string, object>();

		public VoteData(string label, object data = null)
		{
			Label = label;
			Data = data;
			NumVotes = 0;
		}

		/// <summary>
		/// Orders by vote count first, and adds the tie-break terms only on a tie. Example: two
		/// options with 3 votes, no TieBreakMod, last votes at 40.7 and 12.2 seconds left:
		/// (int)43.7 - (int)15.2 = 43 - 15 = 28, so the earlier-voted option ranks higher. The int
		/// cast cuts fractions, so 40.7 against 40.2 ties at 0.
		/// </summary>
		public int CompareTo(VoteData other)
		{
			if (NumVotes != other.NumVotes)
				return NumVotes - other.NumVotes;
			
			return (int)(NumVotes + TieBreakMod + ((TieBreakMod == 0) ? SecondsLeftLastVote : 0)) -
				(int)(other.NumVotes + other.TieBreakMod + ((other.TieBreakMod == 0) ? other.SecondsLeftLastVote : 0));
		}

		/// <summary>
		/// Returns the shared dictionary held in serializeData, carrying only the label and the
		/// vote count.
		/// </summary>
		public Dictionary<string, object> getSerializedData()
		{
			serializeData["label"] = Label;
			serializeData["votes"] = NumVotes;
			return serializeData;
		}

		private StringBuilder toStringBuilder = new StringBuilder();
		/// <summary>
		/// Builds the per-option JSON object that VotesUpdated places in the votes_data array; the
		/// label is inserted as it stands.
		/// </summary>
		public override string ToString()
		{
			toStringBuilder = new StringBuilder("{");
			toStringBuilder.AppendFormat("\"label\":\"{0}\", \"votes\":{1}", Label, NumVotes);
			toStringBuilder.Append("}");
			return toStringBuilder.ToString();
		}

	}

	/// <summary>
	/// Holds at most one timed vote. StartVote replaces any earlier vote, Update counts it down and
	/// fires the finish callback, and each state change is mirrored into current_vote_data.json.
	/// </summary>
	public class TwitchPlaysVoteHandler
	{
		/// <summary>
		/// Incremented by each StartVote and written out as vote_id, so a reader of the file can
		/// tell votes apart.
		/// </summary>
		private int voteID = 0;
		private List<VoteData> activeVoteData;
		/// <summary>
		/// Maps each voter name to the option index it currently backs, so a name counts once and
		/// can change its choice.
		/// </summary>
		private Dictionary<String, int> votes = new Dictionary<string, int>();

		private float totalSeconds = 0;
		private float secondsRemaining = 0;
		/// <summary>
		/// Whole-second value last written, so Update rewrites the file once per second rather than
		/// every frame.
		/// </summary>
		private int lastSecondsUpdate = 0;

		/// <summary>
		/// Number of distinct voters; a voter who switches options does not change it.
		/// </summary>
		private int totalVotes;

		private string VoteLabel = string.Empty;
		private string extraHTML = string.Empty;

		/// <summary>
		/// Index of the current leader, -1 until the first vote; in a Yes/No vote it is 0 only
		/// while Yes has more than 75% of voters.
		/// </summary>
		private int winningIndex = -1;

		private Action<VoteData> OnFinish;
		private Action<VoteData> CurrentWinnerUpdated;

		private StringBuilder toJSONBuilder = new StringBuilder();

		public bool HasActiveVote {
			// Turns false once the timer passes zero, so the owner stops calling Update; the
			// finish callback fires from the single Update call that crosses zero.
			get { return activeVoteData != null && secondsRemaining > 0;  }
		}

		/// <summary>
		/// Keeps the options list by reference, so the caller's VoteData objects have their counts
		/// updated in place. Counts are not reset here; the lists built in this file start at 0.
		/// The file is written at once so the new vote shows before anyone votes.
		/// </summary>
		public void StartVote(float seconds, List<VoteData> voteOptions, Action<VoteData> finishCallback, Action<VoteData> winnerUpdatedCallback, string voteLabel, string extraHTML)
		{
			voteID++;
			VoteLabel = voteLabel;
			activeVoteData = voteOptions;
			
			winningIndex = -1;
			votes.Clear();
			totalVotes = 0;
			totalSeconds = seconds;
			secondsRemaining = seconds;
			OnFinish = finishCallback;
			CurrentWinnerUpdated = winnerUpdatedCallback;
			this.extraHTML = extraHTML;

			VotesUpdated();
		}			

		public void VoteCast(string voterName, int index)
		{
			// A repeat of the voter's current choice changes nothing and is dropped before any
			// write.
			if (votes.ContainsKey(voterName) && votes[voterName] == index)
			{
				Debug.LogError("Ignoring vote because i already have it");
				return;
			}

			// Indexes outside the option range are ignored without touching the totals or the
			// file.
			if (index >= 0 && index < activeVoteData.Count)
			{
				// A voter who switches takes one vote from the old option; only a first-time voter
				// raises totalVotes.
				if (votes.ContainsKey(voterName))
				{
					activeVoteData[votes[voterName]].NumVotes--;
				}
				else
				{
					totalVotes++;
				}

				activeVoteData[index].NumVotes++;
				votes[voterName] = index;

				// Yes/No votes use a threshold instead of a plurality: Yes leads only with
				// strictly more than 75% of voters. Example: 3 Yes of 4 voters is 0.75, not above
				// it, so No stays the winner; 4 of 5 is 0.8 and Yes wins. This branch never calls
				// CurrentWinnerUpdated.
				if (activeVoteData.Count == 2 && activeVoteData[0].Label == "Yes" && activeVoteData[1].Label == "No")
				{
					if ((activeVoteData[0].NumVotes*1.0f/totalVotes) > 0.75f)
					{
						winningIndex = 0;
					}
					else
					{
						winningIndex = 1;
					}
				}
				else
				{
					// The voter may have left the leading option, so every option is compared with
					// it, not only the one voted for.
					int leader = winningIndex;
					for (int i = 0; i < activeVoteData.Count; i++)
					{
						// Replacing the leader needs a strictly larger count, so on a tie the
						// current leader keeps its place, or the lowest index when there is no
						// leader yet.
						if (leader < 0 || leader >= activeVoteData.Count || activeVoteData[leader].NumVotes < activeVoteData[i].NumVotes)
						{
							leader = i;
						}
					}
					// The winner callback fires only when the leader changes, not on each vote.
					if (leader != winningIndex)
					{
						winningIndex = leader;
						if (CurrentWinnerUpdated != null)
						{
							CurrentWinnerUpdated.Invoke(activeVoteData[winningIndex]);
						}
					}
				}

				// Recorded after the count change, for the CompareTo tie-break.
				activeVoteData[index].SecondsLeftLastVote = secondsRemaining;

				VotesUpdated();
			}

		}

		/// <summary>
		/// Rebuilds the whole vote state as one JSON object and overwrites current_vote_data.json
		/// in the local cache; the label and extraHTML strings are placed between quotes as given.
		/// </summary>
		private void VotesUpdated()
		{
			toJSONBuilder = new StringBuilder("{");
			toJSONBuilder.AppendFormat("\"total_seconds\":{0}, \"winning_index\":{1}, \"extraHTML\":\"{2}\",", totalSeconds, winningIndex, extraHTML);
			// The format arguments are numbered out of order: {3} is the label, while {0} to {2}
			// are the vote ID, the seconds left and the total votes.
			toJSONBuilder.AppendFormat("\"vote_label\":\"{3}\",\"vote_id\":{0}, \"seconds_left\":{1}, \"total_votes\":{2}, \"votes_data\":[", voteID, secondsRemaining, totalVotes, VoteLabel);
			string separator = string.Empty;
			foreach (VoteData data in activeVoteData)
			{
				// The separator is empty for the first entry and a comma after that.
				toJSONBuilder.AppendFormat("{0} {1}", separator, data.ToString());
				separator = ",";
			}
			toJSONBuilder.Append("]}");


			Debug.LogWarning("Writing "+toJSONBuilder);

			LocalFiles.Instance.SaveFileContentsToCache("current_vote_data.json", toJSONBuilder.ToString());
		}
		/// <summary>
		/// Counts down by the frame time. Example: at 10.2 seconds with a 0.3-second frame, 9.9
		/// remains; (int) gives 9 instead of 10, so the file is rewritten.
		/// </summary>
		public void Update(float timeElapsed)
		{
			secondsRemaining -= timeElapsed;

			if (lastSecondsUpdate != (int)secondsRemaining)
			{
				lastSecondsUpdate = (int)secondsRemaining;
				VotesUpdated();
			}

			// On expiry, the final state is written and the leader goes to the finish callback, or
			// null when nobody voted.
			if (secondsRemaining <= 0)
			{
				VotesUpdated();

				VoteData winner = null;
				if (winningIndex >= 0 && winningIndex < activeVoteData.Count)
				{
					winner = activeVoteData[winningIndex];
				}

				if (OnFinish != null)
				{
					OnFinish.Invoke(winner);
				}
			}
		}

		/// <summary>
		/// Plain-text summary with option numbers starting at 1, separate from the JSON that
		/// VoteData.ToString gives.
		/// </summary>
		public string toString()
		{
			StringBuilder builder = new StringBuilder(" ===== VOTE ==== ");
			for (int i = 0; i < activeVoteData.Count; i++)
			{
				builder.AppendFormat("{0} - {1} Votes: {2}", (i + 1), activeVoteData[i].Label, Utils.FormatNumber(activeVoteData[i].NumVotes));
				builder.AppendLine();
			}
			builder.AppendFormat("Total Votes: {0}", Utils.FormatNumber(totalVotes));
			builder.AppendLine();
			builder.AppendFormat("Time left: {0}", Utils.FormatCountdown(secondsRemaining, true));
			builder.AppendLine();
			return builder.ToString();
		}

		/// <summary>
		/// Writes an empty JSON object to the vote file so a reader shows no vote; the vote held in
		/// memory and its timer are left as they are.
		/// </summary>
		public void StopActiveVote() {
			toJSONBuilder = new StringBuilder("{");
			toJSONBuilder.Append("}");


			Debug.LogWarning("Writing "+toJSONBuilder);

			LocalFiles.Instance.SaveFileContentsToCache("current_vote_data.json", toJSONBuilder.ToString());
		}
	}

	/// <summary>
	/// Owns the chat connection, the command queue, the vote handler and the timer for the
	/// recurring reset vote.
	/// </summary>
	public class TwitchPlaysHandler
	{
		private TwitchCommandParser parser;
		private TwitchPlaysActiveButtonManager buttonManager;

		private CrusadersGameController controller;

		private InventoryDataHandler inventory = new InventoryDataHandler();

		public TwitchPlaysActiveButtonManager ButtonManager {
			get { return buttonManager; }
		}

		public List<InventoryItemData> Inventory {
			get { return inventory.Inventory; }
		}

		public bool Running { get{ return running; } }

		public CrusadersGameController GameController { get { return controller;  } }

		private bool running = false;

		string[] channels;
		string oauthtoken;
		string nickname;
		int port = GameSettings.TwitchPlaysPort;

		TcpClient client;
		NetworkStream stream;
		/// <summary>
		/// Buffer for the single welcome read in Init; the reader thread uses its own buffer.
		/// </summary>
		byte[] data;

		/// <summary>
		/// Commands waiting for the game loop; Update runs one per call, in arrival order.
		/// </summary>
		private LinkedList<TwitchPlaysCommand> queuedCommands = new LinkedList<TwitchPlaysCommand>();
		/// <summary>
		/// Keeps ExecuteAvailableCommand from running a second command if a command's Run leads
		/// back into it.
		/// </summary>
		private bool executingCommand = false;

		/// <summary>
		/// Counts non-command lines over the life of the connection; past 50 the connection is
		/// dropped and a reconnect is asked.
		/// </summary>
		int invalidMessagesReceived = 0;

		/// <summary>
		/// Messages sent in the current 30-second window; SendMessageToChat sends nothing more once
		/// this reaches 19.
		/// </summary>
		int numSent = 0;
		DateTime startSending = DateTime.Now;

		/// <summary>
		/// Set by Disconnect when a reconnect is wanted; Update acts on it from the game loop.
		/// </summary>
		private bool reinit = false;

		/// <summary>
		/// Seconds of adventure play between reset votes, followed by the lengths of a reset vote
		/// and of an adventure vote.
		/// </summary>
		private float timeBetweenResetVotes = 1200;
		private float timeForResetVote = 300;

		private float timeForAdventureVote = 60;

		/// <summary>
		/// Countdown to the next reset vote; it runs only while an adventure is in progress.
		/// </summary>
		private float timeToResetVote = 0;

		/// <summary>
		/// The most recent successful commands, capped at 20 and mirrored to
		/// executed_commands_list.txt.
		/// </summary>
		protected LinkedList<string> commands = new LinkedList<string>();

		private TwitchPlaysVoteHandler voteHandler = new TwitchPlaysVoteHandler();

		/// <summary>
		/// Reads the connection settings once, so a settings change needs a new handler.
		/// </summary>
		public TwitchPlaysHandler()
		{
			channels = GameSettings.TwitchPlaysListenChannels;
			oauthtoken = GameSettings.TwitchPlaysOAuth;
			nickname = GameSettings.TwitchPlaysNickname;
			parser = new TwitchCommandParser(this);
			buttonManager = new TwitchPlaysActiveButtonManager();
			data = new byte[512];
			timeToResetVote = timeBetweenResetVotes;
		}

		public void SetGameController(CrusadersGameController controller)
		{
			this.controller = controller;
			parser.SetGameController(controller);
		}

		/// <summary>
		/// Opens the connection and logs in synchronously, blocking the caller on the welcome read.
		/// Only one read is made, so the welcome text may be partial or hold several lines. Every
		/// configured channel is then joined; the replies to the joins are read later by
		/// WaitForCommands.
		/// </summary>
		public void Init()
		{
			reinit = false;
			client = new TcpClient(GameSettings.TwitchPlaysHost, port);
			stream = client.GetStream();

			string connectMsg = "PASS oauth:" + oauthtoken + "\r\n" +
				"NICK " + nickname + "\r\n";

			byte[] connectData = Encoding.ASCII.GetBytes(connectMsg);
			stream.Write(connectData, 0, connectData.Length);

			LogToFile("INIT LOG: Sent Login");

			string welcomeMsg = string.Empty;

			int byteCount = stream.Read(data, 0, data.Length);
			welcomeMsg = Encoding.ASCII.GetString(data, 0, byteCount);

			LogToFile("INIT LOG: Received WELCOME: "+welcomeMsg);

			foreach (string channel in channels)
			{
				string joinMsg = "JOIN #" + channel + "\r\n";
				byte[] joinData = Encoding.ASCII.GetBytes(joinMsg);
				stream.Write(joinData, 0, joinData.Length);
				LogToFile("INIT LOG: Sent channel " + channel + "join.");
			}
		}

		public void QueueCommand(TwitchPlaysCommand command)
		{
			queuedCommands.AddLast(command);
		}

		/// <summary>
		/// Runs at most one queued command. The command is removed before Run, so one that throws
		/// is logged and dropped, not retried.
		/// </summary>
		public void ExecuteAvailableCommand()
		{
			if (!executingCommand && queuedCommands.Count > 0)
			{
				executingCommand = true;
				try {
					TwitchPlaysCommand command = queuedCommands.First.Value;
					queuedCommands.RemoveFirst();
					command.Run();
				} catch (Exception e)
				{
					LogToFile("ERROR: Exception while processing a command " + e.Message + " \n" + e.StackTrace);
				}
				executingCommand = false;

			}
		}

		/// <summary>
		/// Starts the reader thread only if none is running; running is set before the thread
		/// starts so its loop does not exit at once. The reiniting argument is not read.
		/// </summary>
		public void Start(bool reiniting = false)
		{
			if (!running)
			{
				try
				{
					ThreadStart starter = WaitForCommands;

					Thread writeThread = new Thread(starter);
					running = true;
					writeThread.Start();
				}
				catch (Exception e)
				{
					LogToFile("Start ERROR: " + e.Message + " \n" + e.StackTrace);
				}
			}
		}

		/// <summary>
		/// Closes the connection without asking for a reconnect.
		/// </summary>
		public void Stop()
		{
			if (running)
			{
				Disconnect(false);
			}
		}

		/// <summary>
		/// Reader-thread loop: each pass collects a batch, handles each of its lines, then sleeps
		/// 50 ms, and the loop ends once Disconnect has cleared running.
		/// </summary>
		public void WaitForCommands()
		{
			while (running)
			{
				byte[] readData = new byte[1024];
				StringBuilder readBuilder = new StringBuilder();

				int bytes = 0;
				// Reads until the socket has nothing buffered. The batch is then handled line by
				// line below.
				do
				{
					try
					{
						// Blocks until data arrives or the stream is closed.
						bytes = stream.Read(readData, 0, readData.Length);
					} catch (Exception)
					{
						// After Stop the closed stream fails the read; running is then false and no
						// reconnect is asked.
						Disconnect(running);
						break;
					}
					// Decoded as ASCII; because the batch is joined before splitting, a line cut
					// across two reads of the same batch comes back whole.
					readBuilder.AppendFormat("{0}", Encoding.ASCII.GetString(readData, 0, bytes));

				} while (running && stream.DataAvailable);



				// Each line of the batch is its own message; the trailing line break is dropped first,
				// so an empty read still counts as one empty message.
				foreach (string line in readBuilder.ToString().TrimEnd('\r', '\n').Split(new string[] { "\r\n" }, StringSplitOptions.None))
				{
					switch (line)
					{
						// An IRC server's keepalive, which must be answered with PONG to keep the
						// connection open.
						case "PING :tmi.twitch.tv":
							try
							{
								byte[] sendData = Encoding.ASCII.GetBytes("PONG :tmi.twitch.tv\r\n");
								stream.Write(sendData, 0, sendData.Length);
							
							}
							catch (Exception exc)
							{
								LogToFile("COMMAND ERROR: Could not Pong \n" + exc.Message+ "\n"+exc.StackTrace);
								Disconnect();
								break;
							}
							break;

						default:
							try
							{
								string m = line;
								// Splits on every colon. Example: ':name!name@host PRIVMSG #chan
								// :go left' gives '', 'name!name@host PRIVMSG #chan ' and 'go
								// left', and the sender is the part before '!'. A colon inside the
								// chat text adds more pieces, and only the text before it reaches
								// the parser.
								string[] result = m.Split(':');

								if (result.Length >= 3)
								{
									string[] dataSection = result[1].Split(' ');
									// dataSection[1] is the IRC command word; other three-part
									// lines are skipped without counting as invalid.
									if (dataSection[1] == "PRIVMSG")
									{
										string userName = (dataSection[0].Split('!'))[0];
										string command = result[2].Trim();

										parser.Parse(command, userName);
									}
								}
								else
								{
									LogToFile("WARNING: Non Ping Non Command Message Received: " + line);

									invalidMessagesReceived++;
									if (invalidMessagesReceived > 50)
									{
										invalidMessagesReceived = 0;
										Disconnect();
										break;

									}
								}
							}
							catch (Exception exc)
							{
								LogToFile("COMMAND ERROR: Error receiving and processing a command\n"+exc.Message+"\n"+exc.StackTrace);
								Debug.LogError("Error receiving and processing a command: " + exc.Message+"\n"+exc.StackTrace);
								// Any exception from handling the line, the parser's own included,
								// drops the connection and asks Update for a reconnect.
								Disconnect();
								break;
							}
							break;
					}
				}

				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Empties the command list file, loads the inventory data and blanks the vote file.
		/// </summary>
		public void RunFirstTimeStartCleanup()
		{
			LocalFiles.Instance.SaveFileContentsToCache("executed_commands_list.txt", string.Empty);
			inventory.SetInventoryData();
			voteHandler.StopActiveVote();
		}

		/// <summary>
		/// Sends to the first listed channel only. Messages past 19 in a 30-second window are
		/// dropped, not queued. The window restarts only when a call comes after 30 seconds, and
		/// that check runs after sending.
		/// </summary>
		public void SendMessageToChat(string message)
		{
			if (numSent < 19)
			{
				string sendMsg = "PRIVMSG #" + channels[0]+ " :" + message+ "\r\n";
				byte[] sendData = Encoding.ASCII.GetBytes(sendMsg);
				stream.Write(sendData, 0, sendData.Length);
				numSent++;
			}
			if (startSending.AddSeconds(30) <= DateTime.Now)
			{
				startSending = DateTime.Now;
				numSent = 0;
			}
		}

		/// <summary>
		/// Closing the stream and client ends a blocked read in the reader thread; reinit tells
		/// Update whether to reconnect on its next call.
		/// </summary>
		public void Disconnect(bool shouldReinit = true)
		{
			LogToFile("LOG: Disconnecting should reinit is: "+ (shouldReinit ? "true": "false"));
			running = false;
			stream.Close();
			client.Close();
			reinit = shouldReinit;
		}

		/// <summary>
		/// Game-loop tick: reconnects if asked, runs one queued command, advances the active vote
		/// and counts down to the next reset vote.
		/// </summary>
		public void Update(float timeElapsed)
		{
			if (reinit)
			{
				try
				{
					// A failed reconnect calls Disconnect again, which sets reinit, so the attempt
					// repeats on the next frame.
					Init();
					Start(true);
				}
				catch (Exception e)
				{
					LogToFile("UPDATE REINIT ERROR:\n" + e.Message+"\n"+e.StackTrace);
					Disconnect();
					return;
				}
			}

			ExecuteAvailableCommand();

			if (voteHandler.HasActiveVote)
			{
				voteHandler.Update(timeElapsed);
			}


			// The countdown pauses while no adventure is active, so reset votes start only during
			// play.
			if (controller != null && controller.UserData.ObjectiveHandler.CurrentAdventure != null)
			{
				timeToResetVote -= timeElapsed;

				if (timeToResetVote <= 0)
				{
					timeToResetVote = timeBetweenResetVotes;
					StartResetVote();
				}
			}
		}

		/// <summary>
		/// Never throws, so a failed log write cannot break the reader thread or the game loop.
		/// </summary>
		public void LogToFile(string message)
		{
			try
			{
				Debug.LogWarning(message);

				message = System.DateTime.Now.ToString("t") + " " + System.DateTime.Now.ToString("t") + ": " + message + "\n";

				LocalFiles.Instance.AppendToFile("TwitchPlaysLog.txt", message);
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Builds a Yes/No vote on resetting the current adventure; the labels Yes and No make the
		/// vote handler apply its 75% rule. The details list the expected reset currency and, only
		/// when the adventure goals are complete, the adventure rewards.
		/// </summary>
		public void StartResetVote()
		{
			var campaignVote = new System.Collections.Generic.List<VoteData>

			{
				new VoteData("Yes", true),
				new VoteData("No", false)		
			};


			AdventureDef curAdventure = CrusadersGame.User.UserData.Instance.ObjectiveHandler.CurrentAdventure;
			int graphicId = curAdventure.CampaignDef.ResetCurrency.GraphicID;
			string name = curAdventure.CampaignDef.ResetCurrency.Name;

			UserResetHandler.ResetInfo resetInfo = UserData.Instance.ResetHandler.GenerateCurrentResetInfo();
			double estimatedReward = resetInfo.ResetCurrency + resetInfo.ResetCurrencyAmountBonus;
			double prevReset = UserData.Instance.CurrentCampaignResetCurrency.CurrentAmount;
			// Gain as a percent of the currency already held, with Max(1, …) keeping the divisor
			// at least 1. Example: a reward of 50 with 200 held gives 25; a reward of 3 with 500
			// held gives 0.6, which casts to 0 and shows '< 1% increase'.
			double percentIncrease = 100 * (estimatedReward / System.Math.Max(1, prevReset));
			string increaseText = string.Empty;
			if (estimatedReward == 0)
			{
				increaseText = "(0% increase)";
			}
			else if (((int)percentIncrease) == 0)
			{
				increaseText = "(< 1% increase)";
			}
			else
			{
				increaseText = "(" + Utils.FormatBigNumber(percentIncrease, true) + "% increase)";
			}

			string resetDetails = "Current adventure goals are " + (curAdventure.LocalComplete ? string.Empty : "NOT ") + "Complete.<br/>Completing will yield:";
			resetDetails += "<br/>" + name + ": +" + Utils.FormatBigNumber(estimatedReward, false);
			// With nothing held, the percent text is left out.
			resetDetails += (prevReset == 0 ? string.Empty : " " + increaseText);

			List<AdventureRewardData> rewards = curAdventure.Repeatable ? curAdventure.RepeatRewards : curAdventure.FirstRewards;
			if (curAdventure.LocalComplete)
			{
				foreach (AdventureRewardData reward in rewards)
				{
					resetDetails += "<br/>" + reward.Description;
					if (reward.Type != AdventureRewardData.RewardType.Crusader)
					{
						resetDetails += ": +" + Utils.FormatBigNumber(reward.Amount, false);
					}
				}
			}





			// No winner callback is passed here.
			voteHandler.StartVote(timeForResetVote, campaignVote, ResetVoteComplete, null, "Do you want to Reset? (Requires 75% Yes vote)", resetDetails);


		}
		private void ResetVoteComplete(VoteData winner)
		{
			// Resets only when Yes won and has at least one vote.
			if (winner != null && (bool)winner.Data && winner.NumVotes > 0)
			{
				controller.UserData.ResetHandler.GenerateAndAssignCurrentResetInfo();
				controller.UserData.ResetHandler.StartReset(true);
			}
		}

		/// <summary>
		/// Fetches campaign details through a callback; the vote is built in RealStartCampaignVote.
		/// </summary>
		public void StartCamapaignVote()
		{
			UserData.Instance.ObjectiveHandler.GetCampaignDetails(RealStartCampaignVote);
		}

		/// <summary>
		/// Sorts eligible adventures into three groups and builds up to four options plus Reroll:
		/// the cheapest affordable event adventure, then the lowest-scored regular adventures up to
		/// three options, then free-play adventures up to four. Example: 1 event, 5 regular and 2
		/// free-play give 1 event, 2 regular, 1 free-play and Reroll.
		/// </summary>
		private void RealStartCampaignVote(List<CampaignDef> userCamapigns, ResetDetailsData resetDetailsData)
		{
			List<KeyValuePair<AdventureDef, int>> adventureListForVote = new List<KeyValuePair<AdventureDef, int>>();

			List<AdventureDef> freePlayAdventures = new List<AdventureDef>();
			List<AdventureDef> eventsAdventures = new List<AdventureDef>();
			foreach (var campaign in userCamapigns)
			{
				foreach (AdventureDef adventure in campaign.GetAdventures())
				{
					// Skips QA-only and locked adventures, and non-repeatable ones that were
					// already completed.
					if (adventure.IsQAOnly || adventure.Locked || (!adventure.Repeatable && adventure.PreviouslyCompleted))
					{
						continue;
					}
					else if (adventure.IsFreePlay)
					{
						// A free-play event adventure is dropped only when its event is active and
						// the tokens fall short; with an inactive or missing event it stays in the
						// free-play group.
						if (adventure.EventID != null && adventure.EventID > 0)
						{
							SpecialEventHandler eventHandler = UserData.Instance.SpecialEvents.GetEvent(adventure.EventID.GetValueOrDefault(0), -1);
							if (eventHandler != null && eventHandler.Active)
							{
								if (adventure.EventTokenCost.GetValueOrDefault(0) > eventHandler.EventToken.DisplayCount)
								{
									continue;
								}
							}
						}
						freePlayAdventures.Add(adventure);
					}
					else if (adventure.EventID != null && adventure.EventID > 0)
					{
						// A non-free-play event adventure is offered only if its event is active
						// and its token cost is affordable.
						SpecialEventHandler eventHandler = UserData.Instance.SpecialEvents.GetEvent(adventure.EventID.GetValueOrDefault(0), -1);
						if (eventHandler != null && eventHandler.Active)
						{
							if (adventure.EventTokenCost.GetValueOrDefault(0) <= eventHandler.EventToken.DisplayCount)
							{
								eventsAdventures.Add(adventure);
							}
						}
					}
					else
					{
						// Score is ten per difficulty step minus a random amount, so easier
						// adventures sort first while close ones vary in order. Example:
						// difficulty 2 and a random 4 give 16.
						int baseValua = 0;
						baseValua += 10 * (int)adventure.Difficulty;
						baseValua -= Utils.GetRandom(0, 10);

						var item = new KeyValuePair<AdventureDef, int>(adventure, baseValua);
						adventureListForVote.Add(item);
					}

				}
			}

			adventureListForVote.Sort((KeyValuePair<AdventureDef, int> k1, KeyValuePair<AdventureDef, int> k2) =>
			{
				return k1.Value - k2.Value;
			});

			freePlayAdventures.Sort((AdventureDef f1, AdventureDef f2) =>
			{
				// The comparer returns a random result, so the free-play order varies from vote to
				// vote instead of following a key.
				return Utils.GetRandom(-1, 1);
			});

			eventsAdventures.Sort((AdventureDef k1, AdventureDef k2) =>
			{
				// Lowest token cost first, so the single event option is the cheapest affordable
				// one.
				return k1.EventTokenCost.GetValueOrDefault(0) - k2.EventTokenCost.GetValueOrDefault(0);
			});

			var voteOptions = new List<VoteData>();
			if (eventsAdventures.Count > 0)
			{
				AdventureDef a = eventsAdventures[0];
				VoteData data = new VoteData(a.CampaignDef.Name + ": " + a.Name, a.ID);
				voteOptions.Add(data);
			}
			
			int addNum = Math.Min(adventureListForVote.Count, 3- voteOptions.Count) ;
			for (int i = 0; i < addNum; i++)
			{
			
					AdventureDef d = adventureListForVote[i].Key;
					
					VoteData data = new VoteData(d.CampaignDef.Name + ": " + d.Name, d.ID);
					voteOptions.Add(data);
			
			}

			addNum = Math.Min(freePlayAdventures.Count, 4 - voteOptions.Count);
			for (int i = 0; i < addNum; i++)
			{
				AdventureDef d = freePlayAdventures[i];
				VoteData data = new VoteData(d.CampaignDef.Name + ": " + d.Name, d.ID);
				voteOptions.Add(data);

			}

			// Data -1 marks Reroll; AdventureVoteCompleted starts a fresh vote when it wins.
			VoteData reroll = new VoteData("Reroll", -1);
			voteOptions.Add(reroll);

			Debug.LogError("STARING CAMPAIGN VOTE");
			// ShowAdventureDialog runs each time the leader changes, to preview the leading
			// adventure on the map.
			voteHandler.StartVote(timeForAdventureVote, voteOptions, AdventureVoteCompleted, ShowAdventureDialog, "Vote for the adventure you would like to do", string.Empty);
		}



		/// <summary>
		/// Previews the leading option. When no adventure is found for the ID, an open location
		/// dialog is closed and nothing else is shown. Otherwise an open dialog for the same
		/// location is reused, or one is opened from the campaign map, and the adventure is
		/// selected.
		/// </summary>
		private void ShowAdventureDialog(VoteData winner)
		{
			int adventureId = (int)winner.Data;

			var advDef = CrusadersGameDataSet.Instance.GetAdventureDefByID(adventureId);
			var location = advDef ==null ? null: CrusadersGameDataSet.Instance.GetLocationDefByID(advDef.LocationID);

			LocationAdventuresDialog adventureDialog = (LocationAdventuresDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.CampaignMap.LocationAdventuresDialog");
			if (adventureDialog != null)
			{
				if (adventureDialog.LocationDef != location || advDef == null)
				{
					adventureDialog.Hide(true);
					adventureDialog = null;
				}
			}

			if (advDef != null)
			{
				if (adventureDialog == null)
				{
					var campaignMap = (CampaignMapDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.CampaignMap.CampaignMapDialog");
					// Expects the campaign map dialog to be open; its user campaign list is
					// preferred over the adventure's own campaign definition.
					List<CampaignDef> campaigns = campaignMap.UserCampaignDefs;
					CampaignDef targetCampaign = null;

					foreach (var campaign in campaigns)
					{
						if (campaign.ID == advDef.CampaignID)
						{
							targetCampaign = campaign;
						}
					}
					if (targetCampaign == null)
					{
						targetCampaign = advDef.CampaignDef;
					}


					adventureDialog = (LocationAdventuresDialog)CrusadersGame.Dialogs.GameDialogs.Instance.ShowLocationAdventuresDialog(campaignMap,
							location, targetCampaign.GetAdventuresAtLocation(advDef.LocationID),
						UserData.Instance.ObjectiveHandler, true, null);
				}
					
				adventureDialog.AdventureItemSelected(advDef);
			}				
		}

		private void AdventureVoteCompleted(VoteData winner)
		{
			// No winner, no votes or a Reroll win each start a new adventure vote at once, so
			// voting repeats until a real adventure wins.
			if (winner == null || (int)winner.Data < 0 || winner.NumVotes == 0)
			{
				StartCamapaignVote();
			}
			else
			{
				UserData.Instance.ObjectiveHandler.SelectAdventure((int)winner.Data, CampaignStarted);
			}
		}

		/// <summary>
		/// On success, tells the reset handler that a new objective was picked and closes the
		/// location and map dialogs; on failure nothing is done and no new vote starts.
		/// </summary>
		private void CampaignStarted(bool success)
		{
			if (success)
			{
				UserData.Instance.ResetHandler.NewObjectiveSelected();


				LocationAdventuresDialog adventureDialog = (LocationAdventuresDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.CampaignMap.LocationAdventuresDialog");
				if (adventureDialog != null)
				{
					adventureDialog.Hide(false);
				}


				var campaignMap = (CampaignMapDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.CampaignMap.CampaignMapDialog");
				if (campaignMap != null)
				{
					campaignMap.Hide(false);
				}
				
			}
		}

		/// <summary>
		/// Keeps the last 20 commands and rewrites the whole file on each call, newest last.
		/// </summary>
		public void AddSuccessfulCommand(string commandString)
		{
			commands.AddLast(commandString);
			if (commands.Count > 20)
			{
				commands.RemoveFirst();
			}

			LocalFiles.Instance.SaveFileContentsToCache("executed_commands_list.txt", string.Join("\n", commands.ToArray()));
		}

		/// <summary>
		/// A vote that arrives while no vote is running is ignored.
		/// </summary>
		public void CastVote(string voter, int voteIdx)
		{
			Debug.Log("Castign vote for " + voter + " " + voteIdx);
			if (voteHandler.HasActiveVote)
			{
				voteHandler.VoteCast(voter, voteIdx);

			}
		}

	}
}
