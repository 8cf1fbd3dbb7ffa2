/*
 * Filters the game's monster definitions by tags typed into a text field and hands the matching
 * list to a callback. MonsterTester writes SortTypeString from its own text field and lays this
 * panel out. Pressing Sort splits that string into distinct tags, keeps each def matching any or
 * all of them depending on the checkbox, and raises OnClicked. A nested info icon shows a tooltip
 * listing tag names while hovered.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Admin
{
  public class MonsterSortPanel : Drawable
  {
    private TitledCheckbox sortExclusively = new TitledCheckbox(true);
    private DrawableButton sort = new DrawableButton("Button_SimpleGreen");
    private Drawable sortTypeTitle = new Drawable();
    private ValidTagInfoDisplay vtid = new ValidTagInfoDisplay();
    public Drawable SortTypeBackground = new Drawable("ContainerBox1");
    public string SortTypeString = string.Empty;
    /// <summary>
    /// Reused on every sort: it is cleared and refilled, and the same instance is passed to
    /// OnClicked, so a receiver holding the reference sees each new result replace the last.
    /// </summary>
    private List<MonsterDef> sortedDefs = new List<MonsterDef>();
    public System.Action<List<MonsterDef>> OnClicked;

    public MonsterSortPanel()
    {
      sort.MatchTextSize = false;
      sort.UseDropShadow = true;
      sort.SetDimensions(60, 26);
      sort.SetButtonText("Sort", "Verdana14", "left");
      sort.OnClick = SortClicked;

      sortExclusively.Init("Exclusive (satisfies ALL filters)", "Verdana10");
      sortExclusively.SetTextTint(Color.white);
      // Starts in inclusive mode, where one matching tag is enough.
      sortExclusively.Selected = false;
      sortExclusively.OnClick = null;
      addChild(sortExclusively);

      SortTypeBackground.NineRect = Drawable.DefaultNineRect;
      SortTypeBackground.Width = 180;
      SortTypeBackground.Height = 22;
      SortTypeBackground.Alpha = 0.5f;
      sortTypeTitle.SetText("Filter by type/tag (eg. \"ranged undead boss\")", "Verdana8", "left");


      addChild(sort);
      addChild(SortTypeBackground);
      addChild(sortTypeTitle);
      addChild(vtid);
      
    }

    /// <summary>
    /// Centers the checkbox and tag box side by side as one group, with the box title above and the
    /// Sort button and info icon on a row below. Example with width 380, as MonsterTester passes,
    /// and a checkbox 100 wide: checkbox X = (380 - 180 - 100 - 5) / 2 = 47.5, box X = 47.5 + 100 +
    /// 5 = 152.5.
    /// </summary>
    public void Layout(int width, int height)
    {
      float letterWidth = 5;

      // Fit centered - sortExclusivelyCheckbox to typeBackground horizontally
      sortExclusively.X = (width - SortTypeBackground.Width - sortExclusively.Width - letterWidth) / 2;
      SortTypeBackground.X = sortExclusively.X + sortExclusively.Width + letterWidth;

      // Initialize box title-placement
      sortTypeTitle.X = SortTypeBackground.X + ((SortTypeBackground.Width - sortTypeTitle.TextWidth) / 2);
      sortTypeTitle.Y = 0;

      // Initialize vertical (class-box) placement
      SortTypeBackground.Y = sortTypeTitle.Y + sortTypeTitle.TextHeight;
      // Bottom-aligns the checkbox with the tag box.
      sortExclusively.Y = (SortTypeBackground.Y + SortTypeBackground.Height) - sortExclusively.Height;

      // Move the sort button under above horizontal elements
      sort.X = (width - sort.Width) / 2;
      sort.Y = SortTypeBackground.Y + SortTypeBackground.Height + 3;

      // The info icon is centered under the tag box, on the same row as the Sort button.
      vtid.X = SortTypeBackground.X + ((SortTypeBackground.Width - vtid.Width) / 2);
      vtid.Y = sort.Y;
    }

    /// <summary>
    /// Example with tags {ranged, undead} and a def tagged only ranged: inclusive mode counts 1 and
    /// keeps it, while exclusive mode counts 1, not 2, and skips it. With no tags entered,
    /// exclusive mode keeps every def because 0 matches equals 0 required, while inclusive mode
    /// keeps none.
    /// </summary>
    private void SortClicked()
    {
      sortedDefs.Clear();
      HashSet<string> sortTypes = GetSortTypes();

      foreach (MonsterDef def in CrusadersGameDataSet.Instance.MonsterDefines)
      {
        bool isExclusive = sortExclusively.Selected;
        int exclusiveCheck = 0; // Increment into number of types fulfilled

        // When exclusive is false, just one type has to be fulfilled - and "terminate"
        if (sortTypes.Count > 0)
          foreach (string type in sortTypes)
            if (def.Tags.Contains(type))
            {
              exclusiveCheck++;
              // In inclusive mode the first hit settles it; in exclusive mode every tag is counted
              // so the total can be compared.
              if (!isExclusive)
                break;
            }

        // Check if this def should be skipped
        if (!isExclusive && (exclusiveCheck == 0))
          continue;

        // Check if any additional types are required for exclusive property
        if (isExclusive && (exclusiveCheck != sortTypes.Count))
          continue;

        // If things are still alright at this point, it must be added
        sortedDefs.Add(def);
      }

      if (OnClicked != null)
        OnClicked(sortedDefs);
    }

    /// <summary>
    /// Splits on single spaces, so runs of spaces yield empty pieces that are skipped, and repeated
    /// tags are kept once: "ranged  undead ranged" gives {ranged, undead}.
    /// </summary>
    private HashSet<string> GetSortTypes()
    {
      string[] split = SortTypeString.Split(' ');
      HashSet<string> types = new HashSet<string>();
      foreach (string thisType in split)
      {
        if (thisType == string.Empty)
          continue;
        else if (!types.Contains(thisType))
          types.Add(thisType);
      }
      return types;
    }

    public class ValidTagInfoDisplay : Drawable
    {
      private Drawable icon = new Drawable("Icon_InfoBubble");
      private CrusadersGame.GameScreen.UIComponents.BottomBar.KeyboardShortcutTooltip kbst = new CrusadersGame.GameScreen.UIComponents.BottomBar.KeyboardShortcutTooltip();
      private readonly string title = "Valid Tags\n(may not be all)";
      private readonly string leftColumn = "abberation\nbandit\nbeast\nboss\nconstruct\ndrow\ndwarf\nelemental\nelf\nfey\nfiend\nflying\ngnoll\ngoblin\nhalf-orc\n";
      private readonly string rightColumn = "hobgoblin\nhuman\nhumanoid\nlycanthrope\nmelee\nmonstrosity\nogre\nooze\nplant\nranged\nspawner\nstatic\ntiefling\nundead\n\n";

      public ValidTagInfoDisplay()
      {
        addChild(icon);
        icon.Events.MouseEnter += OnMouseEnter;
        icon.Events.MouseExit += OnMouseExit;
      }

      public Drawable Icon { get { return icon; } }

      private void OnMouseExit(Drawable e)
      {
        kbst.RemoveFromParent();
      }

      /// <summary>
      /// The tooltip is rebuilt on every enter and attached to the dialog manager's UI layer rather
      /// than to this panel. It is then placed just right of the icon and vertically centered on
      /// it, using the icon's screen coordinates.
      /// </summary>
      private void OnMouseEnter(Drawable e)
      {
        kbst.Init(title, leftColumn, rightColumn, "left", "left");
        kbst.Layout(20);
        DialogManager.Instance.GetUILayer().addChild(kbst);
        kbst.X = icon.ScreenX + icon.Width;
        kbst.Y = icon.ScreenY - (kbst.Height / 2);
      }
    }
  }
}
