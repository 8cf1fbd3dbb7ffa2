/*
 * Wraps a campaign map location node in a container that draws a ring of up to twenty adventure
 * markers around it. The container shows a flag when nothing is left to play there, and a pulsing
 * arrow while the location is selected by gamepad. Init takes the node's place and child index in
 * its parent, re-parents the node at the origin and positions the markers. Show sorts the
 * adventures and gives one marker to each displayable adventure. Mouse clicks and the gamepad A
 * button both raise OnClicked with the node's name.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.User;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.CampaignMap
{
  public class LocationIndicator : Drawable, IGamepadElement
  {
    public string LocationName = string.Empty;

    /// <summary>
    /// Eleven graphics cover half of the ring and twenty slots form the full circle. Slots 15 to 17
    /// are never filled, so at most seventeen markers appear.
    /// </summary>
    const int numberOfIndicatorsInHalfCircle = 11;
    const int numberOfIndicators = 20;
    readonly List<int> unusableIndicators = new List<int>
        {
            15,
            16,
            17
        };
    Drawable[] adventureIndicators;
    Drawable completedFlag = new Drawable("MapFlag");
    SimpleTween fadeInTween = new SimpleTween();
    OutlineEffect selectHighlight = new OutlineEffect();
    Drawable selectArrow = new Drawable("TutorialArrow");
    SimpleTween pulseArrow = new SimpleTween();
    CampaignDef campaign;

    public LocationIndicator()
    {
      MouseChildren = true;
      adventureIndicators = new Drawable[numberOfIndicators];

      // Load the lower half of the circle
      for (int i = 0; i < numberOfIndicatorsInHalfCircle; i++)
      {
        adventureIndicators[i] = new Drawable();
        adventureIndicators[i].LoadFromGraphicName("AdventureIndicator" + (i + 1));
      }

      // Get the top half of the circle by flipping the bottom, and adjusting
      // the frame at the same time.
      var cur = numberOfIndicatorsInHalfCircle - 1;
      // Slots 11 to 19 reuse graphics 10 down to 2, mirrored vertically; slot 11 uses graphic 10
      // and slot 19 uses graphic 2.
      for (int i = numberOfIndicatorsInHalfCircle; i < numberOfIndicators; i++)
      {
        adventureIndicators[i] = new Drawable();
        adventureIndicators[i].LoadFromGraphicName("AdventureIndicator" + cur);
        cur--;
      }
      for (int i = numberOfIndicatorsInHalfCircle; i < adventureIndicators.Length; i++)
      {
        adventureIndicators[i].ScaleY = -1.0f;
      }
    }

    public Action<string> OnClicked { get; internal set; }

    void RedrawNodes(int radius)
    {
      for (int i = 0; i < numberOfIndicators; i++)
      {
        var node = adventureIndicators[i];
        // Slots are 18 degrees apart; slot 0 has angle -π/2, which with radius 50 places it at
        // (-50, 0), and slot 5 has angle 0, which places it at (0, 50).
        var posAngle = Mathf.PI * i / 10f - (0.5f * Mathf.PI); // The indicators are skewed 90 deg

        node.X = (Mathf.Sin(posAngle) * radius);
        node.Y = (Mathf.Cos(posAngle) * radius);

        // Every slot is attached here; ShowIndicators later detaches the unused ones.
        addChild(node);
      }
    }

    public void Init(Drawable locationNode)
    {
      LocationName = locationNode.name;
      locationNode.Events.MouseClick += Clicked;
      X = locationNode.X;
      Y = locationNode.Y;
      locationNode.X = 0;
      locationNode.Y = 0;

      var parent = locationNode.Parent;
      // Inserting at the node's index keeps the draw order; the node then draws at this
      // container's origin.
      parent.addChildAt(this, parent.getChildIndex(locationNode));
      addChild(locationNode);

      completedFlag.X = 28;
      completedFlag.Y = 8;
      completedFlag.gotoAndPlay(0);

      RedrawNodes(50);
    }

    void Clicked(Drawable e)
    {
      if (OnClicked != null)
      {
        OnClicked.Invoke(LocationName);
      }
    }

    public void Show(List<AdventureDef> adventureDefs, CampaignDef campaign)
    {
      this.campaign = campaign;
      Visible = true;
      // The sort runs on a copy, so the caller's list keeps its order.
      adventureDefs = adventureDefs.ToList();
      adventureDefs.Sort(delegate (AdventureDef a, AdventureDef b) { return a.ID.CompareTo(b.ID); });

      ShowIndicators(adventureDefs);
    }

    void ShowIndicators(List<AdventureDef> defs)
    {
      // A marker is shown only for an adventure that is not completed, not free play, and listed
      // as available or locked in the campaign.
      var displayDefs = defs.Where(def => !def.PreviouslyCompleted && !def.IsFreePlay
          && (campaign.AvailableAdventureIDs.Contains(def.ID) || campaign.LockedAdventures.Contains(def.ID))
          ).ToList();

      if (displayDefs.Count == 0) { addChild(completedFlag); }
      else { removeChild(completedFlag); }

      int curDef = 0;
      for (int i = 0; i < adventureIndicators.Length; i++)
      {
        // Adventures fill the usable slots in order; any beyond the seventeenth are not shown.
        if (curDef >= displayDefs.Count || unusableIndicators.Contains(i))
        {
          removeChild(adventureIndicators[i]);
        }
        else
        {
          SetAdventureIndicator(adventureIndicators[i], displayDefs[curDef]);
          curDef++;
        }
      }
    }

    void SetAdventureIndicator(Drawable indicator, AdventureDef def)
    {
      // Frame 0 is used for locked adventures and those failing their requirements; otherwise the
      // frame is the difficulty plus one.
      var displayDifficulty = (def.Locked) ? 0 : (int)def.Difficulty + 1;
      displayDifficulty = def.CheckRequirements() ? displayDifficulty : 0;
      indicator.SetSequence(1, displayDifficulty);

      addChild(indicator);
    }

    public void Hide()
    {
      Visible = false;
    }

    internal void Reveal(Action revealComplete)
    {
      Visible = true;

      Alpha = 0.0f;
      // The indicator fades from alpha 0 to 1 over 3.0 with a quadratic ease-in, then calls
      // revealComplete.
      fadeInTween.Init(
          (a) => { Alpha = a; },
          SimpleTween.QuadEaseIn,
          0.0f, 1.0f, 3.0f);
      fadeInTween.OnFinish = () => { revealComplete(); };
    }

    #region IGamepadElement

    public bool OnGamepadSelectionChanged(bool wasSelected)
    {
      if (wasSelected)
      {
        // The arrow is set up only when it is not already attached. PulseArrowUp and
        // PulseArrowDown set each other as the finish handler, so the arrow moves 10 units up and
        // down for as long as the tween runs.
        if (!selectArrow.HasParent)
        {
          addChild(selectArrow);
          selectArrow.ScaleY = -1.0f;
          selectArrow.X = 0;
          selectArrow.Y = selectArrow.Height / 4.0f;
          this.PulseArrowUp();
        }
      }
      else
      {
        removeChild(selectArrow);
      }

      return true;
    }

    void PulseArrowUp()
    {
      this.pulseArrow.Init(
          y => { selectArrow.Y = y; },
            SimpleTween.EaseLinear,
          selectArrow.Y,
          selectArrow.Y - 10,
          1.0f);
      this.pulseArrow.OnFinish = this.PulseArrowDown;
    }

    void PulseArrowDown()
    {
      this.pulseArrow.Init(
          y => { selectArrow.Y = y; },
            SimpleTween.EaseLinear,
          selectArrow.Y,
          selectArrow.Y + 10,
          1.0f);
      this.pulseArrow.OnFinish = this.PulseArrowUp;
    }

    public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
    {
      if (mode == GamepadButtonMode.Down)
      {
        switch (button)
        {
          case GamepadButton.A:
            {
              // A acts exactly like a mouse click on the location.
              Clicked(this);
              return true;
            }
        }
      }

      return false;
    }

    public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
    {
      return false;
    }

    #endregion

  }
}
