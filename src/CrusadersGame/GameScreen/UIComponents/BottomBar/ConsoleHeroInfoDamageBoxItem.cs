/*
 * Shows a hero's base attack in the bottom bar: its name, damage-type icons, damage figures,
 * cooldown, the hero's share of DPS and the attack description, on a swapped-in background with
 * console tints. Init rebuilds the texts from the hero and campaign data, then re-lays out at the
 * last size used. Layout(int, int) scales against a design 184 high and passes each text a height
 * budget plus a font list ordered from largest to smallest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.HeroDialog;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
  class ConsoleHeroInfoDamageBoxItem : HeroInfoDamageBoxItem
  {
    Drawable consoleBackground = new Drawable( "FancyInnerContainerBox" );

    string[] consoleAttackFonts = new string[]{
      "Tiamat36",
      "Tiamat26",
      "Tiamat22",
      "Tiamat20",
      "Tiamat18",
      "Tiamat16",
      "Tiamat14",
      "Tiamat12",
      "Tiamat10",
      "Tiamat9"
    };

    string[] consoleStatsFonts = new string[]{
      "Tiamat22",
      "Tiamat20",
      "Tiamat18",
      "Tiamat16",
      "Tiamat14",
      "Tiamat12",
      "Tiamat10",
      "Tiamat9"
    };

    string[] consoleDescriptionFonts = new string[]{
      "Tiamat18",
      "Tiamat16",
      "Tiamat14",
      "Tiamat12",
      "Tiamat10",
      "Tiamat9"
    };

    Drawable cooldownText = new Drawable();
    Drawable percentText = new Drawable();
    /// <summary>
    /// Pool of icons reused across Init calls. Only the first activeIconCount are current; later
    /// ones may be left from an earlier hero and are not positioned.
    /// </summary>
    List<UniformScaledGraphic> damageTypeIcons = new List<UniformScaledGraphic>();
    int baseHeight = 184;
    int activeIconCount;

    /// <summary>
    /// Last size passed to Layout(int, int), reused by the parameterless Layout; both stay zero
    /// until that has run once.
    /// </summary>
    int previousWidth;
    int previousHeight;
    public ConsoleHeroInfoDamageBoxItem() : base()
    {
      consoleBackground.NineRect = Drawable.DefaultNineRect;
      // Swaps the inherited background field for the console box, so Layout sizes the new one.
      removeChild( background );
      background = consoleBackground;
      addChild(background);

      addChild(percentText);
      attackName.Tint = Color.white;
      statsText.Tint = new Color32( 255, 200, 0, 255 );
      cooldownText.Tint = new Color32( 255, 200, 0, 255 );
      descriptionText.Tint = Color.white;
    }

    public void Init(ActiveCampaignData e, Hero hero)
    {
      var atk = hero.BaseAttack;

      // Icons from the previous hero are detached first, so none linger when this attack has fewer
      // damage types.
      foreach ( var icon in damageTypeIcons )
      {
        icon.RemoveFromParent();
      }
      activeIconCount = 0;
      // With no base attack, all texts are removed and the box is laid out empty.
      if ( atk == null )
      {
        this.removeChild( attackName );
        this.removeChild( statsText );
        this.removeChild( cooldownText );
        this.removeChild( percentText );
        this.removeChild( descriptionText );
        Layout();
        return;
      }

      // Types from every link in the attack chain are pooled in a set, so a type shared by several
      // links gets one icon. They are then sorted by name for a stable order.
      var damageTypes = new HashSet<string>( atk.DamageTypes );
      for ( var chain = atk.ChainedAttackDef; chain != null; chain = chain.ChainedAttackDef )
      {
        damageTypes.AddRange( chain.DamageTypes );
      }

      int i = 0;
      foreach ( var type in damageTypes.OrderBy( (s)=>s ) )
      {
        if ( i >= damageTypeIcons.Count )
        {
          damageTypeIcons.Add( new UniformScaledGraphic() );
        }
        var icon = damageTypeIcons[i];
        // Icon graphics are looked up by a name built from the camel-cased type.
        icon.SetGraphicByName( "Icon_DamageType_" + Utils.ToCamelCase( type, true ) );
        this.addChild( icon );
        i++;
      }
      activeIconCount = i;

      this.addChild( attackName );
      this.addChild( statsText );
      this.addChild( cooldownText );
      this.addChild( percentText );
      this.addChild( descriptionText );

      this.attackName.SetText( atk.Name.ToUpper(), "Verdana12", "left" );
      // The damage figures are skipped only when the animation data has no_damage_display set to
      // true.
      if (!atk.AnimationInfo.AllData.ContainsKey("no_damage_display") || !atk.AnimationInfo.AllData.Bool("no_damage_display"))
      {
        var formatString = "{0}";

        // Each link in the chain is computed on its own, as if fielded and against a single
        // target, and the results are joined with "+", giving "A+B Damage" for a two-link chain.
        var damageText =
            string.Format( formatString,
              hero.AttackDamage(atk, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly  ).FormatBigNumber() );
        for ( var chain = atk.ChainedAttackDef; chain != null; chain = chain.ChainedAttackDef )
        {
          damageText += "+" + string.Format( formatString,
            hero.AttackDamage(chain, Hero.FieldedMode.ForceAsIfFielded, Hero.TargetsMode.ForSingleTarget, Hero.ChainedAttacksMode.ThisAttackOnly).FormatBigNumber() );
        }
        this.statsText.SetText( damageText + " Damage", "Verdana12", "left" );
        // If the full label wraps past one line, the shorter "Dmg" suffix is used instead.
        if ( statsText.NumTextLines > 1 )
        {
          this.statsText.SetText( damageText + " Dmg", "Verdana12", "left" );
        }
      }
      else
      {
        this.statsText.SetText( string.Empty, "Verdana12", "left" );
      }
      // The "0.##" format keeps up to two decimals, so a cooldown of 1.5 reads "1.5s Cooldown".
      this.cooldownText.SetText( string.Format( "{0:0.##}s Cooldown", atk.CooldownTime ), "Verdana12", "left" );

      var percentage = 0;
      // The percentage stays 0 unless the base DPS is positive, which avoids dividing by zero;
      // otherwise the cast cuts the result to an integer.
      if ( e.BaseDPS > 0 )
      {
        percentage = (int)( hero.DPS / e.BaseDPS * 100 );
      }
      this.percentText.SetText( percentage + "% of DPS", "Verdana12", "left" );


      var descText = atk.Description;
      this.descriptionText.SetText( descText, "Verdana12", "left" );

      Layout();
    }

    public override void Layout( int width, int height )
    {
      previousHeight = height;
      previousWidth = width;
      var scale = (float)height / baseHeight;

      background.Width = width;
      background.Height = height;

      var leftPadding = (int)( 12 * scale );
      var topPadding = (int)( 8 * scale );
      var contentHeight = height - topPadding * 2;
      attackName.TextAreaWidth = width - leftPadding * 2;
      maxAttackHeight = contentHeight / 4;
      attackName.SetText( attackName.GetText(), maxAttackHeight, consoleAttackFonts, "center", 1f );
      attackName.X = leftPadding;

      statsText.TextAreaWidth = attackName.TextAreaWidth;
      maxStatsHeight = contentHeight * 3 / 8 / 2;
      statsText.SetText( statsText.GetText(), maxStatsHeight, consoleStatsFonts, "left", 1f );

      // Icons are sized to the stats line height, which is why statsText is fitted before this
      // loop. They fill two per column: even indexes step down, odd indexes step right and back
      // up. Three icons of size s land at (x,y), (x,y+s) and (x+s,y), and the check below then
      // leaves currX at x+2s.
      var damageTypeIndex = 0;
      var currX = attackName.X + 8 * scale;
      var currY = attackName.Y + attackName.TextHeight;
      var iconSize = statsText.TextHeight;
      foreach ( var icon in damageTypeIcons )
      {
        if ( damageTypeIndex >= activeIconCount )
        {
          break;
        }
        icon.SetHeight( (int)iconSize );
        icon.X = currX;
        icon.Y = currY;
        if ( damageTypeIndex % 2 == 0 )
        {
          currY += iconSize;
        }
        else
        {
          currX += iconSize;
          currY -= iconSize;
        }
        damageTypeIndex++;
      }
      if ( damageTypeIndex % 2 == 1 ) // Also advance X if there was an odd number of icons, so the stats text starts past the last column
      {
        currX += iconSize;
      }

      statsText.X = currX;
      statsText.Y = attackName.Y + attackName.TextHeight;

      // Cooldown and percent reuse the font chosen for the stats line so the rows match. The
      // percent sits on the cooldown row, 8 scaled units to its right.
      cooldownText.SetText( cooldownText.GetText(), statsText.GetFont(), "left" );
      cooldownText.X = statsText.X;
      cooldownText.Y = statsText.Y + statsText.TextHeight;

      percentText.SetText( percentText.GetText(), statsText.GetFont(), "left" );
      percentText.X = cooldownText.X + cooldownText.TextWidth + 8 * scale;
      percentText.Y = cooldownText.Y;

      descriptionText.TextAreaWidth = attackName.TextAreaWidth;
      maxDescHeight = contentHeight * 3 / 8;
      descriptionText.SetText( descriptionText.GetText(), maxDescHeight, consoleDescriptionFonts, "left", 1f );
      descriptionText.X = leftPadding;
      // The description starts under the cooldown row, back at the left padding rather than past
      // the icons.
      descriptionText.Y = cooldownText.Y + cooldownText.TextHeight;
    }

    /// <summary>
    /// Used by Init to re-fit freshly set texts at the last known size.
    /// </summary>
    void Layout()
    {
      this.Layout( previousWidth, previousHeight );
    }
  }
}
