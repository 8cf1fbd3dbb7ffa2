/*
 * Shows the current adventure's name, flavor text and objective as centered text stacked top to
 * bottom. A gem icon with the red ruby count sits at the right edge, and a bottom controls strip
 * offers the menu wheel on the right trigger. The constructor adds the display children, Init
 * fills the texts from the campaign data and hands the options to the controls, and Layout
 * positions everything for a given width. Init has to come first so that Layout measures real
 * text.
 */
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using UnityEngine;

public class ConsoleMainPanel : Drawable
{
  protected CrusadersGame.GameScreen.ActiveCampaignData activeCampaignData;
  protected CrusadersGame.GameScreen.CrusadersGameController gameController;
  protected bool shown;

  /// <summary>
  /// Single entry passed to the controls strip in Init: the right trigger labelled with the menu
  /// wheel text.
  /// </summary>
  private List<ConsoleButtonData> options = new List<ConsoleButtonData>{
        new ConsoleButtonData( GamepadButton.RightTrigger, "$Menu Wheel" )
    };
  GamepadBottomContextMenu controls = new GamepadBottomContextMenu(true,0f,true);

  // About the Adventure
  protected DropShadowText currentAdventureName = new DropShadowText();
  protected DropShadowText currentAdventureFlavor = new DropShadowText();
  protected DropShadowText currentAdventureObjective = new DropShadowText();

  // Gems to continue and complete objective now
  protected UniformScaledGraphic gemIcon = new UniformScaledGraphic( 48, 48 );
  protected Drawable currentGems = new Drawable();
  protected Drawable currentAdventureCompleteNowRewards = new Drawable();
  ToolTipData toolTipData = new ToolTipData( null );

  protected ConsoleButton resetButton = new ConsoleButton();

  float spacing = 3;

  public ConsoleMainPanel( CrusadersGameController gameController )
  {
    this.gameController = gameController;

    gemIcon.SetGraphicByID( 557 );

    this.addChild( currentAdventureName );
    this.addChild( currentAdventureFlavor );
    this.addChild( currentAdventureObjective );
    this.addChild( gemIcon );
    this.addChild( currentGems );
    addChild( controls );
  }

  public CrusadersGameController GameController
  {
    get
    {
      return gameController;
    }
  }

  public bool IsShown
  {
    get
    {
      return shown;
    }
  }

  public virtual void Init( ActiveCampaignData activeCampaignData )
  {
    this.activeCampaignData = activeCampaignData;

    // With no current objective none of the four texts is set, so the ruby count also stays blank.
    if( activeCampaignData.CurrentObjective != null )
    {
    	this.currentAdventureName.SetText( activeCampaignData.CurrentObjective.Name, "Tiamat22", "center" );
    	this.currentAdventureFlavor.SetText(activeCampaignData.CurrentObjective.Description, "Tiamat20", "center");
    	this.currentAdventureObjective.SetText( activeCampaignData.CurrentObjective.ObjectivesText, "Tiamat20", "center" );
      this.currentGems.SetText( "x" + activeCampaignData.UserData.RedRubies.FormatNumber(), "Tiamat20", "left" );
    }


    controls.Init( options );
  }

  /// <summary>
  /// Each text block sits below the previous one at its measured height plus spacing; for example,
  /// a name 22 high at Y 0 puts the flavor text at Y 25.
  /// </summary>
  public virtual void Layout( int width, int height ){
  	 currentAdventureName.TextAreaWidth =width;
     currentAdventureFlavor.TextAreaWidth =width;
     currentAdventureObjective.TextAreaWidth =width;

     // Text is re-applied after the width change and before any Y is computed, because the
     // positions below read TextHeight.
     this.currentAdventureName.ReSetText();
    this.currentAdventureFlavor.ReSetText();
    this.currentAdventureObjective.ReSetText();
    this.currentGems.ReSetText();

    this.currentAdventureFlavor.Y = currentAdventureName.Y + currentAdventureName.TextHeight+spacing;
    this.currentAdventureObjective.Y = currentAdventureFlavor.Y + currentAdventureFlavor.TextHeight+spacing;

    this.gemIcon.Y = currentAdventureObjective.Y+currentAdventureObjective.TextHeight+spacing;

    // The ruby count is right-aligned to the panel width and the icon sits to its left with
    // spacing between. The count is centered vertically on the icon: an icon MaxHeight of 48 and a
    // text height of 20 put the text 14 below the icon top.
    this.currentGems.X = width - currentGems.TextWidth;
    this.currentGems.Y = gemIcon.Y + (gemIcon.MaxHeight-currentGems.TextHeight)/2f  ;

    this.gemIcon.X =this.currentGems.X-this.gemIcon.MaxWidth-spacing;

    // The controls strip spans the full width at a fixed height of 60 and is placed just under the
    // gem row.
    controls.Layout(width, 60);
    controls.Y=gemIcon.Y + gemIcon.MaxHeight+spacing;
  }	

  public virtual void Clear()
  {
  }

  public virtual void Update( float timeElapsed )
  {
  }
}
