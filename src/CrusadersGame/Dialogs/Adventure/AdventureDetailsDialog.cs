/*
 * Shows the current campaign objective in a details panel over a 390 by 450 background. Init must
 * run before Show: it loads the controller's current objective into the panel and adds a button
 * that hides this dialog and opens the campaign map. The static IsOpen flag is set by Show and
 * cleared by Hide. On consoles an empty bottom context menu is laid out under the panel, and the
 * panel's console buttons are enabled only while this dialog holds gamepad focus.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.CampaignSelect;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Adventure
{
  public class AdventureDetailsDialog : Dialog
  {
      /// <summary>
      /// Static, so it is shared by all instances.
      /// </summary>
      public static bool IsOpen = false;
    // Variables
    private GenericDialogBackground background;
    private CrusadersGameController controller;
    private CampaignObjectiveDetailsPanel detailsPanel = new CampaignObjectiveDetailsPanel();

    // Constants
    private readonly int FixedWidth = 390;
    private readonly int FixedHeight = 450;

    public AdventureDetailsDialog(Drawable parentClip) : base(parentClip)
    {
      background = new GenericDialogBackground("Adventure Details", FixedWidth, FixedHeight, OnCloseButtonClicked);
      addChild(background);
      addChild(detailsPanel);

      // Set up console buttons
      if (GameSettings.IsConsole)
      {
        ConsoleButtonData[] consoleButtons = new ConsoleButtonData[]
        { 
        };
        SetBottomContextMenu(consoleButtons);
        addChild(bottomContextMenu);
      }
    }

    private void OnCloseButtonClicked()
    {
      Hide();
    }

    public override void Hide(bool instant = false)
    {
      IsOpen = false;
      base.Hide(instant);
    }

    public override void FinishHide()
    {
      base.FinishHide();
    }

    public void Init(CrusadersGameController controller)
    {
      this.controller = controller;
      AdventureDef objective = controller.ActiveCampaignData.CurrentObjective;

      // The panel is sized to the same 390 by 450 as the background.
      detailsPanel.Init(objective, true, false, 390, 450, null);

      detailsPanel.SetupButton("See All Objectives", "Tiamat14", 200, 80, SeeAllClicked);

    }

    private void SeeAllClicked()
    {
      Hide();
      GameDialogs.Instance.ShowCampaignMapDialog(controller, CrusadersGame.User.UserData.Instance.ObjectiveHandler, null, true);
    }

    private void ReInit()
    {
      Layout();
    }

    public void Show()
    {
      Layout();
      ShowDialog();
      IsOpen = true;
    }

    public override void Update(float timeElapsed)
    {
    }

    public void Layout()
    {
      if (GameSettings.IsConsole)
      {
        Rect r = detailsPanel.GetScaledBounds();
        this.bottomContextMenu.Layout(detailsPanel.CurrentWidth, 60);
        // Offsets the menu by half the difference between the panel's Width and its scaled bounds
        // width.
        this.bottomContextMenu.X = ((detailsPanel.Width - r.width) / 2);
        this.bottomContextMenu.Y = this.detailsPanel.CurrentHeight;
      }
    }

    public override IGamepadElement[] GetAllGamepadElements()
    {
      return base.GetAllGamepadElements();
    }

    public override IGamepadElement GetDefaultGamepadElement()
    {
      // No element is offered as the default for gamepad focus.
      return null;
    }

    /// <summary>
    /// Y opens the campaign map and consumes the press. B hides the dialog but breaks instead of
    /// returning, so the base handler still receives it.
    /// </summary>
    public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
    {
      if (mode == GamepadButtonMode.Down)
      {
        switch (button)
        {
          case GamepadButton.Y:
            SeeAllClicked();
            return true;
          case GamepadButton.B:
            Hide();
            break;
        }
      }

      return base.OnGamepadOwnerButton(button, mode);
    }

    public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
    {
      return base.OnGamepadOwnerAxis(axis, mode, vector);
    }

    protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
    {
      base.ChangeFocusEvent(newOwner);

      // True only when focus moves to this dialog, so the panel's console buttons turn off when
      // another owner takes focus.
      this.detailsPanel.EnableConsoleButtons(this == newOwner);
    }
  }
}
