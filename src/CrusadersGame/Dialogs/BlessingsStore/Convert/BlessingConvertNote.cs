/*
 * Draws a boxed notice with an exclamation icon on the left and one or two lines of text to its
 * right, on a background sized to fit them. Init sets the texts and then re-runs Layout with the
 * last size it was given, so a text change reflows without the caller passing the size again;
 * until Layout has been called once that size is 0 by 0. On consoles the texts switch to larger
 * fonts, the icon is scaled to the given height, and the two texts are centered vertically as one
 * block.
 */
namespace CrusadersGame.Dialogs.BlessingsStore.Convert
{
  using UnityEngine;
  using UnityGameEngine.Display;
  using UnityGameEngine.Utilities;

  using CrusadersGame.GameUtils;

  public class BlessingConvertNote : Drawable
  {
    /// <summary>
    /// Size from the most recent Layout call, reused by Init.
    /// </summary>
    private int lastWidth;
    private int lastHeight;

    private Drawable mainNote = new Drawable();
    private Drawable secondaryNote = new Drawable();
    private Drawable exclamationMark = new Drawable("BlessingDialog_Note");

    private Drawable background = new Drawable("FancyInnerContainerBox");

    public BlessingConvertNote()
    {
      background.NineRect = Drawable.DefaultNineRect;
      secondaryNote.Tint = Utils.CreateColor(177, 179, 182);

      addChild(background);
      addChild(exclamationMark);
      addChild(mainNote);
      addChild(secondaryNote);
    }

    public void Init(string mainNote, string mainNoteFont = "Verdana12", string secondaryNote = "", string secondaryNoteFont = "Verdana11")
    {
      this.mainNote.SetText(mainNote, mainNoteFont, "left", 1.0f);
      if (GameSettings.IsConsole)
        this.mainNote.SetText(this.mainNote.GetText(), "Tiamat16", "left", 1.0f);

      this.secondaryNote.SetText(secondaryNote, secondaryNoteFont, "left", 1.0f);
      if (GameSettings.IsConsole)
        this.secondaryNote.SetText(this.secondaryNote.GetText(), "Tiamat14", "left", 1.0f);

      this.Layout(this.lastWidth, this.lastHeight);
    }

    public int GetHeight()
    {
      return (int)this.background.Height;
    }

    public void Layout(int width, int height)
    {
      if (GameSettings.IsConsole)
      {
        // Scale goes back to 1 before the new ratio is taken, so each Layout call starts from the
        // same scale instead of building on the previous one.
        this.exclamationMark.ScaleY = this.exclamationMark.ScaleX = 1.0f;
        this.exclamationMark.ScaleY = this.exclamationMark.ScaleX = (height - 20) / this.exclamationMark.Height;
      }

      lastWidth = width;
      lastHeight = height;

      // Texts start 55 pixels in, leaving a column for the icon, and keep 10 pixels clear on the
      // right.
      mainNote.X = 55;
      mainNote.Y = 15;
      mainNote.TextAreaWidth = (width - 55 - 10);
      mainNote.RecenterText();

      secondaryNote.X = 55;
      secondaryNote.Y = mainNote.GetYMax();
      secondaryNote.TextAreaWidth = (width - 55 - 10);
      secondaryNote.RecenterText();

      background.Width = width;
      // Background is 15 pixels taller than the lowest of the two texts and the icon; text bottoms
      // of 50 and 32 with a 40 pixel icon give 65.
      background.Height = Mathf.Max(new float[] {
        secondaryNote.GetYMax(),
        mainNote.GetYMax(),
        exclamationMark.Height }) + 15;

      exclamationMark.CenterHorizontally(0, 55, exclamationMark.Width);
      exclamationMark.CenterVerticallyOn(background);
      if (GameSettings.IsConsole)
      {
        int allChildHeight = 0;
        allChildHeight = allChildHeight + (int)mainNote.TextHeight;
        allChildHeight = allChildHeight + (int)secondaryNote.TextHeight;
        // Integer split of the spare height: height 60 with text heights 16 and 14 leaves a 15
        // pixel margin above the texts.
        int margin = (height - allChildHeight)/2;

        mainNote.Y = margin;
        secondaryNote.Y = mainNote.Y + mainNote.TextHeight;

        // On console the box uses the requested height, not the fitted one.
        this.background.Height = height;
        this.exclamationMark.CenterVerticallyOn(background);
      }
    }
  }
}
