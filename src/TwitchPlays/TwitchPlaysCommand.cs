/*
 * Base for pooled chat commands. Init stores the user and tokens, clears success and calls the
 * subclass Parse. Run calls Execute and then OnComplete, which the parser uses to take the object
 * back. ToString rebuilds the recorded command text from the first lastTokenParsed + 1 tokens.
 */
using UnityEngine;
using System;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;

namespace TwitchPlays
{
	public abstract class TwitchPlaysCommand {
		public TwitchCommandParser parser;
		public Action<TwitchPlaysCommand> OnComplete;
		protected CrusadersGameController controller;

		private string userName;
		private string[] tokens;

		protected bool success = false;
		/// <summary>
		/// Index of the last token that belongs in the recorded text; subclasses set it while
		/// parsing and executing.
		/// </summary>
		protected int lastTokenParsed = 0;

        private string[] arrayCopy;

		public TwitchPlaysCommand(CrusadersGameController controller) {
			this.controller = controller;
		}

		public bool Success {
			get {
				return success;
			} 
		}

		public void Init (string userName, string[] tokens)
		{
			this.userName = userName;
			this.tokens = tokens;
			this.success = false;
			Parse(tokens);
        }

        public void Run()
        {
            Execute();

            if (OnComplete != null)
            {
                OnComplete(this);
            }
        }

        public override string ToString()
        {
            // The copy buffer is reused when its length fits. Example: tokens "c", "5" with
            // lastTokenParsed 1 give "name: !c 5".
            if (arrayCopy == null || arrayCopy.Length != lastTokenParsed + 1)
            {
                arrayCopy = new string[lastTokenParsed + 1];
            }
            Array.Copy(tokens, arrayCopy, lastTokenParsed + 1);
            return userName + ": !" + string.Join(" ", arrayCopy);
        }

		public abstract void Parse(string[] tokens);
		public abstract void Execute ();
	}
}
