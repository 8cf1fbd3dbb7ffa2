/*
 * Stacks six HeroInfoStatsBox tiles vertically and fills them with a hero's six ability scores.
 * Layout can spread the tiles over a given height; Init only changes their text.
 */
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.HeroDialog
{
  public class HeroInfoStatsDisplay : Drawable
  {
    private Hero hero;
    const int box_height = 55;
    private List<HeroInfoStatsBox> stats = new List<HeroInfoStatsBox>();
      public HeroInfoStatsDisplay()
	    {

		    for(int i = 0; i < 6; i++)
		    {
			    stats.Add(new HeroInfoStatsBox());
			    addChild(stats[i]);
		    }

		    Layout();

	    }
	  
	  
	    public void Init(Hero hero)
	    {

      this.hero = hero;
	     
		    // Only the hero whose definition ID is 7 gets a tooltip, and only on the STR tile.
		    stats[0].Init("STR", "" + hero.Def.CharacterDetails.Str, (hero.Def.ID == 7) ? "18/93" : string.Empty);
      stats[1].Init("DEX", "" + hero.Def.CharacterDetails.Dex, string.Empty);
      stats[2].Init("CON", "" + hero.Def.CharacterDetails.Con, string.Empty);
		    stats[3].Init("INT", "" + hero.Def.CharacterDetails.Int, string.Empty);
      stats[4].Init("WIS", "" + hero.Def.CharacterDetails.Wis, string.Empty);
      stats[5].Init("CHA", "" + hero.Def.CharacterDetails.Cha, string.Empty);

    }
	  
	    public void Layout(int height = -1)
	    {
		    
		    // Six 55-pixel boxes take 330 pixels and leave five gaps. For a height of 400 the gap
		    // is (400 + 5 - 330) / 5 = 15, which gives Y 0, 70, 140 and so on. The default -1
		    // packs the boxes with no gap.
		    int space = (height == -1) ? 0 : (height + 5 - 330) / (5);

		    if(space < 0) space = 0;


		    int cursor = 0;
		    for(int i = 0; i < 6; i++)
		    {
			    stats[i].Y = cursor; 
			    cursor += box_height + space;
		    }
	    }
  }
}
