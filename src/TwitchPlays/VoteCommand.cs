/*
 * A text command that turns its second token into a 0-based vote option and casts it for voter
 * through the handler.
 */
using CrusadersGame.GameScreen;
using UnityEngine;

namespace TwitchPlays
{
    public class VoteCommand : TwitchPlaysCommand
    {
        public VoteCommand(CrusadersGameController controller) : base(controller)
        {
        }

        private int voteIdx;
        /// <summary>
        /// Set from outside before Execute; while it is empty, Execute casts nothing.
        /// </summary>
        public string voter = string.Empty;

        public override void Execute()
        {
            this.success = false;
            Debug.LogWarning(voter + " votes " + this.voteIdx);

            // A vote is cast only for a named voter and an index of 0 or more, so unknown words
            // and a numeric "0" are rejected.
            if (voter != string.Empty && this.voteIdx >= 0)
            {
                this.parser.TwitchPlaysHandler.CastVote(voter, voteIdx);
                success = true;
            }
        }

        public override void Parse(string[] tokens)
        {
            this.voteIdx = -1;

            if (tokens.Length >= 2)
            {
                lastTokenParsed = 1;
                string voteToken = tokens[1];

                if (!int.TryParse(voteToken, out this.voteIdx))
                {
                    voteToken = voteToken.Trim().ToLower();

                    if (voteToken == "yes")
                    {
                        this.voteIdx = 1;
                    }
                    else if (voteToken == "no")
                    {
                        this.voteIdx = 2;
                    }
                    else
                    {
                        this.voteIdx = 0;
                    }
                }

                // Shifts to 0-based: "yes" gives 0, "no" gives 1, "3" gives 2, and an unknown word
                // becomes -1.
                this.voteIdx--;
            }

            Debug.LogWarning("VOTE COMAND PARSED " + voter + " votes " + this.voteIdx);
        }
    }
}
