/*
 * Admin viewer that pauses the game area and steps through monster definitions one at a time,
 * showing the current one in an info panel and a graphic panel and letting it be spawned. Init
 * must run after construction: it disables hotkeys, pauses the area, subscribes the drag and mouse
 * handlers, registers OnGUI and builds the ID-to-position map. CloseClicked undoes these steps.
 * Back, Next and Goto ID change loadIndex and call LoadMonster, while the sort panel replaces the
 * whole list through ReSort.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using CrusadersGame.Defs;
using System;
using CrusadersGame.Dialogs.Settings;

namespace CrusadersGame.Dialogs.Admin
{
  public class MonsterTester : Drawable
  {
    private MonsterInfoPanel infoPanel;
    private MonsterGraphicPanel graphicPanel;
    private MonsterSortPanel sortPanel;
    private CrusadersGame.GameScreen.CrusadersGameController controller;

    private Drawable background = new Drawable("ContainerBox1Transparent");

    private OutlineText loadIndexText = new OutlineText();
    private DrawableButton close = new DrawableButton("Button_SimpleRed");
    private DrawableButton next = new DrawableButton("Button_SimpleYellow");
    private DrawableButton back = new DrawableButton("Button_SimpleYellow");
    private DrawableButton jump = new DrawableButton("Button_SimpleGreen");
    private DrawableButton spawn = new DrawableButton("Button_SimpleGreen");
    private Drawable jumpIDBackground = new Drawable("ContainerBox1");

    private readonly int width = 400;
    private readonly int height = 680;
    private readonly string textFont = "Verdana20";
    public string skipToIDString = string.Empty;
    private bool isDragging = false;
    private Vector2 mousePosLastFrame;
    /// <summary>
    /// Position of the shown def within defs, kept between 0 and defs.Count - 1 by the navigation
    /// methods.
    /// </summary>
    private int loadIndex;
    private List<MonsterDef> defs;
    private MonsterDef currDef;
    /// <summary>
    /// Maps a def ID to its position in the current defs. For duplicate IDs only the first position
    /// is kept, and the map is rebuilt whenever defs changes.
    /// </summary>
    private Dictionary<int, int> loadIndexFromID = new Dictionary<int, int>();

    public MonsterTester(CrusadersGame.GameScreen.CrusadersGameController controller)
    {
      this.controller = controller;
      infoPanel = new MonsterInfoPanel();
      graphicPanel = new MonsterGraphicPanel(controller);
      sortPanel = new MonsterSortPanel();
      
      background.NineRect = Drawable.DefaultNineRect;
      background.Width = width;
      background.Height = height;

      next.MatchTextSize = back.MatchTextSize = jump.MatchTextSize = close.MatchTextSize = spawn.MatchTextSize = false;
      next.UseDropShadow = back.UseDropShadow = jump.UseDropShadow = close.UseDropShadow = spawn.UseDropShadow = true;
      next.SetDimensions(50, 38);
      back.SetDimensions(50, 38);
      jump.SetDimensions(56, 28);
      close.SetDimensions(30, 30);
      spawn.SetDimensions(65, 38);
      next.SetButtonText("Next", "Verdana14", "left");
      back.SetButtonText("Back", "Verdana14", "left");
      jump.SetButtonText("Goto ID", "Verdana12", "left");
      spawn.SetButtonText("Spawn", "Verdana14", "left");
      close.SetButtonText("X", "Tiamat14", "left");
      jumpIDBackground.NineRect = Drawable.DefaultNineRect;
      jumpIDBackground.Width = 38;
      jumpIDBackground.Height = 22;
      jumpIDBackground.Alpha = 0.5f;
      next.OnClick = NextClicked;
      back.OnClick = BackClicked;
      jump.OnClick = JumpClicked;
      close.OnClick = CloseClicked;
      spawn.OnClick = SpawnClicked;
      sortPanel.OnClicked = ReSort;
      
      addChild(background);
      addChild(close);
      addChild(next);
      addChild(back);
      addChild(jump);
      addChild(spawn);
      addChild(jumpIDBackground);
      addChild(loadIndexText);
      addChild(infoPanel);
      addChild(graphicPanel);
      addChild(sortPanel);
      
    }

    /// <summary>
    /// Dragging ends as soon as the cursor leaves the background, and the last position is updated
    /// on every move so each step applies only the latest delta. Separately, area click-attacks are
    /// blocked while the cursor is over the panel and unblocked when it leaves.
    /// </summary>
    private void OnMouseMove(Vector2 e)
    {
      bool alreadyBlockAttacking = controller.Area.DisableClickAttack;
      bool mouseOverMenu = background.ScreenRect.Contains(e);

      if (isDragging)
      {
        if(!mouseOverMenu)
        {
          isDragging = false;
        }
        else
        {
          this.Move(e - mousePosLastFrame);
        }
        mousePosLastFrame = e;
      }

      if (!alreadyBlockAttacking && mouseOverMenu)
        controller.Area.DisableClickAttack = true;
      else if (alreadyBlockAttacking && !mouseOverMenu)
        controller.Area.DisableClickAttack = false;
    }
    private void DragMouseUp(Vector2 e)
    {
      isDragging = false;
    }

    /// <summary>
    /// Records the press position so the first move is measured from where the drag began.
    /// </summary>
    private void DragMouseDown(Drawable e)
    {
      isDragging = true;
      mousePosLastFrame = MouseUpdater.MousePos;
    }

    /// <summary>
    /// Keeps the whole 400 by 680 panel on screen: on a 1280-wide screen X is clamped to 0..880.
    /// </summary>
    private void Move(Vector2 translation)
    {
      Vector2 XClamp = new Vector2(0f, GameSettings.ScreenWidth - width);
      Vector2 YClamp = new Vector2(0f, GameSettings.ScreenHeight - height);

      this.X = Mathf.Clamp(X + translation.x, XClamp.x, XClamp.y);
      this.Y = Mathf.Clamp(Y + translation.y, YClamp.x, YClamp.y);
    }

    public void OnGUI()
    {
      // Clearing the text field backgrounds lets the Drawable boxes underneath serve as the field
      // backgrounds.
      GUI.skin.textField.normal.background = null;
      GUI.skin.textField.active.background = null;
      GUI.skin.textField.onHover.background = null;
      GUI.skin.textField.hover.background = null;
      GUI.skin.textField.onFocused.background = null;
      GUI.skin.textField.focused.background = null;

      // JUMP SKIPTOIDSTRING
      skipToIDString = GUI.TextField(new Rect(jumpIDBackground.ScreenX + 2, jumpIDBackground.ScreenY, jumpIDBackground.Width - 2, jumpIDBackground.Height), skipToIDString, 4);

      // SORT TYPES HORIZONTAL STRING
      Drawable bgElement = sortPanel.SortTypeBackground;
      // The tag string is capped at 100 characters and written straight into the sort panel, which
      // reads it when Sort is clicked.
      sortPanel.SortTypeString = GUI.TextField(new Rect(bgElement.ScreenX, bgElement.ScreenY, bgElement.Width, bgElement.Height), sortPanel.SortTypeString, 100);

      // SHOOT FRAME STRING
      bgElement = graphicPanel.ShootFrameBackground;
      // The shoot frame and offset fields are drawn only while their boxes are attached.
      if (bgElement.HasParent)
        graphicPanel.ShootFrameString = GUI.TextField(new Rect(bgElement.ScreenX + 2, bgElement.ScreenY, bgElement.Width, bgElement.Height), graphicPanel.ShootFrameString, 2);

      // SHOOT OFFSET STRING
      bgElement = graphicPanel.ShootOffsetBackground;
      if (bgElement.HasParent)
        graphicPanel.ShootOffsetString = GUI.TextField(new Rect(bgElement.ScreenX, bgElement.ScreenY , bgElement.Width + 4, bgElement.Height), graphicPanel.ShootOffsetString, 9);

      // Determine if an update is needed
      if (skipToIDString.Length == 0)
      {
        jump.Enabled = false;
        return;
      }

      // Validate usability of entry
      int val;
      try
      {
        val = int.Parse(skipToIDString);
      }
      catch (System.Exception e)
      {
        jump.Enabled = false;
        return;
      }

      // Validate against dictionary
      if (!loadIndexFromID.ContainsKey(val))
      {
        jump.Enabled = false;
        return;
      }
      else
        val = loadIndexFromID[val];

      // int.Parse throws on non-numeric or out-of-range text, which disables the button above.
      // Example: "42" mapped to position 3 in a 10-def list enables it.
      jump.Enabled = (val >= 0) && (val < defs.Count);
    }
    private void SpawnClicked()
    {
      // An empty filtered list leaves no def to spawn.
      if (currDef == null)
        return;

      // Spawn the monster
      controller.Area.AdminSpawnMonster(currDef, -1);
    }

    /// <summary>
    /// Hotkeys are re-enabled through the active campaign's controller. Each subscription made in
    /// Init is then removed, and the click-attack block is cleared so the area is not left blocked
    /// after the panel closes.
    /// </summary>
    private void CloseClicked()
    {
      CrusadersGame.GameScreen.CrusadersGameController gameController = CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController;
      gameController.HotkeyManager.Enabled = true;
      controller.Area.ResumeForMonsterTest();

      // Remove the UI
      MouseUpdater.Instance.MouseMove -= this.OnMouseMove;
      controller.Area.DisableClickAttack = false;
      background.Events.MouseDown -= this.DragMouseDown;
      MouseUpdater.Instance.MouseUp -= this.DragMouseUp;

      UnityGameEngine.Display.GUIManager.Instance.Remove(this);
      RemoveFromParent();
    }

    private void NextClicked()
    {
      // With 5 defs, index 4 is the last. With none, Count - 1 is -1 and this returns at once.
      if (loadIndex >= (defs.Count - 1))
        return;

      loadIndex++;
      LoadMonster();
    }

    private void BackClicked()
    {
      if (loadIndex < 1)
        return;

      loadIndex--;
      LoadMonster();
    }

    private void JumpClicked()
    {
      // Error check ID value
      int id;
      // Repeats the parse, lookup and range checks made in OnGUI; an unparsable or unknown ID logs
      // an error and leaves the current def shown.
      try
      {
        id = int.Parse(skipToIDString);
      }
      catch(System.Exception e)
      {
        Debug.LogError("Invalid BackgroundDef ID given!");
        return;
      }

      // Find loadIndex value
      int newLoadIndex = -1;

      // The id is stored as the index into the loadIndex
      if (loadIndexFromID.ContainsKey(id))
        newLoadIndex = loadIndexFromID[id];
      else
      {
        Debug.LogError("Invalid BackgroundDef ID given!");
        return;
      }

      if (newLoadIndex < 0 || newLoadIndex >= defs.Count)
      {
        return;
      }
      
      loadIndex = newLoadIndex;
      currDef = null;
      LoadMonster();
    }
    
    public void Init()
    {
      controller.HotkeyManager.Enabled = false;
      controller.Area.PauseForMonsterTest();

      MouseUpdater.Instance.MouseMove += this.OnMouseMove;
      background.Events.MouseDown += this.DragMouseDown;
      MouseUpdater.Instance.MouseUp += this.DragMouseUp;

      UnityGameEngine.Display.GUIManager.Instance.Add(this, OnGUI);
      defs = CrusadersGameDataSet.Instance.MonsterDefines;

      // Init infoPanel's graphics dictionary
      Dictionary<int, string> graphicNames = new Dictionary<int, string>();

      // Runs once over the full list. ReSort does not rebuild the graphic names, because the sort
      // panel only returns defs drawn from this same MonsterDefines list.
      int currIndex = 0;
      loadIndexFromID.Clear();
      foreach (MonsterDef def in defs)
      {
        GraphicDef gDef = GraphicFactory.Instance.GetGraphicDefByID(def.Graphic);
        if (!graphicNames.ContainsKey(def.Graphic))
          graphicNames.Add(def.Graphic, gDef.Name);

        if (!loadIndexFromID.ContainsKey(def.ID))
          loadIndexFromID.Add(def.ID, currIndex);

        currIndex++;
      }

      infoPanel.GraphicNames = graphicNames;

      loadIndex = 0;
      currDef = null;
      LoadMonster();
    }

    private void ReSort(List<MonsterDef> sortedDefs)
    {
      // Takes the sort panel's list instance, which that panel clears and refills on its next
      // sort.
      defs = sortedDefs;

      // Rebuild loadIndices
      int currIndex = 0;
      loadIndexFromID.Clear();
      foreach (MonsterDef def in defs)
      {
        if (!loadIndexFromID.ContainsKey(def.ID))
          loadIndexFromID.Add(def.ID, currIndex);

        currIndex++;
      }

      loadIndex = 0;
      currDef = null;
      LoadMonster();
    }

    private void LoadMonster()
    {
      // Button states are set before the empty check, so an empty list leaves Back, Next and Spawn
      // disabled.
      back.Enabled = (loadIndex > 0);
      next.Enabled = (loadIndex < (defs.Count - 1));
      spawn.Enabled = (defs.Count > 0);

      // No defs available...
      if (defs.Count == 0)
      {
        loadIndexText.SetText("0 / 0", "Tiamat18", "left");
        // The panels are detached when the list is empty and reattached below once defs exist
        // again.
        removeChild(graphicPanel);
        removeChild(infoPanel);
        return;
      }
      else
      {
        if(!graphicPanel.HasParent)
          addChild(graphicPanel);

        if(!infoPanel.HasParent)
          addChild(infoPanel);
      }

      currDef = defs[loadIndex];
      graphicPanel.Init(currDef);
      infoPanel.Init(currDef);
      // The counter is 1-based, so index 2 of 7 shows "3 / 7". Layout follows because the counter
      // is centered by its changing text width.
      loadIndexText.SetText((loadIndex + 1) + " / " + defs.Count, "Tiamat18", "left");

      Layout();
    }
    
    /// <summary>
    /// With the fixed 400 by 680 size, the graphic panel is 250 tall at Y = 680 - 250 - 10 = 420.
    /// Back and Next sit just above it at 420 - 38 = 382, meeting at X = 200, with the counter
    /// above them.
    /// </summary>
    public void Layout()
    {
      // CloseButton
      close.X = width - close.Width - 1;
      close.Y = 1;

      // InfoPanel
      infoPanel.Layout(width - 20, height/3);
      infoPanel.X = 10;
      infoPanel.Y = 0;

      // GraphicPanel
      int graphicPanelHeight = 250;
      graphicPanel.Layout(width - 20, graphicPanelHeight);
      graphicPanel.X = 10;
      graphicPanel.Y = height - graphicPanelHeight - 10;

      // SortPanel
      sortPanel.Layout(width - 20, height/4);
      sortPanel.X = 10;
      sortPanel.Y = (height/2) - 90;

      // Console text
      loadIndexText.X = (width - loadIndexText.TextWidth) / 2;

      // Prepare nav placements
      back.X = (width/2) - back.Width;
      next.X = (width/2);
      loadIndexText.Y = graphicPanel.Y - next.Height - loadIndexText.TextHeight;
      back.Y = next.Y = loadIndexText.Y + loadIndexText.TextHeight;

      // Jump
      jump.X = ((back.X - jump.Width - jumpIDBackground.Width)/2);
      // Vertically centered on Back. The X just above centers Goto ID and its box as a pair in the
      // 150 pixels left of Back: (150 - 56 - 38) / 2 = 28.
      jump.Y = back.Y + ((back.Height - jump.Height)/2);
      jumpIDBackground.X = jump.X + jump.Width;
      jumpIDBackground.Y = jump.Y + ((jump.Height - jumpIDBackground.Height) / 2) + 2;

      // Spawn
      spawn.X = next.X + next.Width + ((width - next.X - next.Width - spawn.Width) / 2);
      // Spawn is centered in the space right of Next, which ends at 250: 250 + (400 - 250 - 65) /
      // 2 = 292.5.
      spawn.Y = next.Y;
    }

    public void Update(float timeElapsed)
    {
    }
  }
}
