/*
 * Bottom-bar panel for one selected hero, holding a hero box, an attack details box and a controls
 * panel. SetHero swaps the hero and shows the hero box and details only for a hero that is not an
 * escort. The event handlers refresh the controls or the details as campaign data changes. Layout
 * places all three by scaling a design 1920 wide to the given width.
 */
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
  public class ConsoleHeroPanel : BottomBarPanel
  {
    public Hero hero;
    protected DisplayHeroBox heroBox;
    ConsoleHeroInfoDamageBoxItem dmgBox = new ConsoleHeroInfoDamageBoxItem();
    protected HeroControlsPanel controlsPanel;

    public static int BaseWidth = 1920;
    public static int BaseHeight = 292;

    public static int VisibileAreaHeight = 184;

    /// <summary>
    /// Both start at -1; SetHero re-lays out only when both are positive.
    /// </summary>
    public int currWidth = -1;
    public int currHeight = -1;

    public bool currentlyDragging;

    public ConsoleHeroPanel( CrusadersGameController gameController ) : base( gameController )
    {
      controlsPanel = new HeroControlsPanel( this, gameController );
      addChild( controlsPanel );
    }

    public void SetHero( Hero hero, bool? currentlyDragging=null )
    {
      // A null argument keeps the previous drag state.
      this.currentlyDragging = currentlyDragging ?? this.currentlyDragging;
      this.hero = hero;

      // The hero box is created once and reused for later heroes.
      if ( this.heroBox == null )
      {
        this.heroBox = new DisplayHeroBox( controller );
        this.heroBox.SetParent( this );
      }

      // The hero box is initialised and given the change listener even when the hero ends up
      // hidden below.
      this.heroBox.Init( controller, hero, controller.ActiveCampaignData.Gold );

      heroBox.AttachChangeListener( this.controller.ActiveCampaignData );

      if ( hero == null || hero.IsEscort )
      {
        this.removeChild( heroBox );
        this.removeChild( dmgBox );
      }
      else
      {
        this.addChild( heroBox );
        this.addChild( dmgBox );
        this.dmgBox.Init( controller.ActiveCampaignData, hero );
      }
      RefreshControlPanel();


      if ( this.currWidth > 0 && this.currHeight > 0 )
      {
        this.Layout( currWidth, currHeight );
      }
    }

    public DisplayHeroBox DisplayHeroBox
    {
      get
      {
        return this.heroBox;
      }
    }

    public override void Layout( int width, int height )
    {
      // At width 1920 the scale is 1: the hero box is 1340 by 292, the controls are 740 by 110 at
      // X 692, and the details box is 184 high at Y 52.
      float scale = width / (float)BaseWidth;

      int heroBoxWidth = (int)( 1340 * scale );
      if ( this.heroBox != null )
      {
        this.heroBox.Layout( heroBoxWidth, (int)( BaseHeight * scale ) );
      }

      controlsPanel.Layout( (int)( 740 * scale ), (int)( 110 * scale ) );
      controlsPanel.X = ( 692 * scale );
      // The controls are anchored 120 scaled units above the bottom inset rather than measured
      // from the top.
      controlsPanel.Y = height - GameSettings.UnsafeSpaceEnd - ( 120 * scale );

      // The details box fills the screen width left after both side insets and the hero box, and
      // is right-aligned against the side inset. Its width comes from the screen width, not the
      // width argument.
      var dmgBoxWidth = GameSettings.ScreenWidth - 2 * GameSettings.UnsafeSpaceSide - heroBoxWidth;
      this.dmgBox.Layout( dmgBoxWidth, (int)( VisibileAreaHeight * scale ) );
      this.dmgBox.X = width - GameSettings.UnsafeSpaceSide - dmgBoxWidth;
      this.dmgBox.Y = ( 52 * scale );
    }

    public void ShowNextUpgrade()
    {
      if( hero != null )
      {
        heroBox.ShowNextUpdatePopup();
      }
    }

    public override void Update( float timeElapsed )
    {
      base.Update( timeElapsed );
      heroBox.Update( timeElapsed );
      controlsPanel.Update( timeElapsed );
    }

    #region Hero Events
    public void HeroLevelAmount( ActiveCampaignData e, int data )
    {
      heroBox.HeroLevelAmountEvent( e, data );
      RefreshControlPanel();
    }
    public void DragChanged( ActiveCampaignData e, bool isDragging )
    {
      currentlyDragging = isDragging;
      RefreshControlPanel();
    }
    public void HeroChanged( ActiveCampaignData e, Hero data )
    {
      // Only a change to the hero shown here refreshes the controls.
      if ( this.hero == data )
      {
        RefreshControlPanel();
      }
    }
    public void GoldChanged( ActiveCampaignData e, object data )
    {
      if ( this.hero != null )
      {
        RefreshControlPanel();
      }
    }
    public void DPSChanged( ActiveCampaignData e, bool up )
    {
      if ( this.hero != null )
      {
        // Re-running Init rebuilds the damage and DPS-share texts for the current hero.
        this.dmgBox.Init( e, this.hero );
      }
    }
    #endregion

    public void RefreshControlPanel()
    {
      // Rebuilds the controls from the current hero and drag state; four of the five handlers
      // above route through here.
      controlsPanel.Init( hero, currentlyDragging );
    }
  }
}
