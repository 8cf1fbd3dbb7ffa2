/*
 * Holds the player's owned familiars together with their assignments. ReadData rebuilds the list
 * from the saved "familiars" entries, marking each one owned and reading its assignment. A
 * purchase goes through ServerRequests.BuyFamiliar, whose callback adds the bought familiar,
 * updates RedRubies from the reply and passes the result (null on failure) to the caller.
 * AddFamiliar adds one without a purchase and fires the unlock event. AddSaveData writes changed
 * assignments, keyed by familiar ID, only in full saves.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class UserFamiliarHandler : UserDataHandler
    {
        /// <summary>
        /// Each entry is made with Copy() on the data set's definition rather than being the shared
        /// definition itself.
        /// </summary>
        public List<FamiliarDef> Familiars = new List<FamiliarDef>();
        private bool dataChanged = false;

        public UserFamiliarHandler(UserData parentUser) : base(parentUser)
        {
            
        }

        /// <summary>
        /// Searches the list in order and returns the first familiar with a matching ID, or null if
        /// none matches.
        /// </summary>
        public FamiliarDef GetFamiliarByID(int id)
        {
            for (int i = 0; i < Familiars.Count; i++)
            {
                if (Familiars[i].ID == id)
                    return Familiars[i];
            }

            return null;
        }
        
        /// <summary>
        /// Counts familiars that are owned and have no assignment; GetUnassignedFamiliar uses the
        /// same test, so it returns null exactly when this count is zero.
        /// </summary>
        public int UnaassignedCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < Familiars.Count; i++)
                {
                    if (Familiars[i].Assignment == FamiliarDef.AssignmentType.None && Familiars[i].Owned)
                        count++;
                }

                return count;
            }
        }

        public FamiliarDef GetUnassignedFamiliar()
        {
            for (int i = 0; i < Familiars.Count; i++)
            {
                if (Familiars[i].Assignment == FamiliarDef.AssignmentType.None && Familiars[i].Owned)
                    return Familiars[i];
            }

            return null;
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (!data.ContainsKey("familiars"))
            {
                return;
            }

            var familiars = data.ListDictStrObj("familiars");
            // Replacing the list drops familiars added earlier; if the key is missing, the early
            // return leaves the current list as it was.
            Familiars = new List<FamiliarDef>();
            for (var i = 0; i < familiars.Count; i++)
            {
                var familiarID = familiars[i].Int("familiar_id");

                var familiarDef = CrusadersGameDataSet.Instance.GetFamiliarDefByID(familiarID)
                    .Copy();

                familiarDef.ReadAssignment(familiars[i]);

                familiarDef.Owned = true;
                Familiars.Add(familiarDef);
            }
        }

        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false)
        {
            // Assignments are written only in full saves; incremental saves add nothing here.
            if (!includeAllData) return;
            Dictionary<string, Dictionary<string, object>> assignmentDict = new Dictionary<string, Dictionary<string, object>>();
            // note that familiars all start off with an assignment of none
            foreach (var famiDef in this.Familiars)
            {
                // Only owned familiars whose assignment changed are written. For example, familiar
                // 7 in slot 2 becomes key "7" mapping its assignment's enum name to 2.
                if (famiDef.Owned && famiDef.AssingmentChanged)
                {
                    var assignment = new Dictionary<string, object>();
                    assignment.Add(famiDef.Assignment.ToString(), famiDef.AssignmentSlot);
                    // Joining the ID with string.Empty turns the int into the string key; Add
                    // throws if two written familiars share an ID.
                    assignmentDict.Add(string.Empty + famiDef.ID, assignment);
                }
            }
            allData.Add("familiar_assignments", assignmentDict); // there is no need to record data about unowned
        }

        public override void SaveFinished(Dictionary<string, object> details)
        {
            dataChanged = false;
        }

        public override void ResetData()
        {
            base.ResetData();
        }

        /// <summary>
        /// The lambda captures familiar_id and unlockCallback so the server reply can be handled
        /// together with them.
        /// </summary>
        public void UnlockFamiliar(Action<FamiliarDef> unlockCallback, int familiar_id)
        {
            ServerRequests.Instance.BuyFamiliar(
                    details => BuyFamiliarCallback(familiar_id, details, unlockCallback), familiar_id);
        }
        
        protected void BuyFamiliarCallback(int familiar_id, Dictionary<string, object> details, Action<FamiliarDef> unlockCallback)
        {
            bool okay = false;
            FamiliarDef famDef = null;
            // A null reply, or an "okay" of false, leaves famDef null, and unlockCallback is still
            // called with that null.
            if (details != null)
            {
                okay = details.Bool("okay");
                Debug.Log("Purchase complete!!!");
                if (okay)
                {
                    // The familiar that is added comes from the ID in the reply, not from the
                    // familiar_id that was requested.
                    int familiarID = details.Int("familiar_id");

                    famDef = CrusadersGameDataSet.Instance.GetFamiliarDefByID(familiarID).Copy();
                    famDef.Owned = true;
                    Familiars.Add(famDef);
                    // RedRubies is overwritten with the server's remaining balance rather than
                    // reduced here.
                    parentUser.RedRubies = details.Int("currency_remaining");
                }
            }

            if (unlockCallback != null)
                unlockCallback(famDef);
        }

        public void AddFamiliar(int familiarID)
        {
            var famDef = CrusadersGameDataSet.Instance.GetFamiliarDefByID(familiarID).Copy();
            famDef.Owned = true;
            Familiars.Add(famDef);
            
            // Unlike the purchase path, this fires FamiliarUnlocked and does not touch currency.
            this.parentUser.ActiveCampaignData.EventDispatcher.FireFamiliarUnlocked(famDef);
        }

        public void SetAssignment(FamiliarDef familiar, string assignmentName, int assingmentValue)
        {
        }
    }
}
