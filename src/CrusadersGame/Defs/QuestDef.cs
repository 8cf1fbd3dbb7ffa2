/*
 * Builds a quest definition from a dictionary, setting description, goal, NPC and graphic fields
 * only for keys that are present, so absent keys keep their defaults. After reading, the quest
 * item graphic is copied from the goal graphic and the numeric type code is mapped onto the
 * QuestTypes enum. Copy produces a new instance that carries only the ID.
 */
using System.Collections.Generic;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class QuestDef : DataDef
    {
        public QuestTypes QuestType;
        public enum QuestTypes
        {
            Collect,
            Kill,
            Boss,
            CollectFromMonster,
            Tutorial,
            KillStaticMonsters
        }
        /// <summary>
        /// Numeric type code from the data. ReadData maps 1 to 5 onto QuestType; any other value
        /// leaves QuestType unchanged, and Tutorial has no numeric code in that mapping.
        /// </summary>
        public int Type = 1;
        public string Description = string.Empty;
        public int GoalAmount = 1;
        public int GoalGraphicID = 1;
        public int NPCGraphicID = 1;
        public string NPCText = string.Empty;
        public int QuestItemGraphic = 1;
        public string QuestItemName = "Quest Item";
        /// <summary>
        /// Stays null unless the properties contain monster_ids; the HashSet drops duplicate IDs.
        /// </summary>
        public HashSet<int> MonsterIDs;
        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        public QuestDef() : base(null)
        {

        }
        public QuestDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
                ReadData(data);
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
                ID = SafeRead.Int(data, "id");
            if (data.ContainsKey("description"))
                Description = SafeRead.GetString(data, "description");
            if (data.ContainsKey("goal_amount"))
                GoalAmount = SafeRead.Int(data, "goal_amount");
            if (data.ContainsKey("goal_graphic_id"))
                GoalGraphicID = SafeRead.Int(data, "goal_graphic_id");
            if (data.ContainsKey("goal_description"))
                QuestItemName = SafeRead.GetString(data, "goal_description");
            if (data.ContainsKey("npc_graphic_id"))
                NPCGraphicID = SafeRead.Int(data, "npc_graphic_id");
            if (data.ContainsKey("npc_text"))
                NPCText = SafeRead.GetString(data, "npc_text");
            if (data.ContainsKey("type"))
                Type = SafeRead.Int(data, "type");
            if (data.ContainsKey("properties"))
            {
                Properties = SafeRead.DictStrObj(data, "properties");
                if (Properties.ContainsKey("monster_ids"))
                    MonsterIDs = new HashSet<int>(SafeRead.ListInt(Properties, "monster_ids", null, true));
            }

            // Runs after every key is read, so the item graphic always ends up equal to the goal
            // graphic, replacing its default of 1.
            QuestItemGraphic = GoalGraphicID;

            switch (Type)
            {
                case 1:
                    QuestType = QuestTypes.Collect;
                    break;
                case 2:
                    QuestType = QuestTypes.Kill;
                    break;
                case 3:
                    QuestType = QuestTypes.Boss;
                    break;
                case 4:
                    QuestType = QuestTypes.CollectFromMonster;
                    break;
                case 5:
                    QuestType = QuestTypes.KillStaticMonsters;
                    break;
            }

        }

        public QuestDef Copy()
        {
            // Only ID is carried over; every other field of the copy takes its declared default,
            // e.g. GoalAmount 1 and an empty Properties dictionary.
            return new QuestDef
            {
                ID = ID
            };
        }
    }
}
