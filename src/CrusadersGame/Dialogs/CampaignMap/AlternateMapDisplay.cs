/*
 * Shows a fixed-size panel that previews one of a campaign's maps: a title with the map name, a
 * minimap graphic, a one-based counter, a row of adventure indicators and a go button. Init builds
 * the map list from the campaign, adds the active map if it is missing, and points the preview at
 * the entry after the active map. Clicking go reports the previewed map through GotoNewMap and
 * advances the preview to the next map, wrapping around. UpdateDisplay refreshes the text, graphic
 * and indicators for the current index, and Layout positions the fixed pieces once from Init.
 */
using CrusadersGame.Defs;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.CampaignMap {
    public class AlternateMapDisplay : Drawable {
        public const int FixedWidth = 276;
        public const int FixedHeight = 209;
        public const int FixedTitleHeight = 36;

        private Drawable bgTop = new Drawable("CampaignMap_AlternateMapContainer_Top");
        private Drawable bgBottom = new Drawable("CampaignMap_AlternateMapContainer_Bottom");
        private CampaignDef currentDef;
        private UniformScaledGraphic map = new UniformScaledGraphic();
        private DrawableButton goButton = new DrawableButton("Button_SimpleGreen", string.Empty);
        private Drawable goButtonIcon = new Drawable("Icon_SmallGoArrow_Green");
        private Drawable nameText = new Drawable();

        /// <summary>
        /// Index into availableMaps of the map being previewed; Init overwrites this starting
        /// value.
        /// </summary>
        private int currentMapIndex = 1;
        private List<MapDef> availableMaps;

        /// <summary>
        /// Invoked with the campaign and the previewed map when the go button is clicked.
        /// </summary>
        public Action<CampaignDef, MapDef> GotoNewMap;

        private Drawable noticeBox = new Drawable("Icon_NumberNotificationBox");
        private DropShadowText noticeBoxCounter = new DropShadowText();
        /// <summary>
        /// Unscaled height of the notice box, captured before any scaling so Layout can compute a
        /// scale that fits the title bar.
        /// </summary>
        float NoticeBoxOrigHeight;

        private ObjectPool<Drawable, string> adventureIndicatorPool = new ObjectPool<Drawable, string>();
        private List<Drawable> adventureIndicators = new List<Drawable>();
        private CampaignMapDialog parentDialog;

        public AlternateMapDisplay() : base() {
            this.bgTop.NineRect = Drawable.DefaultNineRect;
            this.bgBottom.NineRect = Drawable.DefaultNineRect;

            this.goButton.SetWidth(40);
            this.goButton.SetHeight(40);
            this.goButton.addChild(this.goButtonIcon);
            // Centres the icon inside the 40 by 40 button.
            this.goButtonIcon.X = (this.goButton.Width - this.goButtonIcon.Width) / 2;
            this.goButtonIcon.Y = (this.goButton.Height - this.goButtonIcon.Height) / 2;
            // Lets clicks on the icon fall through to the button underneath.
            this.goButtonIcon.MouseEnabled = false;

            this.noticeBox.Tint = Color.red;
            NoticeBoxOrigHeight = (float)noticeBox.Height;

            this.goButton.OnClick = this.OnGoClicked;

            this.addChild(this.bgTop);
            this.addChild(this.bgBottom);
            this.addChild(this.nameText);
            this.addChild(this.map);
            this.addChild(this.goButton);
        }

        private void OnGoClicked() {

            // Ignores clicks before Init has supplied a dialog, or while that dialog is waiting.
            if(parentDialog == null || parentDialog.Waiting) {
                return;
            }

            // The map is read before the index advances, so the callback receives the map that was
            // shown; with 3 maps and index 2, map 2 is sent and the index wraps to 0.
            MapDef def = availableMaps[this.currentMapIndex];
            this.currentMapIndex = (this.currentMapIndex + 1) % this.availableMaps.Count;

            this.UpdateDisplay();

            if (this.GotoNewMap != null) {
                this.GotoNewMap(this.currentDef, def);
            }
        }

        public void Init(CampaignDef def, CampaignMapDialog parentDialog, MapDef activeMap) {
            this.currentDef = def;
            this.parentDialog = parentDialog;
            int startIndex = 0;

            this.availableMaps = def.GetAvailableMaps();

            // Appending the active map guarantees that IndexOf below can find it.
            if(activeMap != null && !availableMaps.Contains(activeMap)) {
                availableMaps.Add(activeMap);
            }
           
            if(activeMap != null) {
                // Math.Max turns an IndexOf result of -1 into 0.
                startIndex = Math.Max(0, availableMaps.IndexOf(activeMap));
            }

            // The preview starts one past the active map; with a single map, (0+1)%1 = 0, so the
            // active map itself is shown.
            this.currentMapIndex = (startIndex+1) % this.availableMaps.Count();

            this.UpdateDisplay();
            this.Layout();
        }

        private void UpdateDisplay() {
            this.nameText.TextAreaWidth = FixedWidth;
            this.nameText.SetText(this.availableMaps[this.currentMapIndex].Name, "Tiamat22", "center", 1.0f);
            // The counter shows the one-based position, so index 0 displays as 1.
            noticeBoxCounter.SetText((currentMapIndex + 1) + "", "Tiamat18", "left");

            this.map.SetGraphicByID(this.availableMaps[this.currentMapIndex].MinimapGraphicId);

            List<AdventureDef> adventures = currentDef.GetAdventures();
            // Keeps adventures that are not completed and not free play, that are listed as
            // available or locked in the campaign, and whose known location lies on the previewed
            // map.
            List<AdventureDef> available = adventures.Where((def) => {
                if (def.PreviouslyCompleted) {
                    return false;
                }
                if (def.IsFreePlay) {
                    return false;
                }
                if (!currentDef.AvailableAdventureIDs.Contains(def.ID) && !currentDef.LockedAdventures.Contains(def.ID)) {
                    return false;
                }
                LocationDef location = CrusadersGameDataSet.Instance.GetLocationDefByID(def.LocationID);
                if(location == null) {
                    return false;
                }
                if (location.MapDef.ID != availableMaps[this.currentMapIndex].ID) {
                    return false;
                }

                return true;
            }).ToList();

            // Indicators from the previous refresh are detached and returned to the pool before
            // the row is rebuilt.
            foreach(var drawable in adventureIndicators) {
                drawable.RemoveFromParent();
                adventureIndicatorPool.ReturnObject(drawable);
            }
            adventureIndicators.Clear();

            // Sorts by location descending, then by ID descending; (loc 2, id 5), (loc 2, id 7),
            // (loc 1, id 3) become id 7, id 5, id 3.
            available.Sort((a, b) => {
                if(a.LocationID == b.LocationID) {
                    return b.ID - a.ID;
                }
                return b.LocationID - a.LocationID;
            });
            // Indicators form one row at y 220, each placed the first indicator's width plus 4
            // pixels to the right of the previous one.
            float curX = 15;
            float curY = 220;
            foreach (var def in available) {
                var newIndicator = adventureIndicatorPool.GetNextObject("AdventureIndicator6");
                newIndicator.X = curX;
                newIndicator.Y = curY;

                // Frame 0 marks locked adventures or those failing their requirements; otherwise
                // the frame is difficulty plus one, so difficulty 0 uses frame 1.
                int idx = def.Locked ? 0 : (int)def.Difficulty + 1;
                idx = def.CheckRequirements() ? idx : 0;

                newIndicator.SetSequence(1, idx, true);
                
                adventureIndicators.Add(newIndicator);
                this.addChild(newIndicator);
                curX += adventureIndicators[0].Width + 4;
            }
        }

        private void Layout() {
            this.bgTop.Width = FixedWidth;
            this.bgTop.Height = FixedTitleHeight;

            this.bgBottom.Width = FixedWidth;
            this.bgBottom.Height = FixedHeight;
            // The body sits directly under the title bar, giving a total height of 36 + 209 = 245.
            this.bgBottom.Y = this.bgTop.Height;
            
            int pad = 6;
            int availableWidth = (int)this.bgBottom.Width - pad*2;
            // The minimap fills the body width less 6 pixels per side at a 4:3 ratio: 264 by 198.
            this.map.SetSize(availableWidth, availableWidth*3/4);
            this.map.X = this.bgBottom.X + pad;
            this.map.Y = this.bgBottom.Y + pad-2;

            this.nameText.X = 0;
            this.nameText.Y = (this.bgTop.Height - this.nameText.TextHeight)/2;

            int noticeBoxPad = 7;
            // Scales the box to 36 - 14 = 22 pixels tall, leaving 7 pixels above and below it in
            // the title bar.
            this.noticeBox.ScaleX = this.noticeBox.ScaleY = (this.bgTop.Height - noticeBoxPad*2) / NoticeBoxOrigHeight;
            this.noticeBox.X = FixedWidth - this.noticeBox.Width - noticeBoxPad;
            this.noticeBox.Y = (this.bgTop.Height - this.noticeBox.Height) / 2;
            // Starts from the horizontally centred position, then adds a fixed fraction of the box
            // width and subtracts half the text width.
            this.noticeBoxCounter.X = noticeBox.X + ((noticeBox.Width - noticeBoxCounter.TextWidth) / 2) + noticeBox.Width* 0.2105f - noticeBoxCounter.TextWidth/2;
            this.noticeBoxCounter.Y = noticeBox.Y + ((noticeBox.Height - noticeBoxCounter.TextHeight) / 2);

            this.goButton.X = FixedWidth - this.goButton.Width - 6;
            // Places the button in the body's bottom-right corner, inset 6 pixels on both sides.
            this.goButton.Y = this.bgBottom.Y + this.bgBottom.Height - this.goButton.Height - 6;
        }
    }
}
