/*
 * Shows a hero's health as a framed bar with centred "current/max HP" text, or the word "Locked"
 * with no bar while the hero's level is 0. The constructor builds the fixed 220x30 layout once,
 * and Init may be called again to refresh it for another hero.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroDialog
{
  public class HeroInfoHealthBox : Drawable
  {
    private Hero hero;

    private Drawable background = new Drawable("ContainerBox2");
    private Drawable healthText = new Drawable();
    private int boxWidth = 220;
    private int boxHeight = 30;
   
    protected ProgressBar healthBar = new ProgressBar(null, "HealthBarFill");

    public HeroInfoHealthBox()
    {
      addChild(background);
      addChild(healthBar);
      healthText.TextAreaWidth = boxWidth;
      addChild(healthText);

      background.NineRect = Drawable.CenterNineRect;
      background.Width = boxWidth;
      background.Height = boxHeight;

      healthBar.Init(.2f, 0.6f, 0.5f);
      healthBar.X = healthBar.Y = 3;
      healthBar.Layout(boxWidth - 6, boxHeight - 7);
    }

    public void Init(Hero hero)
    {
      if (hero == null) return;
      this.hero = hero;

      // The bar is removed first and re-added only for unlocked heroes, so it never shows for a
      // locked hero. Index 1 places it after the background and before the text.
      removeChild(healthBar);
      if (hero.Level > 0)
      {
        addChildAt(healthBar, 1);
        healthText.SetText(hero.Health.FormatBigNumber(true) + "/" + hero.MaxHealth.FormatBigNumber(true) + " HP", "Tiamat12", "center");
      }
      else
      {
        healthText.SetText("Locked", "Tiamat12", "center");
      }
      // Centres the text vertically in the 30-pixel box; a text height of 14 gives Y = 8.
      healthText.Y = (boxHeight - healthText.TextHeight)/2;

      healthBar.UpdateBar(hero.Health/hero.MaxHealth);
    }

   
  }
}
