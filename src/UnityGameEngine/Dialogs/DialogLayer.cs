/*
 * Holds dialogs and keeps dimming blockers under them. Each add or remove of a non-blocker child
 * calls UpdateBlockers. It walks the children from top to bottom and gives the topmost dialog of
 * each blocker colour a blocker just below it. It also moves AlwaysOnBottom dialogs to the bottom
 * and deletes any blocker no dialog claimed. A blocker's Used flag means something only during one
 * pass and is cleared when the pass ends.
 */
using System.Collections.Generic;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

namespace UnityGameEngine.Dialogs
{
  public class DialogLayer : Drawable
  {
    public delegate void DialogLayerCallback();
    protected List<DialogBlocker> blockers = new List<DialogBlocker>();
    protected int activeBlockers;
    public int ActiveBlockers { get { return activeBlockers; } }

    DialogLayerCallback updateCallback;

    public DialogLayer(string name)
    {
      this.name = name;
    }
    public void ResolutionChanged(int width, int height)
    {
      for (int i = 0; i < blockers.Count; ++i)
      {
        blockers[i].Draw(EngineSettings.ScreenWidth, EngineSettings.ScreenHeight);
      }
    }

    public override void addChild(Drawable child)
    {
      base.addChild(child);
      // Blockers are skipped because UpdateBlockers adds and removes them itself, which would
      // otherwise call it again from inside itself.
      if (!(child is DialogBlocker))
      {
        UpdateBlockers();
      }
    }
    public override void addChildAt(Drawable child, int index)
    {
      base.addChildAt(child, index);
      if (!(child is DialogBlocker))
      {
        UpdateBlockers();
      }
    }
    public override void removeChild(Drawable child)
    {
      base.removeChild(child);
      if (!(child is DialogBlocker))
      {
        UpdateBlockers();
      }
    }
    public override void removeChildAt(int index)
    {
      // The child is read before removal so its type can still be checked afterwards.
      var d = getChildAt(index);
      base.removeChildAt(index);
      if (!(d is DialogBlocker))
      {
        UpdateBlockers();
      }
    }

    public Dialog GetTopDialog()
    {
      for (int i = NumChildren - 1; i >= 0; --i)
      {
        var d = getChildAt(i);
        var dialog = d as Dialog;
        if (dialog != null)
        {
          return dialog;
        }
      }

      return null;
    }

    public void UpdateBlockers()
    {
      int lastBlockers = blockers.Count;
      List<Drawable> stayOnBottom = new List<Drawable>();
      for (int i = NumChildren - 1; i >= 0; --i)
      {
        var d = getChildAt(i);
        var dialog = d as Dialog;
        if (dialog != null && !dialog.AlwaysOnBottom && dialog.BlockerInfo != null)
        {
          var di = dialog.BlockerInfo;
          bool found = false;
          for (int j = 0; j < blockers.Count; ++j)
          {
            // A match already used by a higher dialog of the same colour ends the search without
            // making a new blocker, so lower dialogs of that colour get no blocker of their own.
            if (di.Equals(blockers[j].Info))
            {
              found = true;
              if (!blockers[j].Used)
              {
                int index = getChildIndex(blockers[j]);
                // If it's not directly under this one, move it
                if (index + 1 != i)
                {
                  // Example: the dialog is at 5 and the blocker at 2. Removing the blocker shifts
                  // the dialog to 4, so inserting at 4 gives blocker 4, dialog 5. A blocker above,
                  // at 7, goes in at 5 and pushes the dialog to 6.
                  addChildAt(blockers[j], index < i ? i - 1 : i);
                }
                blockers[j].Used = true;
              }
              break;
            }
          }
          if (!found)
          {
            var b = new DialogBlocker();
            b.Info = new DialogBlockerInfo();
            if (di != null)
            {
              b.Info.BlockerColor = di.BlockerColor;
            }
            b.DrawFullScreen();
            // Inserting at i pushes the dialog up by one and leaves the new blocker directly under
            // it.
            addChildAt(b, i);
            b.Used = true;
            blockers.Add(b);
          }
        }
        else if (dialog != null && dialog.AlwaysOnBottom)
        {
          stayOnBottom.Add(dialog);
        }
      }

      for (int i = 0; i < stayOnBottom.Count; ++i)
      {
        // Each one is moved to index 0 in top-down order, so their relative order is kept: with A
        // above B, B ends at 0 and A at 1.
        setChildIndex(stayOnBottom[i], 0);
      }

      int removed = 0;
      activeBlockers = 0;
      for (int i = 0; i < blockers.Count; ++i)
      {
        // Blockers that no dialog claimed in this pass are removed; --i revisits the slot that the
        // removal shifted down.
        if (!blockers[i].Used)
        {
          removeChild(blockers[i]);
          blockers[i].Used = false;
          blockers.Remove(blockers[i]);
          --i;
          removed++;
        }
        else
        {
          activeBlockers++;
          blockers[i].Used = false;
        }
      }
    }
  }
}
