/*
 * Draws a compact column of green and red arrows for the formation effects that buff or debuff a
 * hero, with an invisible region on top that reports clicks. Each Init call rebuilds the arrows
 * from the hero's incoming formation sources. It shows at most three arrows of each colour plus an
 * overflow icon, then sizes the click region and calls Layout to position everything.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;


namespace CrusadersGame.Dialogs
{
  class HeroInfoFormationBuffs : Drawable {

    Drawable clickRegion = new Drawable();
    Drawable plusIcon = new Drawable("UIPhone_BuffGreen_");
    Drawable negIcon = new Drawable("UIPhone_BuffRed_");


    bool hasFormationBuffs;
    public System.Action OnFormationBuffsClicked;

    public bool HasFormationBuffs
    {
      get { return hasFormationBuffs; }
    }


    List<Drawable> positiveBuffBubbles = new List<Drawable>();
    List<Drawable> negativeBuffBubbles = new List<Drawable>();

    ObjectPool<Drawable> arrowPool = new ObjectPool<Drawable>();

    int maxArrows = 3;

    public HeroInfoFormationBuffs() {

      addChild(clickRegion);
      // The region is drawn at alpha 0 and is used only for its MouseDown event.
      clickRegion.Alpha = 0;

      clickRegion.Events.MouseDown += OnClickRegionCLicked;

    }

    private void OnClickRegionCLicked(Drawable e) {
      if (OnFormationBuffsClicked != null)
      {
        OnFormationBuffsClicked();
      }
    }

    public void Init(Hero hero, List<FormationSlot> slots) {

      hasFormationBuffs = false;
      float height = 0;
      float width = 0;

      bool hasOver3Positive = false;
      bool hasOver3Negative = false;

      // Arrows go back to the pool. The overflow icons are fields reused across calls, so they are
      // only detached.
      foreach (Drawable d in positiveBuffBubbles)
      {
        removeChild(d);
        if (d != plusIcon)
        {
          arrowPool.ReturnObject(d);
        }
      }
      positiveBuffBubbles.Clear();

      foreach (Drawable d in negativeBuffBubbles)
      {
        removeChild(d);
        if (d != negIcon)
        {
          arrowPool.ReturnObject(d);
        }
      }
      negativeBuffBubbles.Clear();


      foreach (Effect e in hero.IncomingFormationAbilities.Sources)
      {
        hasFormationBuffs = true;
        // Any effect type other than Buff is drawn as a red arrow.
        EffectDef.EffectBuffType bDT = e.GetBuffOrDebuffOn(hero);
        
        if (bDT == EffectDef.EffectBuffType.Buff)
        {
          // Past three arrows of a colour, further effects only set the overflow flag;
          // hasFormationBuffs has already been set for them.
          if (positiveBuffBubbles.Count >= maxArrows)
          {
            hasOver3Positive = true;
            continue;
          }
          var d = arrowPool.GetNextObject(); 
          d.LoadFromGraphicName("UIPhone_BuffGreenArrow");
          addChild(d);
          d.MouseEnabled = false;
          positiveBuffBubbles.Add(d);
          width = d.Width;
          height += d.Height;
        }
        else
        {
          if (negativeBuffBubbles.Count >= maxArrows)
          {
            hasOver3Negative = true;
            continue;
          }
          var d = arrowPool.GetNextObject();
          d.LoadFromGraphicName("UIPhone_BuffRedArrow");
          addChild(d);
          d.MouseEnabled = false;
          negativeBuffBubbles.Add(d);
          width = d.Width;
          height += d.Height; 
        }
      }

      

      if (hasOver3Positive)
      {
        addChild(plusIcon);
        positiveBuffBubbles.Add(plusIcon);
        width = positiveBuffBubbles[0].Width;
      }

      if (hasOver3Negative)
      {
        addChild(negIcon);
        negativeBuffBubbles.Add(negIcon);
        width = negativeBuffBubbles[0].Width;
      }
               
      // The width is that of the last bubble added. The height is the sum of arrow heights and
      // leaves out the overflow icons.
      clickRegion.GetSprite().SetAsBox((int)width, (int)height, UnityEngine.Color.black, UnityEngine.Color.black);

      Layout();
    }

    public void Layout()
    {
      int iconWidth = 28;
      float height = 0;
      float spacing = 14;

      // Positive bubbles stack upward in 14-pixel steps (0, -14, -28, then the overflow icon at
      // -42). Negative bubbles run downward from 25 (25, 39, 53, then the icon at 67).
      for (int i = 0; i < positiveBuffBubbles.Count; i++)
      {
        positiveBuffBubbles[i].Y = -spacing * i;
        height += positiveBuffBubbles[i].Height / 2;
      }

      for (int i = 0; i < negativeBuffBubbles.Count; i++)
      {
        negativeBuffBubbles[i].Y = 25 + spacing * i;
      }

      // Centres each overflow icon in a 28-pixel column.
      plusIcon.X = (iconWidth - plusIcon.Width) / 2;
      negIcon.X = (iconWidth - negIcon.Width) / 2;
      negIcon.Y += 8;
      // Raises the click region by half the summed heights of the positive bubbles.
      clickRegion.Y = -height;
    }
  }
}
