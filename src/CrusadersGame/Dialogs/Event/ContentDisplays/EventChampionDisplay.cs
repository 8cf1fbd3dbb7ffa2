/*
 * Fills a champion panel with eight reused boxes: the featured hero's portrait, six gear slots and
 * one hero achievement. Gear comes from the user's copy of that hero in the active campaign. An
 * empty slot falls back to a greyed silhouette of the hero's common item for that slot. The
 * silhouettes are cached per hero across Init calls.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs.Event.ContentDisplays
{
    public class EventChampionDisplay : EventContentDisplay
    {
        private Dictionary<int, int> silhouettes;
        private HeroDef silhouetteHero;

        public EventChampionDisplay() : base(Context.Champion)
        {
            // Box order matters to Init: index 0 is the large hero box, indexes 1 to 6 map
            // directly to gear slot IDs 1 to 6, and index 7 is the gold achievement box.
            AddNewBox(BoxStyle.White, BoxSize.Large);
            for (int i = 0; i < 6; i++)
            {
                AddNewBox(BoxStyle.White, BoxSize.Small);
            }
            AddNewBox(BoxStyle.Gold, BoxSize.Small);
        }

        public override void Init(SpecialEventHandler specialEvent)
        {
            base.Init(specialEvent);

            HeroDef hero = specialEvent.Heroes[0];
            RemoveAllBoxes();
            boxes[0].Init(hero);

            Dictionary<int, LootDef> gear = new Dictionary<int, LootDef>();
            foreach (LootDef item in CrusadersGame.User.UserData.Instance.ActiveCampaignData.HeroHandler.GetHeroByID(specialEvent.Heroes[0].ID).Loot)
            {
                // Keyed by slot, so if two owned items share a slot the later one wins.
                gear[item.SlotID] = item;
            }

            // Silhouettes are built on the first Init and rebuilt only when the featured hero changes.
            if (silhouettes == null || silhouetteHero != hero)
            {
                silhouettes = new Dictionary<int, int>();
                silhouetteHero = hero;
                List<LootDef> lootDefList = CrusadersGameDataSet.Instance.LootDefines;
                for (int i = 0; i < lootDefList.Count; i++)
                {
                    if (lootDefList[i].HeroID != hero.ID) continue;
                    if (lootDefList[i].RarityValue != Rarity.Common) continue;
                    {
                        // Dictionary.Add throws on a repeated key, so each slot is expected to
                        // have at most one common item for this hero.
                        silhouettes.Add(lootDefList[i].SlotID, lootDefList[i].Graphic);
                    }
                }
            }

            for (int i = 1; i <= 6; i++)
            {
                boxes[i].Init(gear.ContainsKey(i) ? gear[i] : null, true, silhouettes.ContainsKey(i) ? silhouettes[i] : -1, hero.Name);
            }

            boxes[7].Init(specialEvent.HeroAchievements[0]);

            foreach (EventContentIconBox box in boxes)
            {
                addChild(box);
            }
            // All eight boxes are attached, so completion counting covers every one of them.
            activeBoxes = 8;
        }

        public override void Layout(int width, int height)
        {
            base.Layout(width, height);

            LayoutBoxes(BoxSpacing.Even);
        }
    }
}
