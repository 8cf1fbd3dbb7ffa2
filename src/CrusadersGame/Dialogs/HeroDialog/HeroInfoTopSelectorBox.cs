/*
 * Shows a 960x90 strip of hero portrait boxes used to pick which hero the sheet shows. Init
 * returns the old boxes to an object pool and lays out one box per hero, then marks the selected
 * one. Clicks and shiftSelectedHero only raise OnHeroSelected, so the highlight moves only when
 * the owner calls SetSelectedHero. Three chain graphics hang under the strip except on consoles.
 */
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroDialog
{
  public class HeroInfoTopSelectorBox : Drawable
  {
    public System.Action<Hero> OnHeroSelected;
    protected Drawable background = new Drawable("BGStandard");

    protected List<Drawable> chains = new List<Drawable>();
    protected int boxWidth = 960;
    protected int boxHeight = 90;

    protected List<HeroInfoTopSelectorCharacterBox> characterBoxes = new List<HeroInfoTopSelectorCharacterBox>();
    protected ObjectPool<HeroInfoTopSelectorCharacterBox> characterPool = new ObjectPool<HeroInfoTopSelectorCharacterBox>();
    private int characterSelectedIndex = 0;

    public HeroInfoTopSelectorBox()
    {
      background.NineRect = Drawable.CenterNineRect;
      AddChainsAndBackground();

      if(GameSettings.IsConsole)
      {
        foreach(Drawable d in chains)
        {
          removeChild(d);
        }       
      }
    }

    protected void AddChainsAndBackground()
    {
      background.Width = boxWidth;
      background.Height = boxHeight;

      int chainBuffer = 60;
      // For a width of 960 the chains sit at X 60, 480 and 900, on the strip's bottom edge. The
      // background is added after them.
      int chainSpacing = (boxWidth - (2 * chainBuffer)) / 2;

      int chainCursor = chainBuffer;
      for (int i = 0; i < 3; i++)
      {
        Drawable c = new Drawable("UI_CharacterSheet_Chain");
        addChild(c);
        chains.Add(c);
        c.Y = boxHeight;
        c.X = chainCursor + (chainSpacing * i);
      }

      addChild(background);
    }

    protected int spacing;
    public virtual void Init(List<Hero> heroes, Hero selectedHero = null)
    {
      characterBoxes.ForEach(cb => { cb.RemoveFromParent(); characterPool.ReturnObject(cb); });
      characterBoxes.Clear();

      int characterSize = 64;

      int n = 12;
      // Spacing is sized for 12 boxes whatever the hero count: (960 - 768) / 13 = 14. Boxes
      // therefore start at X 14, 92, 170 and so on, 78 pixels apart.
      spacing = (boxWidth - (characterSize * n)) / (n + 1);

      int characterCursor = spacing;

      for (int i = 0; i < heroes.Count; i++)
      {
        if (characterBoxes.Count < (i + 1))
        {
          characterBoxes.Add(characterPool.GetNextObject());
        }
        HeroInfoTopSelectorCharacterBox c = characterBoxes[i];

        c.Init(heroes[i]);
        c.X = characterCursor;
        // (90 - 64) / 2 = 13 centres each 64-pixel box vertically.
        c.Y = (boxHeight - characterSize) / 2;
        characterCursor += spacing + characterSize;
        c.OnClicked = HeroClicked;
        addChild(c);
      }
      SetSelectedHero(selectedHero);

    }

    private void HeroClicked(HeroInfoTopSelectorCharacterBox box)
    {
      if(OnHeroSelected != null)
      {
        OnHeroSelected(box.Hero);
      }
    }

    public void SetSelectedHero(Hero hero)
    {
      // For a hero that is not in the list, every box is deselected and characterSelectedIndex
      // keeps its previous value.
      for (int i = 0; i < characterBoxes.Count; i++)
      {
        characterBoxes[i].Selected = (characterBoxes[i].Hero == hero);
        if ((characterBoxes[i].Hero == hero))
        {
          characterSelectedIndex = i;
        }
      }
    }

    public void shiftSelectedHero(int shift) {
      // Adding Count before the modulo wraps negative shifts: with 12 boxes, index 0 and shift -1
      // give (-1 + 12) % 12 = 11.
      HeroClicked(characterBoxes[(((characterSelectedIndex + shift) + characterBoxes.Count) % characterBoxes.Count)]);
    }

  }
}
