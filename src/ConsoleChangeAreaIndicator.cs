/*
 * Shows a bar under the area markers that fills as the player holds the stick toward a
 * neighbouring area, with a stick icon that animates while a higher area is open. The constructor
 * builds the children and subscribes to the auto progress option and gamepad events. Init must be
 * called once campaign data exists so area events are hooked, and Update reads direction and
 * progress from the console game screen each frame. Completing an area starts the icon animation
 * and changing area returns it to frame 0.
 */
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using CrusadersGame.User;
using CrusadersGame.GameScreen;
using CrusadersGame.GamePad;

public class ConsoleChangeAreaIndicator : Drawable
{
    protected ConsoleProgressBar progressBar;
    private CrusadersGameController controller;
    /// <summary>
    /// Stick icon placed left of the bar; it stays still until an area above the current one is
    /// reachable.
    /// </summary>
    private Drawable leftSideStick = new Drawable("Button_XBOX_RSRight");
    private AxisDirection direction = AxisDirection.Left;

    public ConsoleChangeAreaIndicator(CrusadersGameController controller)
    {
		this.controller = controller;

		this.progressBar = new ConsoleProgressBar("MainScreen_NextAreaBG", "MainScreen_ProgressBar_Yellow", "MainScreen_NextAreaBorder");
		this.addChild(this.progressBar);

		this.addChild(this.leftSideStick);
		// Subscribing and then calling once matches the label to the option's current value, since
		// the event only reports later changes.
		UserOptions.OnAutoProgressChanged += AutoProgress;
		this.AutoProgress(UserOptions.AutoProgress);

        GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
		GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
	}

	public void Init()
	{
		// Removing before adding keeps the handlers from stacking when Init runs more than once.
		this.controller.ActiveCampaignData.EventDispatcher.AreaCompleted -= AreaCompletedEvent;
		this.controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChangedEvent;
		this.controller.ActiveCampaignData.EventDispatcher.AreaCompleted += AreaCompletedEvent;
		this.controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChangedEvent;

		// Starts the icon at once when a higher area is already open, since no completion event
		// will arrive for it.
		if(this.controller.ActiveCampaignData.CurrentAreaLevel < this.controller.ActiveCampaignData.HighestAvailableAreaLevel)
		{
			this.leftSideStick.play(Drawable.PlayMode.Forwards);
		}
	}

    public void Layout(int width, int height)
    {
        // Example: width 562 gives a bar 187 wide at X 187, so the icon's right edge sits 10
        // pixels left of X 187, centred on the bar vertically.
        int progressBarWidth = (int)(width / 3f);
        int spacerWidth = 10;
        progressBar.Layout(progressBarWidth, height);
        progressBar.X = (width - progressBarWidth) / 2;
        leftSideStick.X = (progressBar.X - leftSideStick.Width) - spacerWidth;
        leftSideStick.Y = progressBar.Y + ((progressBar.Height - leftSideStick.Height) / 2f);
    }
    
    public void Update(float timeElapsed)
    {
		// Casts the controller's screen to the console screen type, so Update expects that screen.
		this.progressBar.SetProgressDirection(((ConsoleCrusadersGameScreen)this.controller.GameScreen).AreaChangeDirection);
        this.progressBar.UpdateBar(((ConsoleCrusadersGameScreen)this.controller.GameScreen).AreaChangeProgress, false);
    }
    
    public void AutoProgress(bool on)
    {
        // With auto progress off the bar shows an empty label.
        string text = string.Empty;
        if (on)
        {
            text = "Auto Progress: On";
        }
        this.progressBar.OverrideText(text, "Tiamat16");
    }

    private void ChangeFocusEvent(IGamepadElementOwner newOwner)
	{
		
	}

    private void WheelShownEvent(bool shown)
    {
    }
    
    private void AreaCompletedEvent(ActiveCampaignData e, AreaLevel areaLevel)
    {
        this.leftSideStick.play(Drawable.PlayMode.Forwards);
    }

    private void AreaChangedEvent(ActiveCampaignData e, AreaLevel areaLevel, bool usersAction)
    {
        this.leftSideStick.gotoAndStop(0);
    }
}
