/*
 * Describes a familiar: its name, description, graphic, cost data, property bag and an assignment
 * made of a type and a slot. ReadData loads the fixed definition, ReadAssignment reads the current
 * placement from data, and SetAssignment changes the placement, marks a change and raises
 * AssignmentChanged. GetChestCardDef and Copy build new objects from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class FamiliarDef : DataDef
    {
        /// <summary>
        /// The explicit numbers give each assignment kind a fixed integer value.
        /// </summary>
        public enum AssignmentType
        {
            None = 0,
            Ultimates = 1,
            Clicks = 2,
            Seat = 3
        }

        public string Name = string.Empty;
        public string Description = string.Empty;
        public int GraphicID = 0;
        public Dictionary<string, object> CostData = new Dictionary<string, object>();
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        /// <summary>
        /// -1 means no slot has been read or set yet.
        /// </summary>
        public int AssignmentSlot = -1;

        public Vector2 TargetOffset = new Vector2(0, 0);

        public AssignmentType Assignment = AssignmentType.None;
        public bool Owned = false;

        /// <summary>
        /// Raised by SetAssignment on every call, whether or not the values changed.
        /// </summary>
        public Action<FamiliarDef> AssignmentChanged;
        /// <summary>
        /// Set only by SetAssignment when the type or slot actually differs; nothing shown here
        /// clears it.
        /// </summary>
        public bool AssingmentChanged = false;

        public FamiliarDef() : base(null) { }

        public FamiliarDef(Dictionary<string, object> data = null) : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        /// <summary>
        /// Creates a chest card def for this lootable card
        /// </summary>
        public ChestCardDef GetChestCardDef()
        {
            // The card uses this familiar's name, description and graphic; rarity, type, shininess
            // and hero id are always the fixed values below.
            ChestCardDef newChestDef = new ChestCardDef();
            newChestDef.CardName = Name;
            newChestDef.CardDescription = Description;
            newChestDef.CardGraphic = GraphicID;
            newChestDef.CardRarity = Rarity.Epic;
            newChestDef.ChestCardType = CardType.Gear;
            newChestDef.CardHeroID = 0;
            newChestDef.CardShininess = Shininess.Bronze;
            newChestDef.CardLootAction = string.Empty;
            newChestDef.CardDisenchantPoints = null;
            return newChestDef;
        }

        public int GemCost
        {
            get
            {
                // -1 when the cost has no "soft_currency" entry.
                if (CostData.ContainsKey("soft_currency"))
                {
                    return SafeRead.Int(CostData, "soft_currency");
                }
                return -1;
            }
        }

        public int PremiumItemID
        {
            get
            {
                // -1 when the cost has no "premium_item" entry.
                if (CostData.ContainsKey("premium_item"))
                {
                    return SafeRead.Int(CostData, "premium_item");
                }
                return -1;
            }
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
            {
                ID = SafeRead.Int(data, "id");
            }
            if (data.ContainsKey("name"))
            {
                Name = SafeRead.GetString(data, "name");
            }
            if (data.ContainsKey("description"))
            {
                Description = SafeRead.GetString(data, "description");
            }
            if (data.ContainsKey("graphic_id"))
            {
                GraphicID = SafeRead.Int(data, "graphic_id");
            }
            if (data.ContainsKey("cost"))
            {
                CostData = SafeRead.DictStrObj(data, "cost");
            }
            if (data.ContainsKey("properties"))
            {
                Properties = SafeRead.DictStrObj(data, "properties");
            }
            // The offsets come from Properties even when this data has no "properties", in which
            // case values kept from before are used. They are read as integers.
            if (Properties.ContainsKey("target_offset_x"))
            {
                TargetOffset.x = SafeRead.Int(Properties, "target_offset_x");
            }
            if (Properties.ContainsKey("target_offset_y"))
            {
                TargetOffset.y = SafeRead.Int(Properties, "target_offset_y");
            }
        }

        public void ReadAssignment(Dictionary<string, object> data)
        {
            // Only the first entry of the "assignment" dictionary counts: its key names the kind
            // and its value is the slot. For example {"Seat": 2} gives Seat in slot 2.
            if (data.ContainsKey("assignment"))
            {
                // Reset before parsing, so any failure below leaves the kind as None.
                Assignment = AssignmentType.None;

                try
                {
                    var assignmentDict = SafeRead.DictStrObj(data, "assignment");
                    var assignmentDictFirstKey = assignmentDict.First();
                    string slotName = assignmentDictFirstKey.Key;
                    // The slot is stored before the name is matched, so an unrecognised name gives
                    // None with the slot still set, while a slot that fails to parse leaves the
                    // old slot in place.
                    AssignmentSlot = Int32.Parse(assignmentDictFirstKey.Value.ToString());

                    switch (slotName)
                    {
                        case "None":
                            Assignment = AssignmentType.None;
                            break;
                        case "Ultimates":
                            Assignment = AssignmentType.Ultimates;
                            break;
                        case "Seat":
                            Assignment = AssignmentType.Seat;
                            break;
                        case "Clicks":
                            Assignment = AssignmentType.Clicks;
                            break;
                    }
                }
                catch
                {
                }
            }
        }

        public void SetAssignment(AssignmentType type, int assingmentSlot)
        {
            if (Assignment != type || AssignmentSlot != assingmentSlot)
            {
                AssingmentChanged = true;
            }
            Assignment = type;
            AssignmentSlot = assingmentSlot;
            
            if(AssignmentChanged != null) AssignmentChanged(this);
        }

        /// <summary>
        /// The copy holds the same CostData and Properties dictionary instances as the source.
        /// Assignment, slot, Owned and the event are not copied and keep their defaults.
        /// </summary>
        public FamiliarDef Copy()
        {
            var copy = new FamiliarDef();
            copy.ID = ID;
            copy.Name = Name;
            copy.Description = Description;
            copy.GraphicID = GraphicID;
            copy.CostData = CostData;
            copy.Properties = Properties;
            copy.TargetOffset = TargetOffset;
            return copy;
        }
    }
}
