/*
 * Shows background definitions one at a time across the whole screen, and lets the user scroll the
 * parallax background sideways by dragging it with the mouse. Init must run first. It pauses the
 * game controller, registers OnGUI with GUIManager, and builds the ID-to-index and graphic-name
 * maps that LoadBackground, OnGUI and JumpClicked read. The user can move between backgrounds with
 * the Next/Back buttons, the arrow keys in Update, or an ID typed into the IMGUI text field. Each
 * of these changes loadIndex and then calls LoadBackground, which refreshes the labels and calls
 * Layout. Mouse events from MouseUpdater update the shared isDragging/mouseDownX pair, which
 * shifts the background.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Background;
using CrusadersGame.User;
using CrusadersGame.GameUtils;
using System.Collections.Generic;

namespace CrusadersGame.Dialogs.Admin
{
    public class BackgroundSeamTester : Drawable
    {
        /// <summary>
        /// Screen size is read once in the constructor, so every box and layout position uses the
        /// resolution that applied when the tester was created.
        /// </summary>
        private readonly int width;
        private readonly int height;

        /// <summary>
        /// Background X as Layout last placed it.
        /// </summary>
        private int startDragPos;
        /// <summary>
        /// Clamp bounds for background.X while dragging; they are computed once in the constructor
        /// from the screen width.
        /// </summary>
        private int minDragPos;
        private int maxDragPos;
        /// <summary>
        /// Set by DragStart and cleared by DragStop, or by Dragging when the pointer leaves the
        /// drag area; Dragging ignores moves while it is false.
        /// </summary>
        private bool isDragging;
        /// <summary>
        /// Pointer X from the previous drag step, not from the original press, so each move applies
        /// only the distance covered since the last event.
        /// </summary>
        private float mouseDownX;

        /// <summary>
        /// Width used to compute the drag bounds and the centred starting X of the background.
        /// </summary>
        private const int background_width = 1918;

        private OutlineText indexerText = new OutlineText();
        private OutlineText titlesText = new OutlineText();
        private OutlineText descsText = new OutlineText();
        private DrawableButton next = new DrawableButton("Button_SimpleGreen", string.Empty);
        private DrawableButton back = new DrawableButton("Button_SimpleGreen", string.Empty);
        private DrawableButton jump = new DrawableButton("Button_SimpleGreen", string.Empty);
        private Drawable jumpIDBackground = new Drawable();
        private Drawable dragMouseArea = new Drawable();
        private Drawable backboard = new Drawable();
        private ParalaxBackground background = new ParalaxBackground();
        /// <summary>
        /// Position in defs of the background being shown; Next/Back keep it within 0 to defs.Count
        /// - 1.
        /// </summary>
        private int loadIndex;
        private List<BackgroundDef> defs;
        private BackgroundDef currDef;
        private readonly string textFont = "Verdana20";

        /// <summary>
        /// Text bound to the IMGUI field in OnGUI, limited to 4 characters there; OnGUI and
        /// JumpClicked both parse it.
        /// </summary>
        public string skipToIDString = string.Empty;
        /// <summary>
        /// Maps a BackgroundDef ID to its position in defs, so a typed ID can be turned into a
        /// loadIndex.
        /// </summary>
        private Dictionary<int, int> loadIndexFromID = new Dictionary<int, int>();
        /// <summary>
        /// Maps a near graphic ID to its graphic name, for the Name row.
        /// </summary>
        private Dictionary<int, string> namesFromGraphics = new Dictionary<int, string>();

        public BackgroundSeamTester()
        {
            width = GameSettings.ScreenWidth;
            height = GameSettings.ScreenHeight;
            // Solid red full-screen box added first, so it shows wherever the background does not
            // cover the screen.
            backboard.GetSprite().SetAsBox(width, height, Color.red, Color.red);

            next.MatchTextSize = back.MatchTextSize = jump.MatchTextSize = false;
            next.UseDropShadow = back.UseDropShadow = jump.UseDropShadow = true;
            next.SetDimensions(50, 50);
            back.SetDimensions(50, 50);
            jump.SetDimensions(100, 50);
            next.SetButtonText("Next", "Tiamat14", "left", 1f);
            back.SetButtonText("Back", "Tiamat14", "left", 1f);
            jump.SetButtonText("Go to ID", "Tiamat14", "left", 1f);
            next.OnClick = NextClicked;
            back.OnClick = BackClicked;
            jump.OnClick = JumpClicked;
            // The ID entry box is half as wide as the jump button (100 gives 50) and 18 tall;
            // OnGUI draws the text field over it.
            jumpIDBackground.GetSprite().SetAsBox((int)jump.Width / 2, 18, Color.black, Color.black);
            jumpIDBackground.Alpha = 0.5f;

            dragMouseArea.SetGameObjectName("Mouse Drag Area");
            dragMouseArea.GetSprite().SetAsBox(width, height, Color.white, Color.white);
            // Fully transparent, yet it still has a full-screen ScreenRect that Dragging tests the
            // pointer against.
            dragMouseArea.Alpha = 0;

            // With a 1920-wide screen, minDragPos is -1918 + 2 = -1916 and maxDragPos is 1918.
            minDragPos = (-1918 + (width - background_width));
            maxDragPos = background_width;

            // The handlers are attached to the shared MouseUpdater as soon as the tester is built,
            // before Init runs.
            MouseUpdater.Instance.MouseDown += DragStart;
            MouseUpdater.Instance.MouseMove += Dragging;
            MouseUpdater.Instance.MouseUp += DragStop;

            string strText = "BgDef ID:" +
                "\nGraphic ID:" +
                "\nName:" +
                "\nFixed:";
            titlesText.SetText(strText, textFont, "left", 1f);

            // Layout runs once so text and buttons have positions before they are added;
            // LoadBackground runs it again after new text is set.
            Layout();

            // Children are drawn in the order added, so the buttons, ID box and texts sit above
            // the invisible drag area and the background.
            addChild(backboard);
            addChild(background);
            addChild(dragMouseArea);
            addChild(next);
            addChild(back);
            addChild(jump);
            addChild(jumpIDBackground);
            addChild(indexerText);
            addChild(titlesText);
            addChild(descsText);
        }

        private void OnDragged(int dragDelta)
        {
            // Pointer movement is scaled by 4 before clamping: a 10 px move shifts the background
            // 40 px, but never past minDragPos or maxDragPos.
            background.X = Mathf.Clamp(background.X + (dragDelta * 4), minDragPos, maxDragPos);
        }

        private void DragStart(Vector2 e)
        {
            // A press anywhere starts a drag; the drag-area bounds are only checked later, in
            // Dragging.
            isDragging = true;
            mouseDownX = e.x;
        }

        private void DragStop(Vector2 e)
        {
            isDragging = false;
        }

        private void Dragging(Vector2 e)
        {
            if (isDragging == false)
            {
                return;
            }
            // Leaving the drag area ends the drag, and it stays ended until the next mouse down.
            if (dragMouseArea.ScreenRect.Contains(e) == false)
            {
                isDragging = false;
                return;
            }
            float currentDragX = e.x;
            // The delta is truncated to int, and mouseDownX still advances, so a move of less than
            // one pixel shifts nothing.
            OnDragged((int)(currentDragX - mouseDownX));
            mouseDownX = currentDragX;
        }

        public void OnGUI()
        {
            // Removing every text-field state background leaves only the typed text, with the
            // semi-transparent jumpIDBackground box behind it.
            GUI.skin.textField.normal.background =
                GUI.skin.textField.active.background =
                GUI.skin.textField.onHover.background =
                GUI.skin.textField.hover.background =
                GUI.skin.textField.onFocused.background =
                GUI.skin.textField.focused.background = null;
            // The field rect follows jumpIDBackground with an 8 px left inset; the 4-character
            // limit caps input at values such as 9999 or -999.
            skipToIDString = GUI.TextField(new Rect(jumpIDBackground.X + 8,
                jumpIDBackground.Y + 1, jumpIDBackground.Width - 8, jumpIDBackground.Height), skipToIDString, 4);
            // An empty field disables Go to ID without logging an error.
            if (skipToIDString.Length == 0)
            {
                jump.Enabled = false;
                return;
            }
            int rawValue;
            try
            {
                // int.Parse throws on text such as "12a", and the catch handles that; the error
                // logs again on every OnGUI call while the text stays invalid.
                rawValue = int.Parse(skipToIDString);
            }
            catch (System.Exception e)
            {
                Debug.LogError("Invalid BackgroundDef ID given!");
                jump.Enabled = false;
                return;
            }
            // An ID that parses but is not in loadIndexFromID also disables the jump button.
            if (loadIndexFromID.ContainsKey(rawValue) == false)
            {
                Debug.LogError("Invalid BackgroundDef ID given!");
                jump.Enabled = false;
                return;
            }
            rawValue = loadIndexFromID[rawValue];
            // The button is enabled only when the mapped index is a valid position in defs.
            jump.Enabled = (rawValue >= 0 && rawValue < defs.Count);
        }

        private void NextClicked()
        {
            // At the last background Next does nothing, so the index does not wrap around.
            if (loadIndex >= defs.Count - 1)
            {
                return;
            }
            loadIndex++;
            LoadBackground();
        }

        private void BackClicked()
        {
            // At index 0 Back does nothing.
            if (loadIndex < 1)
            {
                return;
            }
            loadIndex--;
            LoadBackground();
        }

        private void JumpClicked()
        {
            // The input is parsed again here, independently of OnGUI, so a click still checks the
            // current text.
            int rawValue;
            try
            {
                rawValue = int.Parse(skipToIDString);
            }
            catch (System.Exception e)
            {
                Debug.LogError("Invalid BackgroundDef ID given!");
                return;
            }
            int jumpIndex = -1;
            if (loadIndexFromID.ContainsKey(rawValue))
            {
                jumpIndex = loadIndexFromID[rawValue];
            }
            else
            {
                Debug.LogError("Invalid BackgroundDef ID given!");
                return;
            }
            // The mapped index is bounds-checked against defs before it is used.
            if (jumpIndex < 0 || jumpIndex >= defs.Count)
            {
                return;
            }
            loadIndex = jumpIndex;
            // Clearing currDef makes LoadBackground call InitBackground again, even when the
            // target is the def already shown.
            currDef = null;
            LoadBackground();
        }

        public void Init()
        {
            // Disables game hotkeys so the arrow keys handled in Update only drive this tester.
            CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController.HotkeyManager.Enabled = false;
            var gameController = CrusadersGame.User.UserData.Instance.ActiveCampaignData.GameController;
            if (gameController !=null)
            {
                gameController.Pause(true);
            }
            // Registers OnGUI with GUIManager so the ID text field is drawn each GUI pass.
            GUIManager.Instance.Add(this, OnGUI);
            defs = CrusadersGameDataSet.Instance.BackgroundDefines;
            int i = 0;
            namesFromGraphics.Clear();
            // i follows each def's position in defs; for a repeated ID or near graphic ID, the
            // first entry wins.
            foreach (var def in defs)
            {
                var graphicDef = GraphicFactory.Instance.GetGraphicDefByID(def.NearGraphicID);
                if (namesFromGraphics.ContainsKey(def.NearGraphicID) == false)
                {
                    namesFromGraphics.Add(def.NearGraphicID, graphicDef.Name);
                }
                if (loadIndexFromID.ContainsKey(def.ID)==false)
                {
                    loadIndexFromID.Add(def.ID, i);
                }
                ++i;
            }

            loadIndex = 0;
            // Clearing currDef forces the first LoadBackground to initialise the background.
            currDef = null;
            LoadBackground();
        }

        private void LoadBackground()
        {
            // Reference comparison: the background is rebuilt only when the def at loadIndex
            // differs from the one already loaded.
            if (currDef != defs[loadIndex])
            {
                currDef = defs[loadIndex];
                background.InitBackground(currDef);
            }

            // The counter is 1-based; index 0 of 12 defs shows "1/12".
            indexerText.SetText((loadIndex + 1) + "/" + defs.Count, "Tiamat36", "left", 1f);
            // Values are built in the same row order as the titles text from the constructor, so
            // each value lines up with its label.
            string strText = string.Empty +
                currDef.ID +
                "\n" + currDef.NearGraphicID +
                "\n" + ((namesFromGraphics.ContainsKey(currDef.NearGraphicID) ? namesFromGraphics[currDef.NearGraphicID] : "unknown")) +
                "\n" + currDef.IsFixed;
            descsText.SetText(strText, textFont, "left", 1f);
            // Layout also resets background.X, so any drag offset is discarded on every load.
            Layout();
        }

        public void Layout()
        {
            indexerText.X = 30;
            indexerText.Y = 30;

            // With a 1920×1080 screen and 120 px of title text, the titles sit at X 640 and Y
            // (1080 - 120) / 3 = 320.
            titlesText.X = width / 3;
            titlesText.Y = (height - titlesText.TextHeight) / 3f;
            // Values start 8 px to the right of the widest title line.
            descsText.X = titlesText.X + titlesText.TextWidth + 8f;
            descsText.Y = titlesText.Y;

            back.X = titlesText.X;
            back.Y = titlesText.Y + titlesText.TextHeight + 15;

            // Next sits directly to the right of Back, with no gap.
            next.X = back.X + back.Width;
            next.Y = back.Y;

            jump.X = back.X;
            jump.Y = back.Y + back.Height + 20;
            // The ID box is centred under the jump button, 1 px below it.
            jumpIDBackground.X = jump.X + (jump.Width - jumpIDBackground.Width) / 2f;
            jumpIDBackground.Y = jump.Y + jump.Height + 1f;

            // With a 1920-wide screen this gives -959 + 2 / 2 = -958.
            background.X = (-959 + (width - background_width) / 2);
            background.Y = 0;
            startDragPos = (int)background.X;
        }

        public void Update(float timeElapsed)
        {
            // Arrow keys use the same bounds checks as the buttons; if both keys go down in one
            // frame, Right wins.
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                NextClicked();
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                BackClicked();
            }
        }
    }
}
