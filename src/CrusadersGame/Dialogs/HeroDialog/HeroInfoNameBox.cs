/*
 * Builds the hero sheet's name banner: a 695x145 background, the hero name, and a row of five
 * value/caption pairs beneath it. HeroInfoNameBox lays the pairs out once in its constructor, and
 * Init rewrites their text from the hero and its definition. HeroInfoNameTextGroup is the reusable
 * pair: a value line with a grey caption 30 pixels below it.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Display;
using System.Collections.Generic;


namespace CrusadersGame.Dialogs.HeroDialog
{
  public class HeroInfoNameBox : Drawable
  {
    public static readonly int BoxWidth = 695;
    public static readonly int BoxHeight = 145;
    public static readonly int NumStats = 5;

    private Hero hero;

    private Drawable background = new Drawable("UI_CharacterScreen_NameBoxBackground");
    private Drawable nameText = new Drawable();
    private List<HeroInfoNameTextGroup> stats = new List<HeroInfoNameTextGroup>();

    public HeroInfoNameBox()
    {
      addChild(background);
      addChild(nameText);

      background.NineRect = Drawable.CenterNineRect;
      background.Width = BoxWidth;
      background.Height = BoxHeight;

      nameText.SetText("Height Text", "Tiamat26", "left");
      nameText.Y = 24;
      nameText.X = 10;
      nameText.TextAreaWidth = BoxWidth;
      nameText.Tint = Color.red;

      // Integer division gives each group 139 pixels, so the groups sit at X 0, 139, 278, 417 and
      // 556.
      int statBoxWidth = BoxWidth / NumStats;
      for(int i = 0; i < NumStats; i++)
      {
        stats.Add(new HeroInfoNameTextGroup());
        stats[i].SetWidth(statBoxWidth);
        stats[i].X = i * statBoxWidth;
        stats[i].Y = 80;
        addChild(stats[i]);
      }
    }

    public void Init(Hero hero)
    {
      this.hero = hero;

      Defs.HeroDef def = hero.Def;
      nameText.SetText(def.Name, "Tiamat36", "center");

      // Init writes to stats[0] through stats[4] by index, so it relies on the constructor having
      // made at least that many groups.
      stats[0].SetText("" + hero.Level, "LEVEL");
      stats[1].SetText(def.CharacterDetails.Class + "", "CLASS");
      stats[2].SetText(def.CharacterDetails.Race + "", "RACE");
      stats[3].SetText("" + def.CharacterDetails.Age, "AGE");
      stats[4].SetText(def.CharacterDetails.Alignment + "", "ALIGNMENT");
    }
  }

  public class HeroInfoNameTextGroup : Drawable
  {
    Drawable valueText = new Drawable();
    Drawable nameText = new Drawable();

    public HeroInfoNameTextGroup()
    {
      nameText.Tint = Color.grey;
      nameText.TextAreaWidth = 120;
      valueText.TextAreaWidth = 120;
      nameText.Y = 30;
      addChild(nameText);
      addChild(valueText);
    }

    public void SetText(string value, string name)
    {
      valueText.SetText(value, "Tiamat16", "center");
      nameText.SetText(name, "Tiamat14", "center");
    }

    public void SetWidth(int textBoxWidth)
    {
      nameText.TextAreaWidth = textBoxWidth;
      valueText.TextAreaWidth = textBoxWidth;
      // Reapplying the current text makes the new width take effect. A later SetText draws the
      // caption in Tiamat14 instead of the Tiamat12 used here.
      valueText.SetText(valueText.GetText(), "Tiamat16", "center");
      nameText.SetText(nameText.GetText(), "Tiamat12", "center");
    }
  }
}
