/*
 * Builds and drives the campaign map view. ShowMap loads a background graphic and a locations
 * graphic into a pan/zoom container. Once the locations graphic is loaded, LocationsChanged sorts
 * its children by name into path drawables and pooled location indicators, shows only what the
 * current campaign lists as visible, and centers the camera. RevealUnlocks fills a queue of
 * messages, paths, locations and adventures that ShowNextUnlock consumes one entry per step, with
 * each finished reveal calling ShowNextUnlock again. When an entry belongs to another map or
 * campaign, the parent dialog switches maps first and LocationsChanged resumes the queue. Clicking
 * a location opens its adventures dialog and disables the map until that dialog closes.
 */
using UnityEngine;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityGameEngine.Display;
using System;
using System.Linq;
using CrusadersGame.Dialogs.CampaignMap;
using UnityGameEngine;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.CampaignMap
{
    /** A display of the campaign map, and data about the player's map */
    public class CampaignMapDisplay : Drawable
    {
        /// <summary>
        /// Forwarded from the location adventures dialog through NewObjectiveStarted.
        /// </summary>
        public System.Action OnNewObjectiveStarted;
        /// <summary>
        /// Invoked by BackgroundChanged once the background graphic is ready.
        /// </summary>
        public System.Action CampaignMapGraphicLoaded;
        /// <summary>
        /// Invoked last in LocationsChanged, after indicators, visibility and camera target are set
        /// up.
        /// </summary>
        public System.Action OnLocationsLoaded;

        /// <summary>
        /// Nesting is mapContainer &gt; mapHolder &gt; (mapBackground, mapLocations); mapHolder
        /// becomes the container's contents only in BackgroundChanged.
        /// </summary>
        PanZoomContainer mapContainer = new PanZoomContainer();
        Drawable mapHolder = new Drawable();
        Drawable mapLocations = new Drawable();
        Drawable mapBackground = new Drawable();

        /// <summary>
        /// Keyed by child names containing "path_" in the locations graphic, rebuilt on every
        /// locations load.
        /// </summary>
        public Dictionary<string, UnityGameEngine.Display.Drawable> PathsByName = new Dictionary<string, UnityGameEngine.Display.Drawable>();
        public Dictionary<string, LocationIndicator> LocationsByName = new Dictionary<string, LocationIndicator>();
        /// <summary>
        /// Holds only locations that are both visible in the campaign and have an indicator on the
        /// current map; LocationClicked ignores any name not in here.
        /// </summary>
        public Dictionary<string, LocationDef> LocationDefsByName = new Dictionary<string, LocationDef>();

        /// <summary>
        /// Indicators are taken from the pool per location child and returned in LocationsChanged
        /// before the next map is built; activeIndicators tracks which ones are out.
        /// </summary>
        ObjectPool<LocationIndicator> indicators = new ObjectPool<LocationIndicator>();
        List<LocationIndicator> activeIndicators = new List<LocationIndicator>();

        CampaignMapDialog parentDialog;


        /// <summary>
        /// True while the reveal queue is being worked through, so that a map switch requested by
        /// ShowNextUnlock resumes the queue once the new locations graphic loads.
        /// </summary>
        bool doingUnlocks;

        /// <summary>
        /// Background children whose names contain "labels", in the order returned, which
        /// ZoomChanged uses as zoom thresholds.
        /// </summary>
        List<Drawable> map_labels;

        /// <summary>
        /// Used as a FIFO: entries are appended by RevealUnlocks and taken from index 0.
        /// </summary>
        List<UnlockInfo> RevealQueue = new List<UnlockInfo>();


        /// <summary>
        /// Both are filled only when GameSettings.IsConsole is true.
        /// </summary>
        List<IGamepadElement> elements = new List<IGamepadElement>();
        IGamepadElement defaultElement;

        /// <summary>
        /// parentDialog.CampaignSelector must already exist here because it is registered as a
        /// mouse blocker of the container.
        /// </summary>
        public CampaignMapDisplay(CampaignMapDialog parentDialog) : base()
        {
            this.parentDialog = parentDialog;
            mapBackground.OnGraphicReady += BackgroundChanged;
            addChild(mapContainer);

            mapContainer.MouseBlockers.Add(parentDialog.CampaignSelector);

            mapContainer.MaskLayer = 6;
            mapContainer.OnZoomChanged = ZoomChanged;

        }

        public PanZoomContainer MapContainer { get { return mapContainer; } }

        public CampaignMapDialog ParentDialog { get { return parentDialog; } }

        /// <summary>
        /// Runs when the locations graphic has loaded; it removes itself from OnGraphicLoaded so
        /// repeated ShowMap calls don't stack handlers.
        /// </summary>
        private void LocationsChanged(Drawable mapLocations)
        {
            PathsByName.Clear();
            LocationsByName.Clear();
            if (GameSettings.IsConsole) elements.Clear();
            mapLocations.OnGraphicLoaded -= this.LocationsChanged;

            this.HideMapFutureUnlocks();

            // Indicators from the previous map are detached and pooled before new ones are built,
            // so the pool is reused across map switches.
            activeIndicators.ForEach(i =>
            {
                i.RemoveFromParent();
                indicators.ReturnObject(i);
            });

            activeIndicators.Clear();

            for (int i = 0; i < mapLocations.NumChildren; i++)
            {
                var child = mapLocations.getChildAt(i);
                // IndexOf matches the prefix anywhere in the name, and a name matching both goes
                // to paths; duplicate names make Dictionary.Add throw.
                if (child.name.IndexOf("path_") != -1)
                {
                    PathsByName.Add(child.name, child);
                }
                else if (child.name.IndexOf("location_") != -1)
                {
                    // Location child is not visible by default. This will instantiate a new location indicator
                    // from the pool, which will be shown based on the user's Campaign Location ID list
                    var newInd = indicators.GetNextObject();
                    newInd.Init(child);
                    newInd.OnClicked = LocationClicked;
                    LocationsByName.Add(child.name, newInd);
                    activeIndicators.Add(newInd);
                }
            }

            // The order matters: visibility must be set before the camera is centered and before a
            // pending reveal animates a location or path.
            ShowAvailableCampaignLocations();

            TargetHighestCampaignLocation();

            // Resumes a reveal queue that paused to switch to this map.
            if (doingUnlocks) ShowNextUnlock();

            if (GameSettings.IsConsole)
            {
                GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
            }

            OnLocationsLoaded?.Invoke();
        }

        /// <summary>
        /// Clicks are ignored while the parent dialog is waiting.
        /// </summary>
        private void LocationClicked(string name)
        {
            if(parentDialog.Waiting)
            {
                return;
            }
            if (LocationDefsByName.ContainsKey(name))
            {
                LocationDef def = LocationDefsByName[name];
                ShowAdventuresAtLocation(def);
            }
        }

        /// <summary>
        /// Lists adventures at the location that are either available or locked in this campaign,
        /// then blocks scrolling and panning until LocationAdventuresDialogClosed re-enables them.
        /// </summary>
        private void ShowAdventuresAtLocation(LocationDef location)
        {
            var allAdventures = campaignDef.GetAdventuresAtLocation(location.ID);
            var avAdventures = new List<AdventureDef>();

            for (int i = 0; i < allAdventures.Count; i++)
            {
                if (campaignDef.AvailableAdventureIDs.Contains(allAdventures[i].ID) || campaignDef.LockedAdventures.Contains(allAdventures[i].ID))
                {
                    avAdventures.Add(allAdventures[i]);
                }
            }

            mapContainer.ScrollWheelEnabled = false;
            LocationAdventuresDialog dialog = (LocationAdventuresDialog) GameDialogs.Instance.ShowLocationAdventuresDialog(parentDialog, location, avAdventures, objectiveHandler, parentDialog.TutorialState != null, LocationAdventuresDialogClosed);
            dialog.OnNewObjectiveStarted = NewObjectiveStarted;
            mapContainer.Enabled = false;
        }

        /// <summary>
        /// Queues entries in a fixed order: campaign messages, then paths, then locations, then
        /// adventures. For example, one unlocked campaign and one path give [message, path], so the
        /// path fades in after the message is confirmed. Paths and locations are hidden now so
        /// their reveal is visible.
        /// </summary>
        public void RevealUnlocks(ResetDetailsData resetDetails)
        {
            foreach (int campaign in resetDetails.CampaignsUnlocked)
            {
                CampaignDef def = CrusadersGameDataSet.Instance.GetCampaignDefByID(campaign);
                RevealQueue.Add(new UnlockInfo("message", "Unlocked New Campaign:" + def.Name));
            }

            foreach (string path in resetDetails.PathsUnlocked)
            {
                RevealQueue.Add(new UnlockInfo("path", path));
                //make sure path isn't visible before we reveal it
                if (PathsByName.ContainsKey(path))
                {
                    PathsByName[path].Visible = false;
                }
            }

            foreach (int location in resetDetails.LocationsUnlocked)
            {
                LocationDef def = CrusadersGameDataSet.Instance.GetLocationDefByID(location);

                RevealQueue.Add(new UnlockInfo("location", def.MapLocationName));
                //make sure location isn't visible before we reveal it
                if (LocationsByName.ContainsKey(def.MapLocationName))
                {
                    LocationsByName[def.MapLocationName].Hide();
                }
            }

            foreach (int adventure in resetDetails.AdventuresUnlocked)
            {
                AdventureDef def = CrusadersGameDataSet.Instance.GetAdventureDefByID(adventure);
                RevealQueue.Add(new UnlockInfo("adventure", "Unlocked New Adventure:" + def.Name, def));
            }


            HideMapFutureUnlocks();

            ShowNextUnlock();

        }

        /// <summary>
        /// Keeps indicators for locations that are still queued hidden, so they appear only through
        /// RevealLocation.
        /// </summary>
        private void HideMapFutureUnlocks()
        {
            foreach (var info in RevealQueue)
            {
                if (info.Type == "location" && LocationsByName.ContainsKey(info.Value))
                {
                    LocationsByName[info.Value].Hide();
                }
            }
        }

        /// <summary>
        /// If the front entry needs another map or campaign, it stays queued and the parent is
        /// asked to show that map; otherwise it is removed and dispatched. Every branch continues
        /// by calling ShowNextUnlock from a callback, so the queue drains one step at a time. Once
        /// it is empty, reset details are marked seen and the parent is told the reveals are done.
        /// </summary>
        public void ShowNextUnlock()
        {
            if (RevealQueue.Count > 0)
            {
                doingUnlocks = true;
                UnlockInfo unlock = RevealQueue[0];
                RefPair<MapDef, CampaignDef> neededMap = unlock.GetNeededMapDef(this);
                // Message and adventure entries return null, so they run on whatever map is shown.
                if (neededMap != null && (neededMap.First.ID != currentMap.ID || neededMap.Second.ID != campaignDef.ID))
                {
                    parentDialog.ShowCampaignMap(neededMap.Second, neededMap.First);
                }
                else
                {
                    RevealQueue.RemoveAt(0);
                    switch (unlock.Type)
                    {
                        case "message":
                            // Twitch Plays mode auto-confirms after 5 seconds; otherwise no timer
                            // is passed.
                            float? autoCloseSeconds = GameSettings.IsTwitchPlays ? 5f : (float?)null;
                            if (GameSettings.IsConsole)
                            {
                                // Dialog entries release the console controls lock, while location
                                // and path reveals add it during their camera animation.
                                GamepadManager.Instance.RemoveControlsLock();
                            }
                            GameDialogs.Instance.ShowGenericConfirmationDialog(unlock.Value, string.Empty, yesText: "Ok", autoConfirmTimer: autoCloseSeconds, confirmCallback: ShowNextUnlock);
                            break;
                        case "adventure":
                            if (GameSettings.IsConsole)
                            {
                                GamepadManager.Instance.RemoveControlsLock();
                            }
                            GameDialogs.Instance.ShowNewAdventureNotification((AdventureDef)unlock.Data, () => { ShowNextUnlock(); });
                            break;
                        case "location":
                            if (GameSettings.IsConsole)
                            {
                                GamepadManager.Instance.AddControlsLock();
                            }
                            RevealLocation(unlock.Value);
                            break;
                        case "path":
                            if (GameSettings.IsConsole)
                            {
                                GamepadManager.Instance.AddControlsLock();
                            }
                            RevealPath(unlock.Value);
                            break;
                        // An unrecognised type ends the sequence by marking reset details seen and
                        // notifying the parent.
                        default:
                            ServerRequests.Instance.SetResetDetailsSeen(null);
                            parentDialog.RevealsDone();
                            break;
                    }
                }
            }
            else
            {
                doingUnlocks = false;
                ServerRequests.Instance.SetResetDetailsSeen(null);
                parentDialog.RevealsDone();
            }
        }
        /// <summary>
        /// Type is one of "message", "path", "location" or "adventure"; Value is the display text
        /// or map element name; Data carries the AdventureDef for adventure entries.
        /// </summary>
        public class UnlockInfo
        {
            public string Type;
            public string Value;
            public object Data;
            public UnlockInfo(string type, string value = "", object data = null)
            {
                Type = type;
                Value = value;
                Data = data;
            }

            /// <summary>
            /// Finds the map and campaign that must be shown for this entry. The current campaign
            /// is kept when it lists the element as visible; otherwise the first user campaign that
            /// lists it is used, falling back to the current one. Unknown names and other types
            /// return null.
            /// </summary>
            public RefPair<MapDef, CampaignDef> GetNeededMapDef(CampaignMapDisplay mapDisplay)
            {
                if (Type == "location")
                {
                    LocationDef def = CrusadersGameDataSet.Instance.LocationDefines.FirstOrDefault(locDef => locDef.MapLocationName == Value);
                    if (def == null) return null;
                    CampaignDef curDef = mapDisplay.CampaignDef;

                    if (!mapDisplay.CampaignDef.VisibleLocationIDs.Contains(def.ID))
                    {
                        //This location is not in our current campaign, is it in any other campaign?
                        CampaignDef foundCampaign = mapDisplay.ParentDialog.UserCampaignDefs.FirstOrDefault(c => c.VisibleLocationIDs.Contains(def.ID));
                        if (foundCampaign != null)
                        {
                            curDef = foundCampaign;
                        }
                    }
                    return new RefPair<MapDef, CampaignDef>(def.MapDef, curDef);
                }
                else if (Type == "path")
                {
                    // A path's map is the first MapDef whose PathsOnMap contains the name.
                    MapDef def = CrusadersGameDataSet.Instance.MapDefines.FirstOrDefault(m => m.PathsOnMap.Contains(Value));
                    if (def == null) return null;
                    CampaignDef curDef = mapDisplay.CampaignDef;

                    if (!mapDisplay.CampaignDef.VisiblePathIDs.Contains(Value))
                    {
                        //This path is not in our current campaign, is it in any other campaign?
                        CampaignDef foundCampaign = mapDisplay.ParentDialog.UserCampaignDefs.FirstOrDefault(c => c.VisiblePathIDs.Contains(Value));
                        if (foundCampaign != null)
                        {
                            curDef = foundCampaign;
                        }
                    }
                    return new RefPair<MapDef, CampaignDef>(def, curDef);
                }
                return null;
            }
        }

        //Returns location indicator or null if no location is found
        public LocationIndicator CenterOnLocation(string mapLocationName)
        {
            LocationIndicator loc = LocationsByName.ContainsKey(mapLocationName) ? LocationsByName[mapLocationName] : null;
            if (loc != null)
            {
                mapContainer.CenterCameraOnPosition(loc.X, loc.Y);
            }
            return loc;
        }

        /// <summary>
        /// Centers the camera, then the indicator's Reveal continues the queue when done. A name
        /// missing on this map skips straight to the next entry so the queue never stalls.
        /// </summary>
        public void RevealLocation(string locationName)
        {
            if (LocationsByName.ContainsKey(locationName))
            {
                LocationIndicator loc = LocationsByName[locationName];
                mapContainer.CenterCameraOnPosition(loc.X, loc.Y);
                loc.Reveal(ShowNextUnlock);
            }
            else
            {
                this.ShowNextUnlock();
            }
        }

        /// <summary>
        /// Centers on the middle of the path's bounds offset by its position. For example, X=100,
        /// xMin=-20, width=40 gives 100-20+20=100. It then fades alpha from 0 to 1, and the tween's
        /// OnFinish continues the queue.
        /// </summary>
        public void RevealPath(string pathName)
        {
            if (!PathsByName.ContainsKey(pathName))
            {
                this.ShowNextUnlock();
                return;
            }
            Drawable path = PathsByName[pathName];
            Rect bounds = path.GetBounds();
            float pathCenterX = path.X + bounds.xMin + bounds.width / 2;
            float pathCenterY = path.Y + bounds.yMin + bounds.height / 2;
            mapContainer.CenterCameraOnPosition(pathCenterX, pathCenterY);
            path.Alpha = 0;
            path.Visible = true;
            var tween = new SimpleTween(a => { path.Alpha = a; }, SimpleTween.QuadEaseIn, 0, 1, 3);
            tween.OnFinish = () => { this.ShowNextUnlock(); };

        }

        private void LocationAdventuresDialogClosed()
        {
            mapContainer.Enabled = true;
            mapContainer.ScrollWheelEnabled = true;
        }

        private void NewObjectiveStarted()
        {
            OnNewObjectiveStarted?.Invoke();
        }

        /** If there are available campaign locations, this will set all locations to off, then set the available ones to show current objectives */
        public void ShowAvailableCampaignLocations()
        {
            // Everything is hidden first, so only IDs the campaign lists end up shown.
            foreach (var path in PathsByName)
            {
                path.Value.Visible = false;
            }

            foreach (var loc in LocationsByName)
            {
                loc.Value.Hide();
            }

            // A new dictionary replaces the old one, so clicks only resolve for locations shown by
            // this call.
            LocationDefsByName = new Dictionary<string, LocationDef>();

            for (int i = 0; i < campaignDef.VisibleLocationIDs.Count; i++)
            {
                LocationDef locDef = CrusadersGameDataSet.Instance.GetLocationDefByID(campaignDef.VisibleLocationIDs[i]);
                // Visible location IDs with no indicator on the current map are skipped.
                if (LocationsByName.ContainsKey(locDef.MapLocationName))
                {
                    LocationsByName[locDef.MapLocationName].Show(campaignDef.GetAdventuresAtLocation(locDef.ID), campaignDef);
                    LocationDefsByName.Add(locDef.MapLocationName, locDef);
                    if (GameSettings.IsConsole)
                    {
                        elements.Add(LocationsByName[locDef.MapLocationName]);
                    }
                }
            }

            for (int i = 0; i < campaignDef.VisiblePathIDs.Count; i++)
            {
                if (PathsByName.ContainsKey(campaignDef.VisiblePathIDs[i]))
                {
                    PathsByName[campaignDef.VisiblePathIDs[i]].Visible = true;
                }
            }
        }

        /** Targets the highest - numbered location so that the user can see where they upgraded to. */
        public void TargetHighestCampaignLocation()
        {
            // Picks the visible location on the current map with the largest ID. For example, IDs
            // 3, 7 and 5 give 7. Unknown IDs are dropped by the null filter.
            LocationDef highestLoc = campaignDef.VisibleLocationIDs.Select(id => CrusadersGameDataSet.Instance.GetLocationDefByID(id)).Where(d => d != null).Where(d => d.MapDef == currentMap).OrderBy(d => d.ID).LastOrDefault();
            if (highestLoc != null && LocationsByName.ContainsKey(highestLoc.MapLocationName))
            {
                mapContainer.CenterCameraOnPosition(LocationsByName[highestLoc.MapLocationName].X, LocationsByName[highestLoc.MapLocationName].Y);
                if (GameSettings.IsConsole)
                {
                    // On console this indicator becomes the element the gamepad starts on.
                    defaultElement = LocationsByName[highestLoc.MapLocationName];
                }
            }
        }

        /// <summary>
        /// Runs when the background graphic is ready; it collects the label layers and only then
        /// puts mapHolder into the container.
        /// </summary>
        private void BackgroundChanged(Drawable obj)
        {
            map_labels = mapBackground.childrenByPartialName("labels");
            mapContainer.SetContents(mapHolder);
            CampaignMapGraphicLoaded?.Invoke();
        }

        /// <summary>
        /// Label i turns visible once zoom exceeds 0.5 + 0.25·i. For example, zoom 0.8 shows labels
        /// 0 and 1 (thresholds 0.5 and 0.75) but not label 2 (threshold 1.0). Labels are only ever
        /// switched on here.
        /// </summary>
        private void ZoomChanged(float zoom)
        {
            if (map_labels == null) return;
            float zoom_delta = 0.5f;
            for (int i = 0; i < map_labels.Count; i++)
            {
                if (zoom > zoom_delta)
                    map_labels[i].Visible = true;
                zoom_delta += 0.25f;
            }
        }

        CrusadersGame.User.UserObjectiveHandler objectiveHandler;
        /// <summary>
        /// The stored handler is passed to each location adventures dialog, so this should be
        /// called before a location can be clicked.
        /// </summary>
        public void Init(UserObjectiveHandler objectiveHandler)
        {
            this.objectiveHandler = objectiveHandler;
        }

        CampaignDef campaignDef;
        public CampaignDef CampaignDef { get { return campaignDef; } }
        MapDef currentMap;

        /// <summary>
        /// Stores the campaign and map that ShowAvailableCampaignLocations and
        /// TargetHighestCampaignLocation read, clears both layers, and loads their graphics.
        /// </summary>
        public void ShowMap(CampaignDef campaignDef, MapDef map)
        {
            this.campaignDef = campaignDef;
            currentMap = map;


            mapHolder.addChild(mapBackground);
            mapHolder.addChild(mapLocations);
            mapLocations.ClearSprite();
            mapLocations.RemoveAllChildren();
            mapLocations.LoadFromGraphicID(map.LocationGraphicId);
            mapBackground.ClearSprite();
            mapBackground.RemoveAllChildren();
            mapBackground.LoadFromGraphicID(map.MapGraphicId);

            // If the locations graphic is already loaded, it is processed at once; otherwise
            // processing waits for OnGraphicLoaded.
            if (mapLocations.Loaded)
            {
                LocationsChanged(mapLocations);
            }
            else
            {
                mapLocations.OnGraphicLoaded += this.LocationsChanged;
            }
        }


        int layoutWidth, layoutHeight;
        public void Layout(int width, int height)
        {
            layoutWidth = width;
            layoutHeight = height;

            // Only the container is resized.
            mapContainer.SetSize(width, height);
        }

        public void Update(float timeElapsed)
        {
            mapContainer.Update(timeElapsed);
        }

        public IGamepadElement[] GetAllGamepadElements()
        {
            // Returns a copy, so callers cannot change the internal list.
            return elements.ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            return defaultElement;
        }
    }
}
