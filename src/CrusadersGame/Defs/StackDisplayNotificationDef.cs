/*
 * Describes one notification in a stacked display: its type, graphics, text, a counter and whether
 * it was dismissed. Values come either from the constructor and SetData or from ReadData. Every
 * change of Count made through the property is reported to the OnChange listener.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityGameEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class StackDisplayNotificationDef
    {
        public enum StackDisplayNotificationType
        {
            Golden,
            Event,
            Sale,
            Friend,
            Countdown
        };
        /// <summary>
        /// Writing this field directly skips OnChange; only the Count property raises it.
        /// </summary>
        public int count;

        public Action<StackDisplayNotificationDef> OnChange;

        public StackDisplayNotificationType NotificationType;

        public int BackgroundGraphicID;
        public int IconGraphicID;
        public string Description;

        public bool DuringEvents = true;

        /// <summary>
        /// OnChange is still null here, so the Count assignment inside SetData raises no event
        /// during construction.
        /// </summary>
        public StackDisplayNotificationDef(StackDisplayNotificationType type = StackDisplayNotificationType.Event, int backgroundGraphicID = -1, int iconID = -1, string desc = "", int Count = 0, bool duringEvents = true)
        {
            SetData(type, backgroundGraphicID, iconID, desc, Count, duringEvents);
        }

        public int Count
        {
            get
            {
                return count;
            }
            set
            {
                count = value;
                if(OnChange != null)
                    OnChange(this);
            }
        }

        /// <summary>
        /// Resets Dismissed to false and sets Count last, so an attached OnChange listener sees all
        /// other fields already updated; desc must not be null because Replace is called on it.
        /// </summary>
        public void SetData(StackDisplayNotificationType type, int backgroundGraphicID, int iconID = -1, string desc = "", int Count = 0, bool duringEvents = true)
        {
            NotificationType = type;
            BackgroundGraphicID = backgroundGraphicID;
            IconGraphicID = iconID;
            // The "$(nl)" marker in the text becomes a real line break.
            Description = desc.Replace("$(nl)", "\n");
            DuringEvents = duringEvents;
            Dismissed = false;
            this.Count = Count;
        }

        /// <summary>
        /// Only code in the same assembly can set this; SetData clears it.
        /// </summary>
        public bool Dismissed
        {
            get;
            internal set;
        }

        /// <summary>
        /// Leaves Count and Dismissed untouched, so reading data raises no OnChange event.
        /// </summary>
        public void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("notification_background_id"))
                BackgroundGraphicID = SafeRead.Int(data, "notification_background_id");

            if (data.ContainsKey("graphic"))
                IconGraphicID = SafeRead.Int(data, "graphic");

            if (data.ContainsKey("text"))
                Description = SafeRead.GetString(data, "text").Replace("$(nl)", "\n");

            if (data.ContainsKey("during_events"))
                DuringEvents = SafeRead.Bool(data, "during_events");

            // The type defaults to Golden before the switch, so a missing or unrecognised type
            // string gives Golden; Countdown is never chosen here.
            NotificationType = StackDisplayNotificationType.Golden;

            if (data.ContainsKey("type"))
            {
                switch (SafeRead.GetString(data, "type"))
                {
                    case "gold":
                        NotificationType = StackDisplayNotificationType.Golden;
                        break;

					case "friend":
						NotificationType = StackDisplayNotificationType.Friend;
						break;

                    case "event":
                        NotificationType = StackDisplayNotificationType.Event;
                        break;

                    case "sale":
                        NotificationType = StackDisplayNotificationType.Sale;
                        break;
                }
            }
        }
    }
}
