/*
 * Holds the settings for one tutorial step: blockers, allowed UI, arrow target, dialog text and
 * placement, options to add or remove, actions, and four condition trees (pre-skip, skip, start,
 * done). ReadData reads id, name and order, then passes the "details" sub-dictionary to ReadFrom,
 * which fills fields key by key and may rewrite DoneConditions and StartConditions after parsing
 * them. Condition data becomes a tree of And, Or, Not and Leaf nodes, and GetAllConditions
 * flattens any tree into its leaf name-and-params pairs. Dialog placement is stored as
 * PositionElement values, which GetPosition turns into screen coordinates when the dialog is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CrusadersGame.Defs;
using UnityGameEngine.Utilities;

using UnityGameEngine.Data;
using UnityEngine;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Tutorial
{
	public class TutorialStateDef : DataDef
	{
		public enum PositionAxis
		{
			X,
			Y
		}

		public enum BlockerMode
		{
			All,
			Top,
			Bottom,
			Formation,
			Right
		}

		public enum Direction
		{
			Up,
			Left,
			Down,
			Right
		}

		public enum PositionType
		{
			Pixels,
			Percentage,
			FromCenter,
			FromBottomUI
		}

		/// <summary>
		/// One arrow between two formation positions, filled from "formation_arrows" two numbers at
		/// a time.
		/// </summary>
		public struct FormationArrow
		{
			public int From;
			public int To;
		}

		public struct PositionElement
		{
			public double Value;
			public PositionType Type;

			/// <summary>
			/// Maps Value to a coordinate on one axis of length screenSize for an element of the
			/// given size. Pixels: a non-negative value counts from the start, and a negative value
			/// counts back from the far edge (screen 1000, size 200, Value -50 gives 750).
			/// Percentage scales the free space, so 50% with the same numbers gives 400. FromCenter
			/// offsets from the middle, and for negative values also subtracts size so the element
			/// ends at the offset.
			/// </summary>
			public double GetPosition(double screenSize, double min, double max, double size = 0, UIController uiController = null)
			{
				double result = 0;
				if (Type == PositionType.Pixels)
				{
					if (Value < 0)
						result = screenSize - size + Value; // From bottom/right
					else
						result = Value;
				}
				if (Type == PositionType.Percentage)
					result = (screenSize - size) * (Value / 100);
				if (Type == PositionType.FromCenter)
				{
					result = (screenSize * 0.5) + Value;
					if (Value < 0)
						result -= size;
				}
				if (Type == PositionType.FromBottomUI)
				{
					double screenHeight = screenSize;
					if (uiController != null)
					{
						// The reference line is the top of the bottom bar, scaled by the UI scale;
						// with no controller the full screen size is used. This branch returns
						// early, so its result is not clamped to min and max.
						screenHeight = screenSize - (uiController.BottomBar.BarHeight * GameSettings.UIScale);
					}
					return screenHeight + Value - (Value < 0 ? size : 0);
				}

				// A Type that matches no branch leaves result at 0 before clamping.
				return Math.Max(min, Math.Min(max, result));
			}
		}

		public struct NameAndParams
		{
			public string Name;
			public string[] Params;
		}

		/// <summary>
		/// GetAllConditions appends every leaf in depth-first order, ignoring the And, Or and Not
		/// logic. It therefore lists which conditions a tree mentions, not whether the tree holds.
		/// </summary>
		public abstract class ConditionNode
		{
			public abstract void GetAllConditions(List<NameAndParams> outList);
		}

		public class ConditionsAnd : ConditionNode
		{
			public List<ConditionNode> Children = new List<ConditionNode>();

			public override void GetAllConditions(List<NameAndParams> outList)
			{
				for (int nodeIter = 0; nodeIter < Children.Count; ++nodeIter)
				{
					Children[nodeIter].GetAllConditions(outList);
				}
			}
		}

		public class ConditionsOr : ConditionNode
		{
			public List<ConditionNode> Children = new List<ConditionNode>();

			public override void GetAllConditions(List<NameAndParams> outList)
			{
				for (int nodeIter = 0; nodeIter < Children.Count; ++nodeIter)
				{
					Children[nodeIter].GetAllConditions(outList);
				}
			}
		}

		public class ConditionNot : ConditionNode
		{
			public ConditionNode Child;

			public override void GetAllConditions(List<NameAndParams> outList)
			{
				// ParseConditions sets Child on every ConditionNot it builds.
				Child.GetAllConditions(outList);
			}
		}

		public class ConditionLeaf : ConditionNode
		{
			public NameAndParams Value;

			public override void GetAllConditions(List<NameAndParams> outList)
			{
				outList.Add(Value);
			}
		}

		public bool PauseGame = true;
		public int Index;
		/// <summary>
		/// No key in ReadFrom sets these three flags, so they keep these starting values after
		/// loading.
		/// </summary>
		public bool ChangedAreaSinceLastRan = true;
		public bool HasEverBeenStarted = false;
		public bool CompletedAsProTipStyle = false;
		public List<BlockerMode> Blockers = new List<BlockerMode>();
		public double? BlockerDelay = null;
		public List<NameAndParams> AllowedUI = new List<NameAndParams>();

		public bool CompletedWhenDone = true;
		public bool SaveComplete = true;

		public HashSet<int> StickyCompletedDoneConditions = null;
		public Action OnStickyDoneConditionsChanged = null;

		public List<FormationArrow> FormationArrows = new List<FormationArrow>();
		public bool ContinueOnCloseButton = true;

		public ConditionNode PreSkipConditions;
		public ConditionNode SkipConditions;
		public ConditionNode StartConditions;
		public ConditionNode DoneConditions;
		public bool DoneConditionsSticky;
		public NameAndParams? ArrowTarget = null;
		public Direction ArrowDirection;
		public bool TargetIsCircled;
		public bool ShowCloseButton = false;
		public int? CloseButtonWaitTimer = null;
		public List<string> AddOptions = new List<string>();
		public List<string> RemoveOptions = new List<string>();
		public List<string> RemoveAfterOptions = new List<string>();
		public List<NameAndParams> Actions = new List<NameAndParams>();
		public List<NameAndParams> QuitEarlyActions = new List<NameAndParams>();
		public bool PopWizard = true;
		public string Name = string.Empty;

		public string DialogText;
		public string Sound;
		public Dictionary<string, object> Analytics;
		public string ProtipGotoStateWhenDone = null;
		public string ProtipAlwaysGotoStateWhenDone = null;
		public int? DialogSizeX = null;
		public int? DialogSizeY = null;
		public int? DialogHeroID = null;
		public int? PortraitID = null;
		public string SpeakerName;
		public bool ArrowHighlight = false;
		/// <summary>
		/// The default of 100% on both axes puts the dialog at the bottom-right: with Percentage,
		/// 100% of (screenSize - size) puts the far edge of the dialog on the screen edge.
		/// </summary>
		public PositionElement DialogX = new PositionElement() { Value = 100, Type = PositionType.Percentage };
		public PositionElement DialogY = new PositionElement() { Value = 100, Type = PositionType.Percentage };

		private int order;

		public int Order { get { return order; } }

		/// <summary>
		/// The base gets null, and all fields are filled later by ReadData and ReadFrom.
		/// </summary>
		public TutorialStateDef()
			: base(null)
		{
		}

		/// <summary>
		/// Splits on every comma: the first piece is the name and the rest are params. "a,b,c"
		/// gives Name "a" and Params ["b","c"], and "a" gives an empty Params array. There is no
		/// escaping, so a param cannot contain a comma.
		/// </summary>
		private static NameAndParams ParseNameAndParams(string input)
		{
			string[] nameAndParams = input.Split(',');
			return new NameAndParams()
			{
				Name = nameAndParams[0],
				Params = nameAndParams.Skip(1).ToArray()
			};
		}

		/// <summary>
		/// Every key is optional, and a missing key leaves the field's default. In a few places a
		/// step depends on an earlier one, as noted below.
		/// </summary>
		public void ReadFrom(Dictionary<string, object> details)
		{
			if (details.ContainsKey("name"))
			{
				Name = SafeRead.GetString(details, "name");
			}
			if (details.ContainsKey("blocker_mode"))
			{
				// Tokens are matched exactly, and unknown ones are skipped. "ui" adds both Top and
				// Bottom, and a repeated token adds its mode again. No token here maps to
				// BlockerMode.Right.
				string[] blockers = SafeRead.GetString(details, "blocker_mode").Split(',');
				foreach (string blockerVal in blockers)
				{
					switch (blockerVal)
					{
						case "all":
						Blockers.Add(BlockerMode.All);
						break;

						case "top":
						Blockers.Add(BlockerMode.Top);
						break;

						case "bottom":
						Blockers.Add(BlockerMode.Bottom);
						break;

						case "ui":
						Blockers.Add(BlockerMode.Top);
						Blockers.Add(BlockerMode.Bottom);
						break;

						case "formation":
						Blockers.Add(BlockerMode.Formation);
						break;
					}
				}

				// blocker_delay is read only when blocker_mode is present.
				if (details.ContainsKey("blocker_delay"))
				{
					BlockerDelay = SafeRead.Double(details, "blocker_delay");
				}
			}

			if (details.ContainsKey("allow_ui"))
			{
				AllowedUI = SafeRead.ListString(details, "allow_ui")
					.Select(a => ParseNameAndParams(a))
					.ToList();
			}

			if (details.ContainsKey("pause"))
			{
				PauseGame = SafeRead.Bool(details, "pause");
			}
			if (details.ContainsKey("arrow_target"))
			{
				ArrowTarget = ParseNameAndParams(SafeRead.GetString(details, "arrow_target"));
			}
			if (details.ContainsKey("arrow_dir"))
			{
				// An unrecognised direction leaves ArrowDirection at its current value, which is
				// Up (the first enum member) unless it was set earlier.
				switch (SafeRead.GetString(details, "arrow_dir"))
				{
					case "up":
					ArrowDirection = Direction.Up;
					break;

					case "right":
					ArrowDirection = Direction.Right;
					break;

					case "down":
					ArrowDirection = Direction.Down;
					break;

					case "left":
					ArrowDirection = Direction.Left;
					break;
				}
			}
			if (details.ContainsKey("circle_target"))
			{
				TargetIsCircled = SafeRead.Bool(details, "circle_target");
			}
			if (details.ContainsKey("pre_skip_conditions"))
			{
				PreSkipConditions = ParseConditions(details["pre_skip_conditions"]);
			}
			if (details.ContainsKey("skip_conditions"))
			{
				SkipConditions = ParseConditions(details["skip_conditions"]);
			}
			if (details.ContainsKey("start_conditions"))
			{
				StartConditions = ParseConditions(details["start_conditions"]);
			}
			if (details.ContainsKey("done_conditions"))
			{
				DoneConditions = ParseConditions(details["done_conditions"]);
			}
			// This key can only turn the flag on, never off.
			if (details.ContainsKey("done_conditions_sticky") && SafeRead.Bool(details, "done_conditions_sticky"))
			{
				DoneConditionsSticky = true;
			}

			if (details.ContainsKey("completed_when_done"))
			{
				CompletedWhenDone = SafeRead.Bool(details, "completed_when_done");
			}
			if (details.ContainsKey("when_done"))
			{
				ProtipGotoStateWhenDone = SafeRead.GetString(details, "when_done");
			}
			if (details.ContainsKey("always_when_done"))
			{
				ProtipAlwaysGotoStateWhenDone = SafeRead.GetString(details, "always_when_done");
			}
			// This check comes after the condition keys are read, so a state with no
			// start_conditions does not save completion by default. The explicit save_complete
			// below runs after it and overrides it; swapping the two would discard the explicit
			// value.
			if (StartConditions == null)
			{
				SaveComplete = false;
			}
			if (details.ContainsKey("save_complete"))
			{
				SaveComplete = SafeRead.Bool(details, "save_complete");
			}
			if (details.ContainsKey("dialog_text"))
			{
				var key = SafeRead.GetString(details, "dialog_text");
				// The value is used as a text key when one exists, and is otherwise shown as
				// literal text.
				if (CrusadersGameDataSet.Instance.TextDefinesByKey.ContainsKey(key))
				{
					DialogText = CrusadersGameDataSet.Instance.GetTextDefineByKey(key);
				}
				else
				{
					DialogText = key;
				}
			}

			if (details.ContainsKey("dialog_hero_id"))
				DialogHeroID = SafeRead.Int(details, "dialog_hero_id");

			if (details.ContainsKey("portrait_id"))
				PortraitID = SafeRead.Int(details, "portrait_id");

			if (details.ContainsKey("speaker_name"))
			{
				SpeakerName = SafeRead.GetString(details, "speaker_name");
			}
			if (details.ContainsKey("show_close_button"))
			{
				// Accepts a bool, or a number that turns the button on and is stored as its wait
				// timer.
				if(SafeRead.IsType<bool>(details, "show_close_button"))
				{
					ShowCloseButton = SafeRead.Bool(details, "show_close_button");
				}
				else
				{
					ShowCloseButton = true;
					CloseButtonWaitTimer = SafeRead.Int(details, "show_close_button");
				}
			}
			if (details.ContainsKey("finish_on_close_button"))
			{
				// Parsed like show_close_button and overrides it when both keys are given. It also
				// makes closing the tutorial an alternative way to finish the state.
				if (SafeRead.IsType<bool>(details, "finish_on_close_button"))
				{
					ShowCloseButton = SafeRead.Bool(details, "finish_on_close_button");
				}
				else
				{
					ShowCloseButton = true;
					CloseButtonWaitTimer = SafeRead.Int(details, "finish_on_close_button");
				}

				var closedCondition = new ConditionLeaf()
				{
					Value = new NameAndParams()
					{
						Name = "tutorial_closed",
						Params = new string[0]
					}
				};
				// Adds "tutorial_closed" as an alternative to whatever done_conditions produced,
				// so it must run after that key is parsed. An existing Or gets one more child, and
				// any other node is wrapped, so done_conditions "a" becomes Or(tutorial_closed,
				// a).
				if (DoneConditions == null)
					DoneConditions = closedCondition;
				else if (DoneConditions is ConditionsOr)
					((ConditionsOr)DoneConditions).Children.Add(closedCondition);
				else
				{
					var prev = DoneConditions;
					DoneConditions = new ConditionsOr()
					{
						Children = new List<ConditionNode>()
						{
							closedCondition,
							prev,
						}
					};
				}
			}

			if (details.ContainsKey("continue_on_close_button"))
			{
				ContinueOnCloseButton = SafeRead.Bool(details, "continue_on_close_button");
			}
			// The state must then be completed elsewhere. Its Name is passed as the parameter, so
			// Name must already be set by the "name" key above or by ReadData. SaveComplete was
			// already decided above, so the start condition added here does not change it.
			if (details.ContainsKey("will_manually_complete") && SafeRead.Bool(details, "will_manually_complete"))
			{
				CompletedWhenDone = false;

				// Add extra 'and' condition to prevent start again if state has already been started before
				var stateStartedCondition = new ConditionLeaf()
				{
					Value = new NameAndParams()
					{
						Name = "state_not_started_before",
						Params = new string[] { Name }
					}
				};
				if (StartConditions == null)
					StartConditions = stateStartedCondition;
				else if (StartConditions is ConditionsAnd)
					((ConditionsAnd)StartConditions).Children.Add(stateStartedCondition);
				else
				{
					var prev = StartConditions;
					StartConditions = new ConditionsAnd()
					{
						Children = new List<ConditionNode>()
						{
							stateStartedCondition,
							prev,
						}
					};
				}
			}
			// These three keys replace the lists outright, so they must come before
			// this_state_options, which appends to them.
			if (details.ContainsKey("add_tutorial_options"))
			{
				AddOptions = SafeRead.ListString(details, "add_tutorial_options");
			}
			if (details.ContainsKey("remove_tutorial_options"))
			{
				RemoveOptions = SafeRead.ListString(details, "remove_tutorial_options");
			}
			if (details.ContainsKey("remove_tutorial_options_after"))
			{
				RemoveAfterOptions = SafeRead.ListString(details, "remove_tutorial_options_after");
			}
			// Each option is added when the state runs and removed after it. With
			// add_tutorial_options ["a"] and this_state_options ["b"], AddOptions becomes
			// ["a","b"] and RemoveAfterOptions becomes ["b"].
			if (details.ContainsKey("this_state_options"))
			{
				var opts = SafeRead.ListString(details, "this_state_options");
				AddOptions.AddRange(opts);
				RemoveAfterOptions.AddRange(opts);
			}
			if (details.ContainsKey("tutorial_actions"))
			{
				Actions = SafeRead.ListString(details, "tutorial_actions")
					.Select(a => ParseNameAndParams(a))
					.ToList();
			}
			if (details.ContainsKey("quit_early_actions"))
			{
				QuitEarlyActions = SafeRead.ListString(details, "quit_early_actions")
					.Select(a => ParseNameAndParams(a))
					.ToList();
			}
			if (details.ContainsKey("pop_wizard"))
			{
				PopWizard = SafeRead.Bool(details, "pop_wizard");
			}
			if (details.ContainsKey("analytics"))
			{
				Analytics = SafeRead.DictStrObj(details, "analytics");
			}
			if (details.ContainsKey("dialog_loc"))
			{
				// Expects exactly "x,y", and any other number of parts keeps the default
				// placement. Each part goes through ParsePosition, which throws on text it cannot
				// parse as a number.
				string[] position = SafeRead.GetString(details, "dialog_loc").Split(',');

				if (position.Length == 2)
				{
					DialogX = ParsePosition(position[0], PositionAxis.X);
					DialogY = ParsePosition(position[1], PositionAxis.Y);
				}
			}
			if (details.ContainsKey("formation_arrows"))
			{
				string[] arrows = SafeRead.GetString(details, "formation_arrows").Split(',');
				// Reads the values in pairs and stops before an unpaired trailing value, so
				// "1,2,3" gives one arrow from 1 to 2. int.Parse throws on a non-numeric entry.
				for (int arrowIter = 0; arrowIter < arrows.Length - 1; arrowIter += 2)
				{
					FormationArrows.Add(new FormationArrow()
					{
						From = int.Parse(arrows[arrowIter]),
						To = int.Parse(arrows[arrowIter + 1])
					});
				}
			}
			if (details.ContainsKey("dialog_size_x"))
			{
				DialogSizeX = SafeRead.Int(details, "dialog_size_x");
			}
			if (details.ContainsKey("dialog_size_y"))
			{
				DialogSizeY = SafeRead.Int(details, "dialog_size_y");
			}
			if (details.ContainsKey("arrow_highlight"))
			{
				ArrowHighlight = SafeRead.Bool(details, "arrow_highlight");
			}
		}

		/// <summary>
		/// A list becomes an And of its parsed items. A dictionary with an "or" or "and" list
		/// becomes that node, checked in that order, and a "not" key becomes a negation. A string
		/// starting with '!' negates the rest, so "!!a" nests two Nots. Anything else, including a
		/// dictionary with none of these keys, becomes a leaf with an empty name.
		/// </summary>
		private ConditionNode ParseConditions(object input)
		{
			if (input is List<object>)
			{
				var andNode = new ConditionsAnd();
				andNode.Children.AddRange(((List<object>)input).Select(i => ParseConditions(i)));
				return andNode;
			}
			if (input is Dictionary<string, object>)
			{
				var dict = (Dictionary<string, object>)input;
				if (dict.ContainsKey("or") && dict["or"] is List<object>)
				{
					var orNode = new ConditionsOr();
					orNode.Children.AddRange(((List<object>)dict["or"]).Select(i => ParseConditions(i)));
					return orNode;
				}
				if (dict.ContainsKey("and") && dict["and"] is List<object>)
				{
					var andNode = new ConditionsAnd();
					andNode.Children.AddRange(((List<object>)dict["and"]).Select(i => ParseConditions(i)));
					return andNode;
				}
				if (dict.ContainsKey("not"))
				{
					return new ConditionNot()
					{
						Child = ParseConditions(dict["not"])
					};
				}
			}
			if (input is string)
			{
				string s = (string)input;
				if (s.Length > 0 && s[0] == '!')
					return new ConditionNot()
					{
						Child = ParseConditions(s.Substring(1))
					};
				else
					return new ConditionLeaf()
					{
						Value = ParseNameAndParams(s)
					};
			}
			return new ConditionLeaf()
			{
				Value = ParseNameAndParams(string.Empty),
			};
		}

		/// <summary>
		/// "center:-20" gives FromCenter -20. "bottom_ui:30" gives FromBottomUI on Y, but on X only
		/// the part after the colon is parsed. "50%" gives Percentage 50, and a plain number gives
		/// Pixels. Any other colon prefix falls through, and double.Parse then throws; empty input
		/// throws on the last-character check.
		/// </summary>
		private PositionElement ParsePosition(string input, PositionAxis axis)
		{
			if (input.Contains(":"))
			{
				var segments = input.Split(':');
				if (segments.Length == 2)
				{
					switch (segments[0])
					{

						case "center":
							return new PositionElement() { Value = double.Parse(segments[1]), Type = PositionType.FromCenter };

						case "bottom_ui":
							if (axis == PositionAxis.Y)
							{
								return new PositionElement() { Value = double.Parse(segments[1]), Type = PositionType.FromBottomUI };
							}
							return ParsePosition(segments[1], axis);
					}
				}
			}

			if (input[input.Length - 1] == '%')
			{
				return new PositionElement() { Value = double.Parse(input.Substring(0, input.Length - 1)), Type = PositionType.Percentage };
			}
			return new PositionElement() { Value = double.Parse(input), Type = PositionType.Pixels };
		}

		/// <summary>
		/// Name is set here before ReadFrom runs, so will_manually_complete can use it. A "name"
		/// key inside details replaces it.
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			ID = SafeRead.Int(data, "id");
			Name = SafeRead.GetString(data, "name");
			order = SafeRead.Int(data, "order");
			ReadFrom(SafeRead.DictStrObj(data, "details"));
		}
	}
}
