/*
 * Keeps the user's special event handlers, built from the server's "event_details" list. The first
 * read creates one handler per entry. Later reads update the existing handlers in place by
 * position, so the list length is fixed by the read that built it. InitActive trims the list to
 * mini events for users with no resets and then initialises each handler. Update passes elapsed
 * time to every handler. AddSaveData writes all handlers when full data is asked for or
 * dataChanged is set, and SaveFinished clears that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserSpecialEvents : UserDataHandler
    {
        protected List<SpecialEventHandler> events = new List<SpecialEventHandler>();
        /// <summary>
        /// Lets AddSaveData skip writing when only changes are requested. SaveFinished clears it.
        /// </summary>
        private bool dataChanged;
        protected uint readTime;
        public bool Active = true;

        public UserSpecialEvents(UserData parentUser) : base(parentUser) { }

        public List<SpecialEventHandler> Events { get { return events; } }
        public bool DataChanged { get { return dataChanged; } }

        /// <summary>
        /// With eventInstance -1, returns the highest-instance handler for the id. For example,
        /// instances 2 and 5 of event 7 give instance 5. Otherwise it returns the exact match. It
        /// returns null when nothing matches.
        /// </summary>
        public SpecialEventHandler GetEvent(int eventId, int eventInstance = -1)
        {
            SpecialEventHandler latestEventHandler = null;
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].EventID == eventId)
                {
                    if (eventInstance == -1)
                    {
                        // The comparison is strictly greater, so among equal instances the
                        // earliest in the list wins.
                        if (latestEventHandler == null || events[i].EventInstance > latestEventHandler.EventInstance)
                        {
                            latestEventHandler = events[i];
                        }
                    }
                    else if (events[i].EventInstance == eventInstance)
                    {
                        return events[i];
                    }
                }
            }

            return latestEventHandler;
        }

        public SpecialEventHandler GetActiveEvent()
        {
            // Checks events that have a token ahead of those without, using an ordered copy so the
            // stored list keeps its order.
            List<SpecialEventHandler> ordered = events.OrderBy(e => e.EventToken == null ? 1 : 0).ToList();
            // OrderBy is a stable sort, so the stored order still holds within the token group and
            // within the tokenless group.
            for (int i = 0; i < ordered.Count; i++)
            {
                if (ordered[i].Active)
                {
                    return ordered[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Being a set, events that share an id appear once.
        /// </summary>
        public HashSet<int> GetActiveEventIds()
        {
            HashSet<int> ids = new HashSet<int>();
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].Active)
                {
                    ids.Add(events[i].EventID);
                }
            }

            return ids;
        }

        public override void Update(float timeElapsed, bool isPaused)
        {
            for (int i = 0; i < events.Count; i++)
            {
                events[i].Update(timeElapsed);
            }
        }

        public void SetReadTime(uint readTime)
        {
            this.readTime = readTime;
        }

        public override void ReadData(Dictionary<string, object> details)
        {
            // Entry i always updates events[i]. Extra entries beyond the handler count are
            // ignored, and handlers with no matching entry keep their old data.
            if (events.Count > 0)
            {
                List<Dictionary<string, object>> eventDetails = SafeRead.ListDictStrObj(details, "event_details");
                for (int i = 0; i < events.Count; i++)
                {
                    if (eventDetails.Count > i)
                    {
                        events[i].activeCampaign = parentUser.ActiveCampaignData;
                        // The read time is taken again for each event, so later events get
                        // slightly later stamps.
                        SetReadTime(Utils.NowTime());
                        events[i].ReadFrom(eventDetails[i], readTime);
                        // The token timer is started only for events that carry a token.
                        if (events[i].EventToken != null)
                        {
                            events[i].SetTokenTimer();
                        }
                    }
                }
            }
            else
            {
                events.Clear();
                List<Dictionary<string, object>> eventDetails = SafeRead.ListDictStrObj(details, "event_details");
                // A single read time is shared by every newly built handler.
                SetReadTime(Utils.NowTime());

                for (int i = 0; i < eventDetails.Count; i++)
                {
                    SpecialEventHandler newEventHandler = new SpecialEventHandler(parentUser.ActiveCampaignData, eventDetails[i], readTime);
                    events.Add(newEventHandler);
                }
            }
        }

        public override void InitActive(GameScreen.CrusadersGameController controller)
        {
            base.InitActive(controller);

            // With zero resets, only mini events are kept. Handlers dropped here are no longer
            // updated, saved or found by GetEvent.
            if (parentUser.StatHandler.Resets == 0)
            {
                events = events.Where(e => e.IsMiniEvent).ToList();
            }

            foreach (SpecialEventHandler eventHandler in events)
            {
                eventHandler.InitActive(controller);
            }
        }

        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
        {
            // When only changes are requested and nothing changed, no "events" key is written at
            // all.
            if (!includeAllData
                && !dataChanged)
            {
                return;
            }
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            for (int i = 0; i < events.Count; i++)
            {
                data.Add(events[i].GetSaveData());
            }
            // Dictionary.Add throws if allData already holds an "events" key.
            allData.Add("events", data);
        }

        public override void SaveFinished(Dictionary<string, object> details)
        {
            dataChanged = false;
        }

        public override void ResetActive(GameScreen.CrusadersGameController controller)
        {
            foreach (SpecialEventHandler eventHandler in events)
            {
                eventHandler.ResetActiveEvent();
            }
        }
    }
}
