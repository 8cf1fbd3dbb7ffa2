/*
 * Shows one 64x64 portrait button for the hero selector: a framed portrait with an additive copy
 * of the same portrait on top as a glow. Hovering lifts the glow to 0.3 alpha and leaving restores
 * it to match the selected state. A click on the background reports the box through OnClicked.
 */
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.HeroDialog
{
  public class HeroInfoTopSelectorCharacterBox : Drawable
  {
    public System.Action<HeroInfoTopSelectorCharacterBox> OnClicked;

    protected Drawable background = new Drawable("UI_CharacterScreen_CharacterBox");
    protected UniformScaledGraphic portrait = new UniformScaledGraphic(60, 60);
    protected UniformScaledGraphic highlight = new UniformScaledGraphic(60, 60);

    public HeroInfoTopSelectorCharacterBox()
    {
      background.NineRect = Drawable.DefaultNineRect;
      addChild(background);
      addChild(portrait);
      addChild(highlight);

      highlight.Alpha = 0f;
      highlight.Additive = true;
      // The portrait and the glow ignore the mouse, so the background under them receives the
      // hover and click events.
      highlight.MouseEnabled = false;

      background.Width = background.Height = 64;
      portrait.X = 2;
      portrait.Y = 2;
      highlight.X = 2;
      highlight.Y = 2;
      portrait.MouseEnabled = false;

      background.Events.MouseClick += Events_MouseClick;
      background.Events.MouseEnter += Events_MouseEnter;
      background.Events.MouseExit += Events_MouseExit;
    }

    void Events_MouseExit(Drawable e)
    {
      highlight.Alpha = (selected) ? 0.3f : 0f;
    }

    void Events_MouseEnter(Drawable e)
    {
      highlight.Alpha =  0.3f ;
    }

    void Events_MouseClick(Drawable e)
    {
      if(OnClicked != null)
      {
        OnClicked(this);
      }
    }

    public Hero Hero { get { return hero; } }

    Hero hero;
    public void Init(Hero hero)
    {
      this.hero = hero;
      portrait.SetGraphicByID(hero.Def.PortraitGraphic);
      highlight.SetGraphicByID(hero.Def.PortraitGraphic);
      Selected = false;
    }

    bool selected;
		public bool Selected
		{
			get { return selected; } 
			// Selection shows as background frame 1 plus a steady glow. Init resets it to false,
			// so the owner must set it again after reinitialising.
			set { selected = value; background.gotoAndStop(selected ? 1 : 0); highlight.Alpha = (selected) ? 0.3f : 0f; }
		}
  }
}
