/*
 * Renders one upgrade row: a 32x32 type icon on the left, a "LEVEL n" heading beside it and a
 * yellow effect description under the heading. Init fills all three from an upgrade definition,
 * then centres the icon vertically against the text block.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.HeroDialog
{
  public class HeroInfoLevelUpgradeItem : Drawable
  {
    Drawable levelText = new Drawable();
    Drawable descText = new Drawable();
    UniformScaledGraphic icon = new UniformScaledGraphic(32, 32);

    public HeroInfoLevelUpgradeItem()
    {
      addChild(icon);
      addChild(descText);
      addChild(levelText);

      levelText.X += icon.MaxWidth;
      descText.X += icon.MaxWidth;
      descText.Y = 17;
      descText.Tint = Color.yellow;

      descText.TextAreaWidth = 240;
    }


    public void Init(UpgradeDef upgrade, CrusadersGameController controller, Hero hero)
    {
      icon.SetGraphicByName(upgrade.TypeIcon);
      string levelString;
      levelString = "LEVEL " + upgrade.RequiredLevel;
      // The specialization name takes precedence, and the upgrade name is appended only when there
      // is no specialization name. When both are empty the heading stays "LEVEL n".
      if(!upgrade.SpecializationName.Equals(string.Empty))
      {
        levelString += " " + upgrade.SpecializationName;
      }
      else if(!upgrade.Name.Equals(string.Empty))
      {
        levelString += " " + upgrade.Name;
      }
      levelText.SetText(levelString, "Tiamat16", "left");
      descText.SetText(upgrade.EffectDef.GetEffectDescription(controller, upgrade, hero), "Verdana11", "left", 0.84f);
      // The text block runs from 0 to the bottom of the description, so a 15-pixel description
      // gives (17 + 15 - 32) / 2 = 0.
      icon.Y = ((descText.Y + descText.Height) - icon.MaxHeight) / 2;
    }
  }
}
