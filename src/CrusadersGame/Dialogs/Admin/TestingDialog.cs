/*
 * Builds a fixed 900 by 600 dialog with a title, a close button, a hero card holder and a Divine
 * currency box set to fixed text. Show stores the controller, attaches a gamepad console button
 * and displays the dialog.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.ResetScreen;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs.OpenChest;

namespace CrusadersGame.Dialogs.Admin
{
  public class TestingDialog : Dialog
  {
    private Drawable background = new Drawable("BGThin");
    private Drawable title = new Drawable();
    private DrawableButton closeButton = new DrawableButton("UI_CloseButton");
    private CrusadersGame.Dialogs.OpenChest.CardHeroHolder portraitHolder = new CrusadersGame.Dialogs.OpenChest.CardHeroHolder();
    private CrusadersGame.ResetScreen.CurrencyBoxDisplay cbd = new CrusadersGame.ResetScreen.CurrencyBoxDisplay(CurrencyBoxDisplay.CurrencyType.Divine);
    private ConsoleButton testConsoleButton = new ConsoleButton();
    private CrusadersGameController controller;

    public TestingDialog(Drawable parentClip) : base(parentClip)
    {

      this.background.NineRect = Drawable.DefaultNineRect;

      this.background.Width = 900;
      this.background.Height = 600;

      this.title.SetText("Test", "Tiamat26", "left");
      // Centers the title horizontally: (900 - text width) / 2.
      this.title.X = (this.background.Width - this.title.TextWidth) / 2;
      this.title.Y = 10;

      // Puts the close button flush with the top-right corner of the background.
      this.closeButton.X = this.background.Width - this.closeButton.Width;
      this.closeButton.Y = 0;
      this.closeButton.OnClick = () => { Hide(); };

      this.addChild(this.background);
      this.addChild(this.title);
      this.addChild(this.closeButton);

      this.portraitHolder.Init(16);
      this.portraitHolder.X = 100;
      this.portraitHolder.Y = 150;
      this.addChild(this.portraitHolder);

      this.cbd.X = 350;
      this.cbd.Y = 300;
      this.cbd.Init("0.00e00 DF", -1, -1);
      this.cbd.SetEarnedText("0.00e00 Chauntea's Favor");
    }

    public void Show(CrusadersGameController controller)
    {
      this.controller = controller;

      // The console button is initialized and attached on each Show call rather than once in the
      // constructor.
      testConsoleButton.Init(new ConsoleButtonData(GamepadButton.A, "$Recruit for [Icon_Store]5.00q", "Tiamat22"));
      this.addChild(testConsoleButton);
      ShowDialog();
    }
  }
}
