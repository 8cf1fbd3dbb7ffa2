/*
 * Shows a single ability-score tile: the score's name, its value in large type, and a derived
 * modifier line. It also shows an optional tooltip while the pointer is over the tile's
 * background. Init must receive the value as an integer string, because the modifier is computed
 * by parsing it.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.HeroDialog
{
  public class HeroInfoStatsBox : Drawable
  {
    private Drawable background = new Drawable("UI_CharacterScreen_Stat");
    private Drawable statName = new Drawable();
    private Drawable statValue = new Drawable();
    private Drawable statbonus = new Drawable();

    private string mouseOverText = string.Empty;
    private CrusadersGame.GameScreen.UIComponents.ToolTipData data = new CrusadersGame.GameScreen.UIComponents.ToolTipData(null);

    public HeroInfoStatsBox()
	    {
      // All three text lines take their width from the background graphic, so they centre on the
      // tile.
      int boxWidth = (int)background.Width;

		    statName.TextAreaWidth = boxWidth;
		    statName.Y = 20;

		    statValue.TextAreaWidth = boxWidth;
      statValue.Y = -2;

      statbonus.TextAreaWidth = boxWidth - 1;
      statbonus.Y = 35;

		    background.Events.MouseEnter += MouseEnter;
		    background.Events.MouseExit += MouseExit;

		    addChild(background);
		    addChild(statName);
		    addChild(statValue);
      addChild(statbonus);
	    }
	  
	    public void Init(string statName, string statValue, string mouseOverText = "")
	    {
		    this.mouseOverText = mouseOverText;
		    this.statName.SetText(statName, "Verdana12", "center");
		    this.statValue.SetText(statValue, "Tiamat22", "center");

      int i = int.Parse(statValue);
      // Odd values are rounded down to even before halving: 15 becomes 14 and gives +2, 10 gives
      // 0, and 9 gives -1. Only positive results get a plus sign.
      if (i % 2 == 1) i -= 1;
      int b = (i - 10) / 2;
      string bonusString = string.Empty + b;
      if(b > 0)
      {
        bonusString = "+" + b;
      }

      this.statbonus.SetText(bonusString, "Verdana11", "center");
	    }
	  
	    private void MouseEnter(Drawable d)
	    {      
		    // An empty tooltip text turns the tooltip off, while MouseExit still calls hide every
		    // time.
		    if(mouseOverText.Equals(string.Empty)) return;
        data.BuildFromDescription(mouseOverText);
        // Anchors the tooltip above the centre of the background, in screen coordinates.
        GameDialogs.Instance.ShowColoredToolTip(data, (int)(background.ScreenX + background.Width/2), background.ScreenY + (int)background.Height/2, null, ColoredGameToolTip.Position.Above);      
    }

	    private void MouseExit(Drawable d)
	    {
		    GameDialogs.Instance.HideColoredToolTip();
	    }
  }
}
