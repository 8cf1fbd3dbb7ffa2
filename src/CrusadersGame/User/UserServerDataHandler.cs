/*
 * Sends a "record_welcome_back" event to the server carrying gold before and after and the seconds
 * covered. The event id and token counts are added only when a positive event id is given.
 */
using System.Collections.Generic;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityGameEngine;

namespace CrusadersGame.User
{
    public class UserServerDataHandler
    {
        private UserData parentUser;

        public UserServerDataHandler(UserData parentUser)
        {
            this.parentUser = parentUser;
        }

        public void RecordWelcomeBackPlayHistory(double goldBefore, double goldAfter, double seconds, int tokensBefore = 0, int tokensAfter = 0, int eventID = 0)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object> {
                { "action", "record_welcome_back" },
                { "gold_before", goldBefore },
                { "gold_after", goldAfter },
                { "seconds", seconds }
            };

            // With the default eventID of 0, only the four base keys are sent and any token values
            // passed in are dropped.
            if (eventID > 0)
            {
                dictionary["event_id"] = eventID;
                dictionary["tokens_before"] = tokensBefore;
                dictionary["tokens_after"] = tokensAfter;
            }

            ServerRequests.Instance.RecordEvent(dictionary);
        }
    }
}
