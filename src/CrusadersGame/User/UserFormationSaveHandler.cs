/*
 * Keeps three formation slots, each a list of ints, and moves them to and from save data under
 * "formation_saves". ReadData parses each saved list, entry by entry, into the matching slot.
 * SetFormationData replaces a slot and flags a change, which lets AddSaveData write during a
 * non-full save until SaveFinished clears the flag. AddSaveData writes exactly three lists and
 * puts empty ones in place of missing data. ResetData clears each slot's formation but keeps the
 * slot objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using UnityEngine;

namespace CrusadersGame.User
{
    public class UserFormationSaveHandler : UserDataHandler
    {
        /// <summary>
        /// Fixed at three slots, all filled in the constructor, so slot objects exist before any
        /// data is read.
        /// </summary>
        private FormationSaveDef[] formationSaves = new FormationSaveDef[3];

        private bool dataChanged = false;
        private const string FORMATION_SAVE_KEY = "formation_saves";

        public UserFormationSaveHandler(UserData parentUser) : base(parentUser)
        {
            for (int i = 0; i < formationSaves.Length; i++)
            {
                formationSaves[i] = new FormationSaveDef(new List<int>());
            }
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (!data.ContainsKey(FORMATION_SAVE_KEY))
                return;
            
            var readFormationSaves =
                UnityGameEngine.Utilities.SafeRead.ListListObj(data, FORMATION_SAVE_KEY);

            if (readFormationSaves == null)
                return;

            

            for (int i = 0; i < readFormationSaves.Count; i++)
            {
                var newFormation = new List<int>();
                var readFormation = readFormationSaves[i];
                for (int j = 0; j < readFormation.Count; j++)
                {
                    // Each entry is parsed from its string form, so any boxed number whose text is
                    // an integer becomes an int; an entry whose text isn't one makes int.Parse
                    // throw.
                    newFormation.Add(int.Parse(readFormation[j].ToString()));
                }

                // Slots past the saved lists keep their current formation; for example, two saved
                // lists update slots 0 and 1 and leave slot 2 as it was.
                formationSaves[i].Formation = newFormation;
            }
        }

        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false)
        {
            // Writes on full saves, or when SetFormationData has changed a slot since the last
            // SaveFinished.
            if (!includeAllData && !dataChanged)
                return;

            var cleanSaveData = new List<List<int>>();
            for (var i = 0; i < 3; i++)
            {
                List<int> toClean = null;
                if (formationSaves[i] != null)
                {
                    toClean = formationSaves[i].GetSaveObject();
                }

                // A null save object is written as an empty list, so the saved data holds three
                // lists.
                if (toClean == null) 
                    toClean = new List<int>();
                
                cleanSaveData.Add(toClean);
            }

            allData.Add(FORMATION_SAVE_KEY, cleanSaveData);
        }

        public List<int> GetFormationData(int formationNumber)
        {
            // The slot number isn't range checked here, unlike HasFormationData, which returns
            // false for slots past the array.
            if (formationSaves[formationNumber] == null)
                return null;
            return formationSaves[formationNumber].Formation;
        }

        public void SetFormationData(int formationNumber, List<int> data)
        {
            formationSaves[formationNumber].Formation = data;
            dataChanged = true; 
        }

        public bool HasFormationData(int slot)
        {
            // A slot counts as set only if it exists and holds a non-empty formation; for example,
            // a slot holding [] returns false.
            var validFormationData = formationSaves.Count() > slot
                                     && formationSaves[slot] != null
                                     && formationSaves[slot].Formation != null
                                     && formationSaves[slot].Formation.Count > 0;
            return validFormationData;
        }

        public override void SaveFinished(Dictionary<string, object> details)
        {
            dataChanged = false;
        }

        public override void ResetData()
        {
            base.ResetData();
            for (int i = 0; i < formationSaves.Length; i++)
            {
                // Slots keep their objects but lose their formations, so afterwards
                // GetFormationData returns null and HasFormationData returns false.
                formationSaves[i].Formation = null;
            }
        }
    }
}
