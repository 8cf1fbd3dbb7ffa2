/*
 * Holds cinematic definitions read from dictionary data. ReadData turns each "details" entry into
 * a sequence tagged start or end. Each sequence turns its "sequence" entries into items, and hero
 * items take their name and portrait from the hero definitions in the game data set. The
 * definition also keeps a played flag per sequence type: PlayedSequence sets it, HasSequencePlayed
 * reads it and Clear resets it. These flags belong to the instance alone and Copy does not carry
 * them over.
 */
namespace CrusadersGame.Defs
{
    public class CinematicDef : UnityGameEngine.Data.DataDef
    {
        public enum CinematicSequenceType
        {
            Start,
            End
        }

        public enum CinematicSequenceItemType
        {
            NPC,
            Hero,
            ShowQuest
        }

        /// <summary>
        /// One start or end block of a cinematic, holding the items to show in order.
        /// </summary>
        public class CinematicSequence
        {
            public CinematicDef.CinematicSequenceType Type;

            public System.Collections.Generic.List<CinematicDef.CinematicSequenceItem> SequenceItems = new System.Collections.Generic.List<CinematicDef.CinematicSequenceItem>();

            public CinematicSequence(System.Collections.Generic.Dictionary<string, object> data)
            {
                // A missing or unrecognised "type" leaves Type at its default, the first enum
                // member, so such a sequence counts as Start.
                if (data.ContainsKey("type"))
                {
                    switch (UnityGameEngine.Utilities.SafeRead.GetString(data, "type"))
                    {
                        case "start":
                            this.Type = CinematicDef.CinematicSequenceType.Start;
                            break;
                        case "end":
                            this.Type = CinematicDef.CinematicSequenceType.End;
                            break;
                    }
                }
                if (data.ContainsKey("sequence"))
                {
                    System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> list = UnityGameEngine.Utilities.SafeRead.ListDictStrObj(data, "sequence");
                    for (int i = 0; i < list.Count; i++)
                    {
                        CinematicDef.CinematicSequenceItem cinematicSequenceItem = new CinematicDef.CinematicSequenceItem(list[i]);
                        // ShowQuest items are parsed but dropped here, so SequenceItems only ever
                        // holds NPC and Hero items. Any quest display is not represented in this
                        // list.
                        if (cinematicSequenceItem.Type != CinematicDef.CinematicSequenceItemType.ShowQuest)
                        {
                            this.SequenceItems.Add(cinematicSequenceItem);
                        }
                    }
                }
            }
        }

        public class CinematicSequenceItem
        {
            public CinematicDef.CinematicSequenceItemType Type;

            public int GraphicID = -1;

            public string Name = string.Empty;

            public int HeroID = -1;

            public string Text = string.Empty;

            /// <summary>
            /// An item whose type is missing or unrecognised defaults to NPC and is kept by the
            /// sequence.
            /// </summary>
            public CinematicSequenceItem(System.Collections.Generic.Dictionary<string, object> data)
            {
                if (data.ContainsKey("type"))
                {
                    switch (UnityGameEngine.Utilities.SafeRead.GetString(data, "type"))
                    {
                        case "npc":
                            this.Type = CinematicDef.CinematicSequenceItemType.NPC;
                            break;
                        case "hero":
                            this.Type = CinematicDef.CinematicSequenceItemType.Hero;
                            break;
                        case "show_quest":
                            this.Type = CinematicDef.CinematicSequenceItemType.ShowQuest;
                            break;
                    }
                }
                if (data.ContainsKey("graphic_id"))
                {
                    this.GraphicID = UnityGameEngine.Utilities.SafeRead.Int(data, "graphic_id");
                }
                if (data.ContainsKey("text"))
                {
                    this.Text = UnityGameEngine.Utilities.SafeRead.GetString(data, "text");
                }
                if (data.ContainsKey("hero_id"))
                {
                    this.HeroID = UnityGameEngine.Utilities.SafeRead.Int(data, "hero_id");
                }
                if (data.ContainsKey("name"))
                {
                    this.Name = UnityGameEngine.Utilities.SafeRead.GetString(data, "name");
                }
                // A hero ID overrides any "name" or "graphic_id" read above. For example, data
                // with name "X" and hero_id 3 ends up with hero 3's Name and PortraitGraphic. The
                // lookup runs against the global data set, so hero definitions must already be
                // loaded when a cinematic is parsed.
                if (this.HeroID != -1)
                {
                    HeroDef heroDefByID = CrusadersGameDataSet.Instance.GetHeroDefByID(this.HeroID);
                    this.Name = heroDefByID.Name;
                    this.GraphicID = heroDefByID.PortraitGraphic;
                }
            }
        }

        public System.Collections.Generic.List<CinematicDef.CinematicSequence> Sequences = new System.Collections.Generic.List<CinematicDef.CinematicSequence>();

        /// <summary>
        /// Stays null until the first PlayedSequence call. Every reader treats null as "nothing
        /// played".
        /// </summary>
        private System.Collections.Generic.Dictionary<CinematicDef.CinematicSequenceType, bool> sequencePlayed;

        public CinematicDef() : base(null)
        {
        }

        public CinematicDef(System.Collections.Generic.Dictionary<string, object> data) : base(null)
        {
            // A null dictionary gives an empty definition with ID unset and no sequences.
            if (data != null)
            {
                this.ReadData(data);
            }
        }

        public override void ReadData(System.Collections.Generic.Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
            {
                this.ID = UnityGameEngine.Utilities.SafeRead.Int(data, "id");
            }
            // Sequences is only replaced when "details" is present. Otherwise any existing list is
            // kept, and an absent "id" likewise keeps the current ID.
            if (data.ContainsKey("details"))
            {
                this.Sequences = new System.Collections.Generic.List<CinematicDef.CinematicSequence>();
                System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> list = UnityGameEngine.Utilities.SafeRead.ListDictStrObj(data, "details");
                for (int i = 0; i < list.Count; i++)
                {
                    this.Sequences.Add(new CinematicDef.CinematicSequence(list[i]));
                }
            }
        }

        /// <summary>
        /// The copy shares the same Sequences list object, so adding to or removing from it affects
        /// both instances. The copy starts with no played flags.
        /// </summary>
        public CinematicDef Copy()
        {
            return new CinematicDef
            {
                Sequences = this.Sequences,
                ID = this.ID
            };
        }

        public bool HasSequencePlayed(CinematicDef.CinematicSequenceType type)
        {
            // Returns false when the dictionary is null, when the type has no entry, or when the
            // stored flag is false.
            return this.sequencePlayed != null && this.sequencePlayed.ContainsKey(type) && this.sequencePlayed[type];
        }

        public void PlayedSequence(CinematicDef.CinematicSequenceType type)
        {
            if (this.sequencePlayed == null)
            {
                this.sequencePlayed = new System.Collections.Generic.Dictionary<CinematicDef.CinematicSequenceType, bool>();
            }
            // Dictionary.Add throws on a duplicate key. Removing first lets this be called
            // repeatedly for the same type.
            this.sequencePlayed.Remove(type);

            this.sequencePlayed.Add(type, true);
        }

        /// <summary>
        /// Resets only the played flags; the parsed sequences and ID are left unchanged.
        /// </summary>
        public void Clear()
        {
            if (this.sequencePlayed != null)
            {
                this.sequencePlayed.Clear();
            }
        }
    }
}
