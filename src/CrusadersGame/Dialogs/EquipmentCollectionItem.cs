/*
 * Builds one hero's panel in the equipment collection: a name header, a large portrait and six
 * rows, one per equipment slot, each with four boxes ordered Common, Uncommon, Rare, Epic.
 * EquipmentCollectionItem.Init takes a 6x4 loot table (row = SlotID - 1, column = rarity) and a
 * matching ownership table. When they are not given, it builds them from the game data set and the
 * player's loot handler. It then hands each row its four entries. Each row gilds its boxes to
 * match the item the hero has equipped in that slot and sizes itself. The item then places the
 * rows using their RowHeight and RowWidth.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

using UnityGameEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;

using CrusadersGame;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.User;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// One slot's row: a title, a nine-sliced outline tinted by gild, and four HeroEquipmentBox
    /// children set side by side, filled in rarity order from left to right.
    /// </summary>
    public class EquipmentCollectionRow : Drawable
    {
        protected Drawable outline = new Drawable("CollectionsGildLevel");
        protected Drawable title = new Drawable();

        /// <summary>
        /// Outline tint for a Bronze row; any other gild uses its bright color from UIConstants.
        /// </summary>
        protected static Color grey = new Color(.2f, .2f, .2f);

        // array of all boxes so we can swap the box needed and switch staleness
        HeroEquipmentBox[] equipmentBoxes = new HeroEquipmentBox[4];
        /// <summary>
        /// Set by Layout and read by EquipmentCollectionItem.Layout to stack and place rows, so
        /// they stay zero until Layout has run once.
        /// </summary>
        public float RowHeight;
        public float RowWidth;

        public EquipmentCollectionRow(CrusadersGameController controller)
        {
            //Add elements
            addChild(title);
            addChild(outline);

            //Set graphic properties
            outline.NineRect = Drawable.DefaultNineRect;

            //Col border
            for (int col = 0; col < 4; col++)
            {
                // Boxes start with no loot and are filled later by Init or SetLootForThisRow.
                equipmentBoxes[col] = new HeroEquipmentBox(controller, null, false);
                addChild(equipmentBoxes[col]);
            }
        }

        /// <summary>
        /// Expects loot and owned to hold four entries each, in rarity order. loot[0] supplies the
        /// hero and slot for the whole row. A null loot[0] gives Bronze and the title "Slot 1".
        /// Entries of the caller's loot array may be replaced.
        /// </summary>
        public void Init(LootDef[] loot, bool[] owned)
        {
            //shininess of the three Boxes
            Shininess boxShininess = Shininess.Bronze;
            // The gild comes from what the hero has equipped in this slot. For example, a
            // non-Bronze item equipped in slot 3 makes every box in row 3 show that gild. With no
            // hero found or nothing equipped, Bronze is kept.
            if (loot.Count() > 0 && loot[0] != null)
            {
                Hero heroByID = CrusadersGame.User.UserData.Instance.HeroHandler.GetHeroByID(loot[0].HeroID);
                if (heroByID != null)
                {
                    LootDef lootDefInUse = heroByID.GetLootBySlotID(loot[0].SlotID);
                    if (lootDefInUse != null)
                    {
                        boxShininess = lootDefInUse.Gild;
                    }
                }
            }


            for (int i = 0; i < loot.Length; i++)
            {
                // A definition whose gild differs is swapped for its Copy() before Gild is set, so
                // the gild is written onto the copy now held in this array slot.
                if (loot[i] != null && boxShininess != loot[i].Gild)
                {
                    loot[i] = loot[i].Copy();
                    loot[i].Gild = boxShininess;
                }
                equipmentBoxes[i].Init(loot[i], null, true, owned[i]);
            }

            string title_string = loot[0] == null ? "Slot 1" : "Slot " + loot[0].SlotID;
            title.SetText(title_string, "Tiamat12", "left");
            // Console sets the same text again in a larger font.
            if (GameSettings.IsConsole)
            {
                title.SetText(title.GetText(), "Tiamat16", "left");
            }

            outline.SetTint(boxShininess == Shininess.Bronze ? grey : UIConstants.ShininessColors.GetBrightColorFromShininess(boxShininess));
            // Runs last so the row size reflects the new title.
            Layout();
        }

        // This sets the boxes for hero. 
        // It returns an array of loot it sets to ensure that it loads dilog with correct slots for console
        public LootDef[] SetLootForThisRow(HeroDef hero, int slotNumber)
        {
            // Each definition for this hero and slot is stored at RarityValue - 1 in the returned
            // array. The boxes, though, are filled through the explicit Common..Epic mapping
            // below. Any box whose rarity has no definition is reset with null loot.
            List<LootDef> lootDefines = CrusadersGameDataSet.Instance.LootDefines;
            LootDef[] loot = new LootDef[4];
            for (int i = 0; i < lootDefines.Count; i++)
            {
                LootDef lootDef = lootDefines[i];
                if (lootDef.HeroID == hero.ID && lootDef.SlotID == slotNumber)
                {
                    loot[(int)lootDef.RarityValue - 1] = lootDef;
                }
            }
            bool[] found = new bool[4] { false, false, false, false };
            foreach (var slot in loot)
            {
                if (slot == null)
                    continue;
                // Owned means the loot handler counts at least one of this item.
                bool owned = CrusadersGame.User.UserData.Instance.LootHandler.GetEquipmentCount(slot) > 0;
                int shininess = 0;
                if(slot.RarityValue == Rarity.Common) { shininess = 0; }
                else if (slot.RarityValue == Rarity.Uncommon) { shininess = 1; }
                else if (slot.RarityValue == Rarity.Rare) { shininess = 2; }
                else if (slot.RarityValue == Rarity.Epic) { shininess = 3; }
                equipmentBoxes[shininess].Init(slot, null, true, owned);
                found[shininess] = true;
            }
            for(int x = 0; x < found.Length; x++)
            {
                if (!found[x])
                {
                    equipmentBoxes[x].Init(null, null, true);
                }
            }

            return loot;
        }

        /// <summary>
        /// Places the title, the outline under it, then the four boxes 2 px apart, starting 5 px
        /// below the outline's top. Box 0's size is used for all four. Worked example: a box width
        /// of 80 puts the boxes at X 0, 82, 164 and 246. RowWidth is 80*4+6 = 326, which covers the
        /// three 2 px gaps, and the outline is 331 wide starting at X -5.
        /// </summary>
        public void Layout(int width=-1, int height=-1)
        {
            title.X = 3f;

            outline.Y = title.Y + title.TextHeight;

            equipmentBoxes[0].X = 0;
            equipmentBoxes[0].Y = outline.Y + 5;
            //assert all equipment boxes are the same size
            float equip_elem_width = equipmentBoxes[0].EquipmentBGBox.Width;
            for (int box = 1; box < 4; box++)
            {
                equipmentBoxes[box].X = equipmentBoxes[box - 1].X + equip_elem_width + 2;
                equipmentBoxes[box].Y = equipmentBoxes[0].Y;
            }

            RowHeight = title.Y + title.TextHeight + equipmentBoxes[0].EquipmentBGBox.Height;
            RowWidth = equipmentBoxes[0].EquipmentBGBox.Width * 4 + 6;

            outline.Width = RowWidth + 5;
            // The outline runs from its own top, just under the title, to the box bottoms plus a 5
            // px margin.
            outline.Height = RowHeight - title.Y - title.TextHeight + 5;
            outline.X = -5;
        }


        /// <summary>
        /// Boxes come back in rarity order, which matches their left-to-right placement.
        /// </summary>
        public IGamepadElement[] GetAllGamepadElements()
        {
            return equipmentBoxes.ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            // The leftmost, Common box takes focus first.
            return equipmentBoxes[0];
        }
    }

    /// <summary>
    /// One hero's collection panel, ItemWidth by ItemHeight, handed out by the scroll list's object
    /// pool.
    /// </summary>
    public class EquipmentCollectionItem : Drawable
    {
        CrusadersGameController controller;
       

        /// <summary>
        /// The scroll list also uses these as each item's slot size and to turn scrolled pixels
        /// into a hero index, so changing them moves both layout and scroll math.
        /// </summary>
        public static int ItemWidth = 850;
        public static int ItemHeight = 350;

        Drawable background = new Drawable("BGThin");
        Drawable heroName = new Drawable();
        Drawable heroGraphic = new Drawable();
        Drawable heroGlow = new Drawable("Collections_HeroGlow");
        Drawable line = new Drawable();
        Drawable viewSheetText = new Drawable();
        DrawableButton viewSheetButton = new DrawableButton("Button_SimpleBlue",  string.Empty);


        /// <summary>
        /// Six rows, SlotID 1 to 6 at index 0 to 5.
        /// </summary>
        EquipmentCollectionRow[] equipmentRows = new EquipmentCollectionRow[6];


        HeroDef heroDef;


        /// <summary>
        /// Replaced on each Init. GoToCharacterSheet passes the current heroDef, so a pooled item
        /// reused for another hero reports the new one.
        /// </summary>
        System.Action<HeroDef> OnViewHeroSheet;

        Color lineColor = new Color(217f / 255f, 226f / 255f, 232f / 255f);

        public EquipmentCollectionItem(CrusadersGameController controller)
        {
            this.controller = controller;

            //Add elements
            addChild(background);
            addChild(line);
            addChild(heroName);
            addChild(heroGlow);
            addChild(heroGraphic);
            for (int row = 0; row < equipmentRows.Length; row++)
            {
                equipmentRows[row] = new EquipmentCollectionRow(controller);
                addChild(equipmentRows[row]);
            }
            //Set graphic properties
            background.NineRect = Drawable.DefaultNineRect;


            heroGraphic.ScaleX = 1.4f;
            heroGraphic.ScaleY = 1.4f;

            heroGraphic.OnGraphicLoaded += (d) =>
            {
                Layout();
            };

            heroGlow.ScaleY = .4f;

            viewSheetButton.MatchTextSize = false;
            viewSheetButton.DropShadowTint = UIConstants.ButtonColors.BlueShadow;
            viewSheetButton.UseDropShadow = true;
            viewSheetButton.OnClick = GoToCharacterSheet;

            viewSheetText.SetText("View currently equipped gear on the character sheet:", "Verdana12");
            viewSheetButton.SetButtonText("View", "Tiamat12");
        }

        private void GoToCharacterSheet()
        {
            // make sure we go to the character sheet of the hero in case the details of the setup changes.
            if (OnViewHeroSheet != null) OnViewHeroSheet(heroDef);
        }

        /// <summary>
        /// Any loot and owned tables passed in must be 6x4, with row = SlotID - 1 and column =
        /// rarity. Null tables are built here. The view button's visibility is recomputed on every
        /// call.
        /// </summary>
        public void Init(HeroDef heroDef, System.Action<HeroDef> onViewHeroSheet, LootDef[,] loot = null, bool[,] owned = null)
        {
            this.heroDef = heroDef;
            OnViewHeroSheet = onViewHeroSheet;
            if(loot == null)
            {
                loot = GetLoot(heroDef);
            }
            if(owned == null)
            {
                owned = GetOwnedLoot(loot);
            }
            // Row Init reads these arrays only during its call, so one pair is refilled for all
            // six rows.
            LootDef[] lootList = new LootDef[4];
            bool[] ownedList = new bool[4];
            for (int row = 0; row < equipmentRows.Length; row++)
            {
                lootList[0] = loot[row, 0];
                lootList[1] = loot[row, 1];
                lootList[2] = loot[row, 2];
                lootList[3] = loot[row, 3];

                ownedList[0] = owned[row, 0];
                ownedList[1] = owned[row, 1];
                ownedList[2] = owned[row, 2];
                ownedList[3] = owned[row, 3];

                equipmentRows[row].Init(lootList, ownedList);

            }
            heroGraphic.LoadFromGraphicID(heroDef.GraphicLarge);
            heroName.SetText(heroDef.Name, "Tiamat26", "left");

            // Both are removed first so a pooled item reused for a hero who fails the checks loses
            // them. They come back only for an owned, seated hero whose SeatID is within
            // LastAvailableSeatID.
            removeChild(viewSheetButton);
            removeChild(viewSheetText);
            List<Hero> heroes = controller.ActiveCampaignData.HeroHandler.Heroes;
            foreach (Hero hero in heroes)
            {
                if (hero.Def.ID != heroDef.ID)
                    continue;
                if (hero.Owned == false)
                    continue;
                if (hero.InSeat == false)
                    continue;
                if (controller.ActiveCampaignData.HeroHandler.LastAvailableSeatID < hero.Def.SeatID)
                    continue;


                addChild(viewSheetText);
                addChild(viewSheetButton);
            }
            Layout();
        }

        // gets the loot from the dataset with the heroid
        private LootDef[,] GetLoot(HeroDef hero)
        {
            // Each of this hero's definitions lands at [SlotID - 1, rarity column]. A rarity
            // outside the four leaves col at 0. A SlotID outside 1..6 falls outside the table.
            List<LootDef> lootDefines = CrusadersGameDataSet.Instance.LootDefines;
            LootDef[,] loot = new LootDef[6, 4];
            for (int i = 0; i < lootDefines.Count; i++)
            {
                int row = 0;
                int col = 0;
                LootDef lootDef = lootDefines[i];
                if (lootDef.HeroID == hero.ID)
                {
                    if (lootDef.RarityValue == Rarity.Common)
                    {
                        col = 0;
                    }
                    else if (lootDef.RarityValue == Rarity.Uncommon)
                    {
                        col = 1;
                    }
                    else if (lootDef.RarityValue == Rarity.Rare)
                    {
                        col = 2;
                    }
                    else if (lootDef.RarityValue == Rarity.Epic)
                    {
                        col = 3;
                    }
                    row = lootDef.SlotID - 1;

                    loot[row, col] = lootDef;
                }

            }
            return loot;
        }

        // sets which loot we owned based on the variable passed in
        private bool[,] GetOwnedLoot(LootDef[,] loot)
        {
            // Same shape as loot. A null cell is not owned; otherwise a cell is owned when the
            // equipment count is above zero.
            bool[,] owned = new bool[loot.GetLength(0), loot.GetLength(1)];
            for (int i = 0; i < loot.GetLength(0); i++)
            {
                for (int j = 0; j < loot.GetLength(1); j++)
                {
                    owned[i, j] = loot[i, j] != null && CrusadersGame.User.UserData.Instance.LootHandler.GetEquipmentCount(loot[i, j]) > 0;
                }
            }
            return owned;
        }

        public void Layout(int width = -1, int height = -1)
        {
            background.Width = ItemWidth;
            // The background starts one name-height down, and the name sits 6 px inside its top.
            background.Height = ItemHeight - heroName.TextHeight;
            background.Y = heroName.TextHeight;

            heroName.X = 8;
            heroName.Y = background.Y + 6;

            // A 1 px divider under the name, nearly the full panel width.
            line.GetSprite().SetAsBox((int)(ItemWidth - 2), 1, lineColor, lineColor);
            line.X = 1;
            line.Y = heroName.Y + heroName.TextHeight;


            //Layout equipment rows
            float placementHeight = equipmentRows[0].RowHeight * 3 + 10;

            float placementWidth = 240;
            // Rows 0-2 fill a column at X 240 whose height is three rows plus two 5 px gaps. That
            // column is centered vertically between the divider and the bottom of the background.
            float currentY = line.Y + (background.Y + background.Height - line.Y - placementHeight) / 2;
            for (int i = 0; i < (equipmentRows.Length); i++)
            {
                equipmentRows[i].X = placementWidth;
                equipmentRows[i].Y = currentY;
                currentY += equipmentRows[i].RowHeight + 5;
                // After the third row, X moves to 40 px past row 0's right edge and Y resets. Rows
                // 3-5 form a second column; for example, RowWidth 326 puts it at X 606.
                if (i == 2)
                {
                    placementWidth = equipmentRows[0].X + equipmentRows[0].RowWidth + 40;
                    currentY = equipmentRows[0].Y;
                }
            }

            // The portrait is centered in the space left of the first column. Its Y is tied to the
            // bottom of row 2, less 20.
            heroGraphic.X = equipmentRows[0].X / 2;
            heroGraphic.Y = equipmentRows[2].Y + equipmentRows[2].RowHeight - 20;

            heroGlow.X = heroGraphic.X - heroGlow.Width / 2;
            heroGlow.Y = heroGraphic.Y - heroGlow.Height / 2;
            // this checks the y position, the height of the background and then the line.
            int viewSheetButtonSize = (int)line.Y - (int)background.Y - 6;

            // The button is 1.5 times as wide as it is tall. For example, 36 px between the
            // divider and the background top gives a 45x30 button.
            viewSheetButton.SetDimensions((int)(viewSheetButtonSize * 1.5), viewSheetButtonSize);

            viewSheetButton.Y = background.Y + 3;
            viewSheetButton.X = background.Width - viewSheetButton.Width - 4;

            // The text is centered vertically on the button and ends 4 px to its left.
            viewSheetText.Y = viewSheetButton.Y + (viewSheetButton.Height - viewSheetText.TextHeight) / 2;
            viewSheetText.X = viewSheetButton.X - viewSheetText.TextWidth - 4;
        }


        /// <summary>
        /// Collects the elements GamepadManager finds under each row, in row order 0 to 5.
        /// </summary>
        public IGamepadElement[] GetAllGamepadElements()
        {
            IEnumerable<IGamepadElement> result = Enumerable.Empty<IGamepadElement>();
            foreach(EquipmentCollectionRow row in equipmentRows)
            {
                result = result.Concat(GamepadManager.Instance.GetAllChildrenElements(row));
            }
            return result.ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            return equipmentRows[0].GetDefaultGamepadElement();
        }
    }
}
