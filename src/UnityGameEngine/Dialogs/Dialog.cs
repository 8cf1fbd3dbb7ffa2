/*
 * A base class for modal windows. ShowDialog attaches the dialog to its parent drawable, registers
 * it with DialogManager and starts the transitioner, whose completion calls FinishSlide. Hide runs
 * the reverse and ends in FinishHide, which detaches the dialog and resets its state. On consoles,
 * ShowDialog and Hide each add a gamepad controls lock that FinishSlide and FinishHide release, so
 * input stays locked while a transition runs; LoadingTextBox is left out of this locking. The
 * hiding flag, originalY and dialogY are shared by these steps and by the shake tween, which
 * offsets Y around the resting position captured after the slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
  public class Dialog : Drawable, IGamepadElementOwner
  {
    /// <summary>
    /// Moves the dialog in and out. The constructor sets a slide transitioner, and IsTransitioning
    /// and ResolutionChanged read it.
    /// </summary>
    public DialogTransitioner dt;
    /// <summary>
    /// originalY is the resting Y captured when a slide or a resolution change finishes. dialogY is
    /// the base that ShakeUpdate adds its offset to.
    /// </summary>
    public float dialogY, originalY;
    /// <summary>
    /// DialogLayer gives AlwaysOnBottom dialogs no blocker and moves them below its other children.
    /// PlayDialogSounds decides whether the open and close sounds play.
    /// </summary>
    public bool AlwaysOnBottom, PlayDialogSounds = true;
    /// <summary>
    /// The colour of the dimming blocker that DialogLayer places under this dialog; set it to null
    /// and the dialog gets no blocker.
    /// </summary>
    public DialogBlockerInfo BlockerInfo = new DialogBlockerInfo();
    protected Drawable parentClip;

    public Dialog(Drawable parentClip)
    {
      SetGameObjectName(GetType().Name);
      dt = new DialogTransitionerSlide(this);
      this.parentClip = parentClip;
    }

    public bool IsTransitioning { get { return dt != null && dt.Active; } }

    public bool Active;
    public int DialogWidth, DialogHeight;

    /// <summary>
    /// FinishSlide applies this scale once the slide in has finished.
    /// </summary>
    protected Vector2 scaleAfterTransition = new Vector2(1, 1);
    private readonly Vector2 noScale = new Vector2(1, 1);

    protected bool clickBackgroundToClose;
    public bool ClickBackgroundToClose
    {
      get { return clickBackgroundToClose; }
      set
      {
        // The setter acts only on a real change, so the click handler is never attached twice.
        if (clickBackgroundToClose != value)
        {
          clickBackgroundToClose = value;
          if (clickBackgroundToClose)
          {
            // The region is created on first use and kept when the option is turned off; only its
            // handler is detached then.
            if (hideClickRegion == null) hideClickRegion = new Drawable();
            hideClickRegion.Events.MouseClick += HideClickRegionClicked;
          }
          else if (hideClickRegion != null) hideClickRegion.Events.MouseClick -= HideClickRegionClicked;
        }
      }
    }

    public void PlaySound(string name, float vol = 1.0f)
    {
      // Any name other than the four listed keeps -1, and nothing plays.
      int sound = -1;
      switch (name)
      {
        case "MouseOver":
          sound = (int)Sfxid.UI_MouseOver;
          break;
        case "MouseOut":
          sound = (int)Sfxid.UI_MouseOff;
          break;
        case "MouseClick":
          sound = (int)Sfxid.UI_MouseDown;
          break;
        case "Purchase":
          sound = (int)Sfxid.UI_Purchase;
          break;
      }
      if (sound != -1) SoundPlayer.Instance.PlaySound(sound, vol);
    }

    Drawable hideClickRegion;
    /// <summary>
    /// A click on the invisible full-screen region behind the dialog closes it with the normal
    /// transition.
    /// </summary>
    void HideClickRegionClicked(Drawable e)
    {
      Hide();
    }

    public Drawable ParentClip
    {
      get { return parentClip; }
    }

    public bool hiding = false;
    public virtual void Hide(bool instant = false)
    {
      // Stops a second Hide while one is already running; FinishHide clears the flag.
      if (hiding) return;

      // The background region is detached here rather than in FinishHide, so it stops catching
      // clicks as soon as hiding starts.
      if (hideClickRegion != null)
        removeChild(hideClickRegion);

      hiding = true;

      if (CrusadersGame.GameSettings.IsConsole)
      {
        if (!(this is LoadingTextBox))
        {
          GamepadManager.Instance.AddControlsLock();
        }
      }

      // With instant, FinishHide runs now; otherwise the transitioner calls it when the slide out
      // ends.
      if (instant) FinishHide();
      else dt.TransitionOut(FinishHide);

      // This event fires as hiding starts, before the transition ends; the Hidden transitioned
      // event comes later, from FinishHide.
      DialogManager.Instance.FireDialogOpenOrClosed(this, DialogManager.TransitionType.Hidden);
      if (PlayDialogSounds) SoundPlayer.Instance.PlaySound((int)Sfxid.UI_WindowClose, .5f);
    }

    public Action OnHideFinish;
    public virtual void FinishHide()
    {
      // Detaching from the frame manager and the parent, then clearing Active and hiding, lets the
      // same instance be shown again.
      EnterFrameManager.Instance.Remove(this);
      parentClip.removeChild(this);
      Active = false;
      hiding = false;

      // The callback runs after the dialog has been detached and before the DialogManager events
      // fire.
      if (OnHideFinish != null) OnHideFinish();

      DialogManager.Instance.FireActiveDialogsChanged();
      DialogManager.Instance.FireDialogTransitioned(GetType().Name, DialogManager.TransitionType.Hidden);

      if (CrusadersGame.GameSettings.IsConsole)
      {
        // Removing handlers that were never added, as happens for LoadingTextBox, has no effect on
        // a C# event.
        GamepadManager.Instance.EventDispatcher.ChangeFocus -= ChangeFocusEvent;
        GamepadManager.Instance.EventDispatcher.WheelShown -= WheelShownEvent;
        if (!(this is LoadingTextBox)) GamepadManager.Instance.RemoveControlsLock();
      }
    }

    /// <summary>
    /// The completion callback that ShowDialog passes to dt.TransitionIn.
    /// </summary>
    public virtual void FinishSlide()
    {
      ScaleX = scaleAfterTransition.x;
      ScaleY = scaleAfterTransition.y;

      if (ClickBackgroundToClose)
      {
        // The transparent region goes in at child index 0, behind the dialog's content. It is
        // shifted by -X, -Y so it covers the screen from the origin; for a dialog at (200, 100),
        // the region sits at (-200, -100) in the dialog's space.
        addChildAt(hideClickRegion, 0);
        hideClickRegion.GetSprite().SetAsBox(EngineSettings.ScreenWidth, EngineSettings.ScreenHeight, Color.white, Color.white);
        hideClickRegion.Alpha = 0;
        hideClickRegion.X = -X;
        hideClickRegion.Y = -Y;
      }

      // The resting position is taken only now, after the slide, so shakes swing around the final
      // spot and not a point partway through the transition.
      originalY = Y;
      dialogY = originalY;
      DialogManager.Instance.FireDialogTransitioned(GetType().Name, DialogManager.TransitionType.Shown);

      if (CrusadersGame.GameSettings.IsConsole)
      {
        // Releases the lock that ShowDialog added, now that the dialog is in place.
        if (!(this is LoadingTextBox)) GamepadManager.Instance.RemoveControlsLock();

        //Tell our current focused gamepad control that we didn't actually navigate away from it.
        if (GamepadManager.Instance.SelectedElement != null && GamepadManager.Instance.Input.AnalogStickEngaged(GamepadAxis.LeftStick) == Vector2.zero)
          GamepadManager.Instance.SelectedElement.OnGamepadAxis(GamepadAxis.LeftStick, GamepadAxisMode.Release, Vector2.zero);
      }
    }

    public void DialogAvailableChanged()
    {
      DialogManager.Instance.FireDialogAvailableChanged(GetType().Name);
    }
    public virtual void Update(float timeElapsed) { }
    public virtual void ResolutionChanged(int width, int height)
    {
      // The dialog snaps to the transitioner's target position, and the shake base is reset to
      // match.
      var pos = dt.GetTargetPosition();
      X = pos.x;
      Y = pos.y;
      originalY = Y;
      dialogY = originalY;
    }
    public virtual void ShowDialog(Action callback = null)
    {
      // The dialog is added to its parent before the transition starts. When the parent is a
      // DialogLayer, its addChild override rebuilds the blockers at this point.
      parentClip.addChild(this);
      Active = true;
      dt.TransitionIn(FinishSlide);
      DialogManager.Instance.AddDialogToUpdate(this);
      DialogManager.Instance.FireActiveDialogsChanged();
      DialogManager.Instance.FireDialogOpenOrClosed(this, DialogManager.TransitionType.Shown);
      if (PlayDialogSounds) SoundPlayer.Instance.PlaySound((int)Sfxid.UI_WindowOpen, .5f);

      if (CrusadersGame.GameSettings.IsConsole)
      {
        if (!(this is LoadingTextBox))
        {
          // These handlers are attached here and detached in FinishHide; FinishSlide releases the
          // controls lock.
          GamepadManager.Instance.EventDispatcher.ChangeFocus += ChangeFocusEvent;
          GamepadManager.Instance.EventDispatcher.WheelShown += WheelShownEvent;
          GamepadManager.Instance.AddControlsLock();
        }
      }
    }
    public virtual bool ShowInstant() { return false; }

    public float CurrentShakeOffset { get; internal set; }
    protected SimpleTween shakeTween = new SimpleTween();
    public void DoShake(float strength)
    {
      // Starts a shake from offset 0 with amplitude strength over a duration of 0.7. Each value
      // goes to ShakeUpdate, and OnFinish puts the base Y back to originalY.
      shakeTween.Init(ShakeUpdate, ShakeTween, 0.0f, strength, 0.7f);
      shakeTween.OnFinish = () => { dialogY = originalY; };
    }

    protected float ShakeTween(float t, float b, float c, float d)
    {
      // Time is normalised to run from 0 to 1. The sine makes 6.5 cycles while its amplitude
      // shrinks linearly from c to 0.4c. At the midpoint t = 0.5, sin(6.5π) = 1, so the result is
      // b + 0.7c; at t = d, sin(13π) = 0, so it ends back at b.
      t = t / d;
      return (b + (float)(Math.Sin(t * Math.PI * 13) * c * (1f - t * 0.6f)));
    }

    public void ShakeUpdate(float value)
    {
      // Y is rebuilt from dialogY plus the offset each time rather than added to, so each value
      // replaces the last one.
      Y = dialogY + value;
      CurrentShakeOffset = value;
    }

    //Console
    protected GamepadBottomContextMenu bottomContextMenu;
    protected ConsoleButtonData[] closeContextData;
    /// <summary>
    /// The menu is built only on the first call, so showBackground matters only then. A call with
    /// no items and includeClose false returns without Init and keeps the earlier entries.
    /// </summary>
    protected void SetBottomContextMenu(IEnumerable<ConsoleButtonData> items = null, bool includeClose = true, bool showBackground = true)
    {
      if (bottomContextMenu == null)
      {
        bottomContextMenu = new GamepadBottomContextMenu(showBackground);
        closeContextData = new[] { new ConsoleButtonData(GamepadButton.B, "$Close", "Tiamat22") };
      }

      if (items == null && !includeClose) return;

      if (items == null)
      {
        bottomContextMenu.Init(closeContextData);
      }
      else if (!includeClose)
      {
        bottomContextMenu.Init(items);
      }
      else
      {
        // When both are given, the close entry on B follows the given items.
        bottomContextMenu.Init(items.Concat(closeContextData));
      }
    }

    protected ConsoleButtonData GetCMBData(GamepadButton button, string text, string font = "Tiamat22", int? embedHeight = null)
    {
      return new ConsoleButtonData(button, text, font, embedHeight);
    }

    protected ConsoleButtonData GetCMBData(GamepadButton[] buttons, string text, string font = "Tiamat22", int? embedHeight = null)
    {
      return new ConsoleButtonData(buttons, text, font, embedHeight);
    }

    public virtual IGamepadElement[] GetAllGamepadElements()
    {
      var controls = GamepadManager.Instance.GetAllChildrenElements(this);
      return controls.ToArray();
    }

    public virtual IGamepadElement GetDefaultGamepadElement()
    {
      return null;
    }

    /// <summary>
    /// Only B pressed down is handled: it closes the dialog and returns true. Every other button or
    /// mode returns false.
    /// </summary>
    public virtual bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
    {
      if (mode == GamepadButtonMode.Down)
      {
        switch (button)
        {
          case GamepadButton.B:
            Hide();
            return true;
        }
      }

      return false;
    }

    public virtual bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
    {
      return false;
    }

    protected virtual void ChangeFocusEvent(IGamepadElementOwner newOwner)
    {
      if (bottomContextMenu != null)
      {
        // Bottom menu buttons are enabled only while this dialog is the owner that has just taken
        // focus.
        bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = this == newOwner);
      }

      //Tell our current focused gamepad control that we didn't actually navigate away from it.
      if (this == newOwner && !GamepadManager.Instance.IsLocked && GamepadManager.Instance.SelectedElement != null &&
        GamepadManager.Instance.Input.AnalogStickEngaged(GamepadAxis.LeftStick) == Vector2.zero)
        GamepadManager.Instance.SelectedElement.OnGamepadAxis(GamepadAxis.LeftStick, GamepadAxisMode.Release, Vector2.zero);
    }

    protected virtual void WheelShownEvent(bool shown)
    {
      if (bottomContextMenu != null)
      {
        bottomContextMenu.ActiveDisplays.ForEach(b =>
        {
          // Toggle on/off bottom buttons based on whether the wheel is shown
          b.Enabled = !shown;
        });
      }
    }
  }
}
