/*
 * Shows a hero's next upgrade in a boxed panel: a title with the required level and a text line
 * describing the upgrade. Init reads the first entry of the hero's next upgrades. Layout sizes the
 * box and splits its padded height between the two texts.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
  public class ConsoleHeroNextUpgradeItem : Drawable
  {
    Drawable background = new Drawable( "FancyInnerContainerBox" );
    Drawable nextUpgradeTitle = new Drawable();
    Drawable nextUpgradeText = new Drawable();


    string[] textFonts = new string[]{
      "Tiamat36",
      "Tiamat26",
      "Tiamat20",
      "Tiamat18",
      "Tiamat16",
      "Tiamat16",
      "Tiamat14",
      "Tiamat12",
      "Tiamat11",
      "Tiamat10",
      "Tiamat9"
    };

    int padding = 10;

    public ConsoleHeroNextUpgradeItem()
    {
      addChild( background );
      addChild( nextUpgradeTitle );
      addChild( nextUpgradeText );

      background.NineRect = Drawable.DefaultNineRect;
    }

    public void Init( CrusadersGameController controller, Hero hero )
    {
      var nextUpgrades = hero.GetNextUpgrades();
      // With no upcoming upgrades, the title says so and the text below is left blank.
      if ( nextUpgrades.Count == 0 )
      {
        nextUpgradeTitle.SetText( "NO MORE UPGRADES", "Verdana12", "left" );
      }
      else
      {
        var nextLvl = nextUpgrades[0].RequiredLevel;
        nextUpgradeTitle.SetText( "NEXT UPGRADE (LVL " + nextLvl + "):", "Verdana12", "left" );
      }
      if ( nextUpgrades.Count == 0 )
      {
        nextUpgradeText.SetText( string.Empty, "Verdana12", "left" );
      }
      else if ( nextUpgrades[0].SpecializationDescription != string.Empty )
      {
        nextUpgradeText.SetText( "Choose Specialization", "Verdana12", "left" );
      }
      else
      {
        nextUpgradeText.SetText( nextUpgrades[0].EffectDef.GetEffectDescription( controller, nextUpgrades[0], hero, null ), "Verdana12", "left" );
      }
    }

    public void Layout( int width, int height ) 
    {
      background.Width = width;
      background.Height = height;

      nextUpgradeTitle.TextAreaWidth = width - 2 * padding;
      // After subtracting three paddings, the title gets a third of the height and the text two
      // thirds; at height 120 that is 30 and 60.
      nextUpgradeTitle.TextAreaHeight = ( height - 3f * padding ) / 3f;
      nextUpgradeTitle.SetText( nextUpgradeTitle.GetText(), nextUpgradeTitle.TextAreaHeight, textFonts, "left", 1f );
      nextUpgradeTitle.X = padding;
      nextUpgradeTitle.Y = padding;

      nextUpgradeText.TextAreaWidth = nextUpgradeTitle.TextAreaWidth;
      nextUpgradeText.TextAreaHeight = ( height - 3f * padding ) * 2f / 3f;
      nextUpgradeText.SetText( nextUpgradeText.GetText(), nextUpgradeText.TextAreaHeight, textFonts, "left", 1f );
      nextUpgradeText.X = nextUpgradeTitle.X;
      // The text starts right below the title's fitted height, not below its full height budget.
      nextUpgradeText.Y = nextUpgradeTitle.Y + nextUpgradeTitle.TextHeight;
    }
  }
}
