/*
 * Vertical scroll list of EquipmentCollectionItem panels, one per hero. Init first builds per-hero
 * loot and ownership tables. The scroll window then asks GetItem for pooled panels, and GetItem
 * feeds them those tables. On console it also registers each panel's gamepad elements. Scrolling
 * turns the offset into the hero at that position and reports it through HeroScrolledTo, and
 * ScrollToHero does the reverse.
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
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.User;
using UnityGameEngine.GamePad;

public class EquipmentCollectionScroll : Drawable
{

    public Action<HeroDef> HeroScrolledTo;
    System.Action<HeroDef> OnViewHeroSheet;
    CrusadersGameController controller;

    ScrollWindow<HeroDef> scrollWindow = new ScrollWindow<HeroDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false);

    /// <summary>
    /// Indexed by hero ID; each entry is a 6x4 table of [SlotID - 1, rarity column].
    /// </summary>
    List<LootDef[,]> loot = new List<LootDef[,]>();
    List<bool[,]> lootIsOwned = new List<bool[,]>();

    List<HeroDef> heroes = new List<HeroDef>();

    /// <summary>
    /// A rarity missing from this map makes the lookups in SetHeroLoot throw.
    /// </summary>
    Dictionary<Rarity, int> rarityToCol = new Dictionary<Rarity, int>
    {
        {Rarity.Common,0 },
        {Rarity.Uncommon,1 },
        {Rarity.Rare, 2},
        {Rarity.Epic,3 },
    };

    ObjectPool<EquipmentCollectionItem, CrusadersGameController> items = new ObjectPool<EquipmentCollectionItem, CrusadersGameController>();

    private List<EquipmentCollectionItem> activeItems = new List<EquipmentCollectionItem>();

    public EquipmentCollectionScroll()
    {
        addChild(scrollWindow);

        scrollWindow.DisplayItemReturn = ReturnItem;
        scrollWindow.DisplayItemSource = GetItem;

        scrollWindow.ScrollPane.OnScroll += ScrollPane_OnScroll;

        // The default handler only logs; callers replace it.
        HeroScrolledTo = (h) =>
        {
            Debug.Log("scrolled to: " + h.Name);
        };
    }

    public ScrollWindow<HeroDef> ScrollWindow
    {
        get
        {
            return scrollWindow;
        }
    }


    public void Init(CrusadersGameController controller, List<HeroDef> heroes, Action<HeroDef> onViewHeroSheet = null)
    {
        this.controller = controller;
        this.heroes = heroes;
        OnViewHeroSheet = onViewHeroSheet;

        // Must run before items are added so that GetItem finds the tables.
        SetHeroLoot();
        scrollWindow.Clear();
        foreach (HeroDef hero in heroes)
        {
            scrollWindow.AddItem(hero, EquipmentCollectionItem.ItemWidth, EquipmentCollectionItem.ItemHeight);
        }
        scrollWindow.Enabled = true;
    }

    private void ScrollPane_OnScroll(ScrollPaneBase s)
    {
        float scrollPercent = scrollWindow.GetScrollPercent();

        if (scrollPercent >= 0 && scrollPercent <= 1)
        {
            float pixelsScrolled = scrollWindow.ScrollPane.GetScrollHeight() * scrollPercent;
            // figures out the hero in the middle of the box based on scroll amount
            float itemIndex = pixelsScrolled / EquipmentCollectionItem.ItemHeight;

            if (HeroScrolledTo != null) HeroScrolledTo(heroes[(int)Math.Round(itemIndex)]);
        }
    }

    public void RemoveListeners()
    {
        scrollWindow.Enabled = false;
    }


    public void ScrollToHero(HeroDef hero)
    {
        // The reverse of the scroll handler: hero index times item height, as a fraction of the
        // total scroll height.
        float pixelsToHero = heroes.IndexOf(hero) * EquipmentCollectionItem.ItemHeight;
        float totalScrollHeight = scrollWindow.ScrollPane.GetScrollHeight();
        scrollWindow.ScrollPane.ScrollToPercent(pixelsToHero / totalScrollHeight);
    }


    void SetHeroLoot()
    {
        loot.Clear();
        lootIsOwned.Clear();
        // Count + 1 tables so that hero IDs up to HeroDefines.Count can index directly.
        for (int i = 0; i < CrusadersGameDataSet.Instance.HeroDefines.Count + 1; i++)
        {
            loot.Add(new LootDef[6, 4]);
            lootIsOwned.Add(new bool[6, 4]);
        }
        List<LootDef> l = CrusadersGameDataSet.Instance.LootDefines;
        foreach (LootDef lootDef in l)
        {
            int hero = lootDef.HeroID;
            int row = lootDef.SlotID - 1;

            int col = rarityToCol[lootDef.RarityValue];

            loot[hero][row, col] = lootDef;
        }
        List<LootDef> inv = CrusadersGame.User.UserData.Instance.LootHandler.InventoryLoot;
        foreach (LootDef lootDef in inv)
        {
            int hero = lootDef.HeroID;
            int row = lootDef.SlotID - 1;

            int col = rarityToCol[lootDef.RarityValue];

            // Only inventory entries set ownership, and only when their Count is above zero.
            lootIsOwned[hero][row, col] = lootDef.Count > 0;
        }
    }



    void ReturnItem(Drawable item)
    {
        items.ReturnObject(item as EquipmentCollectionItem);
        activeItems.Remove(item as EquipmentCollectionItem);
    }

    Drawable GetItem(HeroDef hero)
    {
        EquipmentCollectionItem box = items.GetNextObject(controller);


        // A hero whose ID has no table gets a panel that builds its own tables.
        if(hero.ID > loot.Count -1)
        {
            box.Init(hero, OnViewHeroSheet);

        } else
        {
            box.Init(hero, OnViewHeroSheet, loot[hero.ID], lootIsOwned[hero.ID]);
        }

        activeItems.Add(box);

        // On console each new panel's elements are registered with GamepadManager.
        if (GameSettings.IsConsole)
        {
            foreach(IGamepadElement element in box.GetAllGamepadElements())
            {
                GamepadManager.Instance.AddElement(element);
            }
        }
        return box;
    }


    public void Layout(int width = -1, int height = -1)
    {
        scrollWindow.Layout(width, height);
    }

    public IGamepadElement[] GetAllGamepadElements()
    {
        IEnumerable<IGamepadElement> result = Enumerable.Empty<IGamepadElement>();
        foreach(EquipmentCollectionItem item in activeItems)
        {
            result = result.Concat(item.GetAllGamepadElements());
        }
        return result.ToArray();
    }

    public IGamepadElement GetDefaultGamepadElement()
    {
        // Needs at least one active item.
        return activeItems[0].GetDefaultGamepadElement();
    }
}
