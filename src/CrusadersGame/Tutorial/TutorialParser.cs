/*
 * Turns a line-based tutorial script into an ordered list of TutorialStateDef. A #SCRIPT section
 * lists state names, and each "#STATES name [LOOP n]" section holds the JSON lines for that name.
 * The constructor collects both, then emits the lines of each listed name that has a section once
 * per loop. It runs those lines through FilterLines for IF/ELIF/ELSE/END and LIST/ENDLIST
 * commands, splits the result at #NEXT into JSON objects, and builds one state per object with
 * consecutive Index values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiniJSON;

namespace CrusadersGame.Tutorial 
{
	public class TutorialParser
	{
		private List< TutorialStateDef > states = new List< TutorialStateDef >();	
		public List< TutorialStateDef > States 
		{
			get { return this.states; }
		}

		private enum ParseMode
		{
			None,
			StateList,
			StateData
		}
		private struct StateInfo
		{
			public string[] Lines;
			/// <summary>
			/// Number of times the section is emitted; 1 unless LOOP was given.
			/// </summary>
			public int Loops;
		}

		private string[] lines;
		private string currentStateName;
		private ParseMode mode;
		private int currentLoops = 1;
		private List< string > currentLines = new List< string >();
		private Dictionary< string, StateInfo > stateData = new Dictionary< string, StateInfo >();
		private List< string > stateNames = new List< string >();
		
		public TutorialParser( string data )
		{
			// Lines are trimmed and blank ones dropped, so later code can read line[0] without a
			// range check.
			this.lines = data.Split( '\n' ).Select( l => l.Trim() ).Where( l => l.Length > 0 ).ToArray();
						
			this.mode = ParseMode.None;

			// Break up all the lines into individual state lines.
			foreach ( string line in lines )
			{
				// Ignore comments
				if ( line.IndexOf( "##" ) == 0 ) continue;

				// Handle Commands
				bool isCommand = false;
				// A lone # is not a command and falls through as data.
				if ( line[ 0 ] == '#' && line.Length > 1 )
				{
					string[] commandParams = line.Substring( 1 ).Split( ' ' );

					if ( commandParams[ 0 ] == "SCRIPT" )
					{
						// Flushes the section being collected before the mode switches.
						EndData();
						this.mode = ParseMode.StateList;
						isCommand = true;
					}

					if ( commandParams[ 0 ] == "STATES" && commandParams.Length >= 2 )
					{
						EndData();
						this.mode = ParseMode.StateData;
						this.currentStateName = commandParams[ 1 ];
						isCommand = true;
						this.currentLoops = 1;
						// LOOP is read only in the exact form "#STATES name LOOP n"; a non-numeric
						// n makes int.Parse throw.
						if ( commandParams.Length == 4 && commandParams[ 2 ] == "LOOP" )
						{
							this.currentLoops = int.Parse( commandParams[ 3 ] );
						}
					}
				}

				// Lines before the first #SCRIPT or #STATES arrive in mode None and are dropped.
				if ( !isCommand ) 
				{
					switch ( mode )
					{
						case ParseMode.StateList:
							this.stateNames.Add( line );
							break;

						case ParseMode.StateData:
							this.currentLines.Add( line );
							break;
					}
				}
			}

			// Stores the last section, which no following command flushes.
			EndData();

			// Now take the state lines and parse into states.
			int stateIndex = 0;
			foreach ( string name in this.FilterLines( this.stateNames.ToArray() ) )
			{
				// Listed names without a #STATES section produce no states.
				if ( this.stateData.ContainsKey( name ) )
				{
					StateInfo stateInfo = this.stateData[ name ];
					for ( int i = 0; i < stateInfo.Loops; i ++ )
					{
						// Each pass re-filters the same lines with its loop number. With LOOP 3
						// the section is emitted three times, and "IF loop 0", "IF loop 1" or "IF
						// loop 2" picks lines per pass.
						List< Dictionary< string, object > > json = this.GetStateJSON( this.FilterLines( stateInfo.Lines, i, stateInfo.Loops ).ToArray(), name );
						foreach ( Dictionary< string, object > dict in json )
						{
							TutorialStateDef state = new TutorialStateDef();						
							state.ReadFrom( dict );
							// Index counts across all sections and loops, so it matches each
							// state's position in States.
							state.Index = stateIndex;
							this.states.Add( state );
							stateIndex ++;
						}
					}
				}
			}
		}

		private List< Dictionary< string, object > > GetStateJSON( string[] lines, string stateName )
		{
			List< Dictionary< string, object > > result = new List< Dictionary<string, object> >();

			string state = string.Empty;
			for ( int i = 0; i < lines.Length; i ++ )
			{
				// #NEXT ends one JSON object. Lines are joined with no separator, and an empty
				// segment, such as two #NEXT in a row, adds nothing.
				if ( lines[i] == "#NEXT" )
				{
					if ( state.Length > 0 )
					{
						object json = Json.Deserialize( state );
						result.Add ( (Dictionary< string, object >)json );
					}

					state = string.Empty;
				}
				else
				{
					state += lines[ i ];
				}
			}

			if ( state.Length > 0 )
			{
				object json = Json.Deserialize( state );
				result.Add ( (Dictionary< string, object >)json );
			}

			return result;
		}

		private List<string> FilterLines( string[] lines, int index = 0, int numLoops = 1 )
		{
			// isList and lastListItem track an open LIST. conditionLevelCurrent is the nesting
			// depth of multi-line IFs, and conditionLevel is the depth whose branches are being
			// chosen, or null. ifMetStack holds, for each open IF, whether one of its branches was
			// already taken.
			bool isList = false;
			int lastListItem = 0;
			// Array of bools. True once we've hit and completed a "IF" statement, so we don't accidentally start
			// a new condition after that.
			Stack< bool > ifMetStack = new Stack<bool>();
			bool ignoreLines = false;
			int? conditionLevel = null;
			int conditionLevelCurrent = 0;

			List< string > result = new List<string>();
			foreach ( string line in lines )
			{
				bool isCommand = false;
				// It's a command, so do command stuff
				if ( line[ 0 ] == '#' && line.Length > 1 )
				{
					// Special case
					if ( !ignoreLines && line == "#NEXT" )
					{
						result.Add( line );
					}
					else
					{
						string[] commandParams = line.Substring( 1 ).Split( ' ' );
						
						if ( commandParams[ 0 ] == "ENDLIST" && isList )
						{
							// I suppose we could have just looped through the result here instead...
							for ( int i = lastListItem; i < result.Count - 1; i ++ )
							{
								// Appends a comma to every item between LIST and ENDLIST except
								// the last, so items a, b and c become "a,", "b," and "c".
								result[ i ] += ",";
							}
							isList = false;										
						}

						// IF starts at 0 for our levelling.
						if ( conditionLevelCurrent > 0 )
						{
							// END, ELSE and ELIF outside any multi-line IF are ignored by the
							// enclosing check. An END at the tracked depth closes that IF and, if
							// an outer IF is open, tracks it again. An END of a nested IF skipped
							// while hiding only lowers the depth.
							if ( commandParams[ 0 ] == "END" && conditionLevel != null )
							{
								if ( conditionLevelCurrent == conditionLevel.Value )
								{
									ignoreLines = false;
									conditionLevel = null;															
									ifMetStack.Pop();
									// Track the enclosing multi-line IF again, if there is one.
									if ( ifMetStack.Count > 0 )
									{
										conditionLevel = conditionLevelCurrent - 1;
									}
								}
								// get us out a level
								conditionLevelCurrent --;
							}

							if ( commandParams[ 0 ] == "ELSE" && conditionLevel != null )
							{
								if ( conditionLevelCurrent == conditionLevel.Value )
								{
									// Once a branch has run, ELSE hides the rest; otherwise its
									// lines are kept and the IF counts as met.
									if ( ifMetStack.Peek() )
									{
										ignoreLines = true;
									}
									else
									{
										ignoreLines = false;
										// You can't ELSE without the IF completed.
										ifMetStack.Pop();
										ifMetStack.Push( true );
									}
								}
							}

							if ( commandParams[ 0 ] == "ELIF" && conditionLevel != null )
							{
								if ( conditionLevelCurrent == conditionLevel.Value )
								{
									if ( ifMetStack.Peek() )
									{
										ignoreLines = true;
									}
									else
									{
										// An ELIF with no condition is false, like an IF. Trace:
										// IF a (false) hides lines, ELIF b (true) shows them and
										// marks the IF met, ELSE then hides, and END shows lines
										// again.
										ignoreLines = commandParams.Length == 1 || !this.CheckCondition( commandParams.Skip( 1 ).ToArray(), index );
										// You can't ELIF without the IF completed.									
										if ( !ignoreLines ) 
										{
											ifMetStack.Pop();							
											ifMetStack.Push( true );											
										}
									}
								}
							}
						}

						if ( commandParams[ 0 ] == "IF" )
						{
							// Any THEN in the line makes it a single-line IF, whose text after
							// THEN is kept when the condition holds.
							int thenIndex = line.IndexOf( "THEN" );
							// Already ignoring lines, no need to check this "if". Just add a level so we don't retain the
							// ignoreLines too long.
							if ( ignoreLines ) 
							{
								// A multi-line IF inside a hidden region only deepens the level,
								// so its END doesn't close the outer one; single-line IFs there
								// are dropped.
								if ( thenIndex == -1 )
								{
									conditionLevelCurrent ++;
								}
							}
							else
							{
								ignoreLines = commandParams.Length == 1 || !this.CheckCondition( commandParams.Skip( 1 ).ToArray(), index );														
								
								// Multi-line IF
								if ( thenIndex == -1 )
								{
									ifMetStack.Push( !ignoreLines );
									conditionLevelCurrent ++;
									conditionLevel = conditionLevelCurrent;
								}
								else
								{
									// Single-line if
									if ( !ignoreLines )
									{
										// We're not ignoring this line after evaluation, so add it to the list.
										result.Add( line.Substring( thenIndex + 4 ).Trim() );
									}
									// A single-line IF leaves no open block, so hiding ends with
									// that line.
									ignoreLines = false;																
								}
							}
						}

						// A LIST inside a hidden region is not opened.
						if ( !ignoreLines && commandParams[ 0 ] == "LIST" )
						{
							isList = true;						
							lastListItem = result.Count;
						}
					}

					// Command lines themselves are never copied, apart from #NEXT and the THEN
					// text handled above.
					isCommand = true;
				}
				
				// It's not a command, so add it for this loop.
				if ( !isCommand && !ignoreLines )
				{
					result.Add( line );
				}
			}

			return result;
		}

		private bool CheckCondition( string[] conditionParams, int currentLoop )
		{
			string condition = conditionParams[ 0 ];
			// A leading ! negates the condition, so !mobile_device holds when not on a mobile
			// device.
			if ( condition.IndexOf( "!" ) == 0 )
			{
				condition = condition.Substring( 1 );
				return !this.CheckConditionInternal( condition, conditionParams.Skip( 1 ).ToArray(), currentLoop );
			}
			return this.CheckConditionInternal( condition, conditionParams.Skip( 1 ).ToArray(), currentLoop );
		}

		private bool CheckConditionInternal( string condition, string[] conditionParams, int currentLoop )
		{
			switch ( condition )
			{
				case "large_hero_box":
					return GameScreen.UISettings.LargeHeroBox;					
				case "condensed_dps_display":
					return GameScreen.UISettings.CondensedDPSDisplay;
				// loop compares its argument with the loop pass number, which starts at 0.
				case "loop":
					int thisloop = int.Parse( conditionParams[ 0 ] );
					return thisloop == currentLoop;
				case "mobile_device":
					return GameSettings.IsMobileDevice;
			}

			// Unknown condition names are false, so their negation is true.
			return false;
		}

		private void EndData()
		{
			if ( this.mode == ParseMode.StateData )
			{
				// Dictionary.Add throws if two sections share a name.
				this.stateData.Add( this.currentStateName, new StateInfo() { Lines = this.currentLines.ToArray(), Loops = this.currentLoops } );
				this.currentLines.Clear();
			}
		}
	}
}
