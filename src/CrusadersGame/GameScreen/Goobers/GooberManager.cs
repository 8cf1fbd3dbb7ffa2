/*
 * Spawns, moves, picks up and pools the collectible goobers (gold, gems, quest items, event
 * tokens, chests, buffs and loot sacks) on the play area. Each Add/Drop method builds a
 * Goober.GooberData with its graphics, target and payload. It then takes a goober from the pool
 * through GetNextGoober, which also records it in activeGoobers and hides the oldest ones past a
 * cap. Update moves every active goober each frame and triggers pickups from mouse movement or
 * from the formation's position. When a goober finishes, GooberComplete executes its payload (or
 * spawns its child goobers), unhides one hidden goober and returns it to the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.User;
using Corale.Colore.Razer.Mouse;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Goobers
{
    public class GooberManager
    {
        /// <summary>
        /// Layer handed to every goober in Init, as opposed to gooberFlyLayer which is passed
        /// alongside it.
        /// </summary>
        private Drawable gooberLayer;
        private Drawable gooberFlyLayer;
        /// <summary>
        /// Goobers taken from the pool and not yet completed or cleared; their order matters, since
        /// the lowest indices are the ones hidden past the on-screen cap.
        /// </summary>
        private List<Goober> activeGoobers = new List<Goober>();
        private ObjectPool<Goober> goobers = new ObjectPool<Goober>();
        private CrusadersGameController gameController;
        /// <summary>
        /// Position in goldSounds of the last gold pickup sound; -1 means the next gold pickup
        /// starts the sequence again.
        /// </summary>
        private int goldIndex = -1;
        private int[] goldSounds = {119, 121, 123, 125, 126};
        /// <summary>
        /// Mouse position from the previous Update, in play-area units, used to tell whether the
        /// mouse moved.
        /// </summary>
        private Vector2 prevMousePos = new Vector2(0, 0);
        /// <summary>
        /// True only when the mouse moved since the last Update; mouse-over pickups need it.
        /// </summary>
        private bool shouldPickUp = true;
        private const int MAX_GOOBERS_ON_SCREEN = 425;
        /// <summary>
        /// How many goobers GetNextGoober has hidden beyond MAX_GOOBERS_ON_SCREEN that have not yet
        /// been offset by a completion.
        /// </summary>
        private int numHiddenGoobers;
        /// <summary>
        /// Seconds left before goldIndex resets, refreshed to 0.75 on every gold pickup sound.
        /// </summary>
        private float goldCooldown;

        public GooberManager(CrusadersGameController gameController, Drawable gooberLayer, Drawable gooberFlyLayer)
        {
            this.gameController = gameController;

            this.gooberLayer = gooberLayer;
            this.gooberFlyLayer = gooberFlyLayer;
        }

        // Accessors
        public Drawable GooberLayer
        {
            get { return gooberLayer; }
        }

        public int ActiveGooberCount
        {
            get { return activeGoobers.Count; }
        }

        /// <summary>
        /// Linear search for the first active goober whose payload has the given type, skipping
        /// goobers without data or payload; returns null when none match.
        /// </summary>
        public Goober GetActiveGooberOfType(GooberPayload.PayloadType type)
        {
            foreach(Goober goober in activeGoobers)
            {
                if(goober.GooberDataObj != null && goober.GooberDataObj.Payload != null &&
                   goober.GooberDataObj.Payload.Type == type)
                {
                    return goober;
                }
            }

            return null;
        }

        /// <summary>
        /// Splits goldAmount into whole chunks, and the last goober gets whatever remains. Example:
        /// 10 gold over 3 goobers gives Floor(10/3)=3, so 3, 3 and then the remaining 4. With 2
        /// gold the count drops to 2 and each gets 1. An amount below 1 casts the count to 0 and no
        /// goober is made. Goober i starts after delayPerGoober * i.
        /// </summary>
        public void AddGoldGoobers(double goldAmount, int x, int y, int numberOfGoobers = 3, int maxX = 25, int maxFlipHeight = 70, float delayPerGoober = 0, bool specialGoober = false, bool pickUpImmediately = false)
        {
            if (goldAmount < numberOfGoobers)
            {
                numberOfGoobers = (int)goldAmount;
            }

            double amountPerGoober = Math.Floor(goldAmount / numberOfGoobers);
            for (int i = 0; i < numberOfGoobers; i++)
            {
                if (i == numberOfGoobers - 1)
                {
                    amountPerGoober = goldAmount;
                }

                if (amountPerGoober > 0)
                {
                    AddGoldGoober(amountPerGoober, x, y, maxX, maxFlipHeight, delayPerGoober * i, specialGoober, pickUpImmediately);
                    goldAmount -= amountPerGoober;
                }
            }
        }

        /// <summary>
        /// Builds the drop region to the right of the formation: it starts 30 units past the
        /// formation's right edge and ends at the play area's right edge. It then keeps only the
        /// lower half of the play area's height, raised by 20. Example: with a play area spanning y
        /// 0 to 600, the area spans y 280 to 580.
        /// </summary>
        private Rect GetDropAreaRect()
        {
            float x, y, w, h;

            x = gameController.Formation.FormationBounds.xMax + 30;
            y = gameController.PlayAreaRect.PlayAreaRect.yMin;
            w = gameController.PlayAreaRect.PlayAreaRect.xMax;
            h = gameController.PlayAreaRect.PlayAreaRect.height;

            w = w - x;
            Rect area = new Rect(x, y, w, h);
            area.y += area.height / 2;
            area.height /= 2;
            area.y -= 20;

            return area;
        }

        /// <summary>
        /// Same whole-chunk split as AddGoldGoobers, but each goober falls at a random point inside
        /// GetDropAreaRect instead of popping out from a given position.
        /// </summary>
        public void DropGoldGoobers(double goldAmount, int numberOfGoobers = 20, int dropRangeX = 25, float delayPerGoober = 0)
        {
            Rect dropArea = GetDropAreaRect();

            if (goldAmount < numberOfGoobers)
            {
                numberOfGoobers = (int)goldAmount;
            }

            double amountPerGoober = Math.Floor(goldAmount / numberOfGoobers);
            for (int i = 0; i < numberOfGoobers; i++)
            {
                if (i == numberOfGoobers - 1)
                {
                    amountPerGoober = goldAmount;
                }
                if (amountPerGoober > 0)
                {
                    DropGoldGoober(amountPerGoober, (int) (Utils.RandomDouble() * dropArea.width + dropArea.x), (int) (Utils.RandomDouble() * dropArea.height + dropArea.y), dropRangeX, delayPerGoober * i);
                    goldAmount -= amountPerGoober;
                }
            }
        }

        /// <summary>
        /// One gem per goober, each at its own random point in the drop area, with goober i delayed
        /// by delayPerGoober * i.
        /// </summary>
        public void DropRubyGoobers(int numberOfGoobers, int dropRangeX = 25, float delayPerGoober = 0)
        {
            Rect dropArea = GetDropAreaRect();

            for (int i = 0; i < numberOfGoobers; i++)
            {
                DropRubyGoober(1, (int) (Utils.RandomDouble() * dropArea.width + dropArea.x), (int) (Utils.RandomDouble() * dropArea.height + dropArea.y), dropRangeX, delayPerGoober * i);
            }
        }

        /// <summary>
        /// Special gold uses a different graphic pair. The goober flies toward wherever the top
        /// bar's gold icon is when the position function is evaluated, and its payload adds
        /// goldAmount as gold.
        /// </summary>
        private void AddGoldGoober(double goldAmount, int x, int y, int xRange, int maxFlipHeight, float delay = 0, bool specialGoober = false, bool pickUpImmediately = false)
        {
            Func<Vector2> getMotionFunc = () => gameController.GameScreen.UIController.TopBar.GoldIconPosition;
            var data = new Goober.GooberData(specialGoober ? 189 : 69, specialGoober ? 190 : 70, goldAmount.FormatBigNumber(false), getMotionFunc);
            data.InitPopOut(xRange, maxFlipHeight);
            data.FlashOnPickup = true;
            data.Text = "+%AMOUNT% " + Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("goober_gold_name");
            data.Payload.InitGold(goldAmount);
            data.GooberType = "gold";
            data.PickupPopScaleEnd = .5f;
            data.PickupPopScaleEnd = 1f;
            data.PickupAnimationOnGooberGraphic = true;
            data.FlashOnPickup = false;
            data.TextColor = Color.yellow;
            ActivateGoober(data, x, y, delay, pickUpImmediately);
        }

        public void AddBuffGoober(Defs.BuffDef buff, int x, int y, int xRange, int maxFlipHeight, float delay = 0)
        {
            // Buff goobers get a position function that always returns the zero vector as their
            // target.
            Func<Vector2> getMotionFunc = () => new Vector2();
            Goober.GooberData data = new Goober.GooberData(buff.Graphic, buff.Graphic, buff.Name, getMotionFunc, 30, 30);
            data.InitPopOut(xRange, maxFlipHeight);
            data.FlashOnPickup = true;
            data.GooberType = "buff";
            data.Payload.InitBuff(buff);
            data.PickupPopScaleEnd = .5f;
            data.PickupPopScaleEnd = 1f;
            ActivateGoober(data, x, y, delay);
        }

        private void DropGoldGoober(double goldAmount, int x, int y, int dropRangeX, float delay = 0)
        {
            Func<Vector2> getMotionFunc = () => gameController.GameScreen.UIController.TopBar.GoldIconPosition;
            var data = new Goober.GooberData(69, 70, goldAmount.FormatBigNumber(false), getMotionFunc);
            data.InitDrop(dropRangeX);
            data.FlashOnPickup = true;
            data.TextColor = Color.yellow;
            data.Text = "+%AMOUNT%  " + Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("goober_gold_name");
            data.GooberType = "gold";
            data.Payload.InitGold(goldAmount);
            data.PickupPopScaleEnd = .5f;
            data.PickupPopScaleEnd = 1f;
            ActivateGoober(data, x, y, delay);
        }

        /// <summary>
        /// Takes a pooled goober directly instead of going through ActivateGoober, so the goober
        /// gets no manager reference and cannot be picked up immediately.
        /// </summary>
        private void DropRubyGoober(double rubyAmount, int x, int y, int dropRangeX, float delay = 0)
        {
            Goober goober = GetNextGoober();
            Func<Vector2> getMotionFunc = () => gameController.GameScreen.UIController.TopBar.GoldIconPosition;
            var data = new Goober.GooberData(557, 557, rubyAmount.FormatBigNumber(false), getMotionFunc);
            data.InitDrop(dropRangeX);
            data.GooberType = "Ruby";
            data.Text = "+%AMOUNT%  Gems";
            data.Payload.InitRuby(rubyAmount);
            goober.Init(data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay);
            goober.OnPickUp = GooberPickedUp;
        }

        /// <summary>
        /// Quest items fly to the quest display with a small pop-out of 5 and no flips, and each
        /// one adds one unit of quest progress.
        /// </summary>
        public void AddQuestGoober(string questItemName, int questItemGraphic, int x, int y)
        {
            Goober goober = GetNextGoober();
            Func<Vector2> getMotionFunc = () => gameController.GameScreen.UIController.QuestDisplayPosition;
            var data = new Goober.GooberData(questItemGraphic, questItemGraphic, questItemName, getMotionFunc, 64, 64);
            data.InitPopOut(5, 5);
            data.Payload.InitQuest(1);
            data.GooberType = "quest";
            data.FlipCount = 0;
            data.PickupPopScaleStart = .5f;
            data.PickupPopScaleEnd = 1;
            goober.Init(data, x, y, gooberLayer, gooberFlyLayer, GooberComplete);
            goober.OnPickUp = GooberPickedUp;
        }

        /// <summary>
        /// The target is looked up by eventId in the top bar's notification display, so each event
        /// flies to its own token position.
        /// </summary>
        public void AddEventGoober(int eventId, string tokenName, int tokenGraphic, int x, int y)
        {
            Goober goober = GetNextGoober();
            Func<Vector2> getMotionFunc = () => gameController.GameScreen.UIController.TopBar.NotificationDisplay.GetEventTokenPosition(eventId);
            var data = new Goober.GooberData(tokenGraphic, tokenGraphic, tokenName, getMotionFunc, 64, 64);
            data.InitPopOut(5, 5);
            data.GooberType = "event";
            data.Payload.InitEventToken(1);

            goober.Init(data, x, y, gooberLayer, gooberFlyLayer, GooberComplete);
            goober.OnPickUp = GooberPickedUp;
        }

        /// <summary>
        /// Same split as the gold drop but in integer tokens. Example: 7 tokens over 3 goobers
        /// gives 7/3=2, so 2, 2 and a final 3. A zero token count makes numberOfGoobers zero before
        /// the integer division.
        /// </summary>
        public void DropEventGoobers(int numEventTokens, SpecialEvent.SpecialEventTokenInfo token, int numberOfGoobers = 20, int dropRangeX = 25, float delayPerGoober = 0)
        {
            Rect dropArea = GetDropAreaRect();

            if (numEventTokens < numberOfGoobers)
            {
                numberOfGoobers = numEventTokens;
            }

            int amountPerGoober = numEventTokens / numberOfGoobers;
            for (int i = 0; i < numberOfGoobers; i++)
            {
                if (i == numberOfGoobers - 1)
                {
                    amountPerGoober = numEventTokens;
                }
                if (amountPerGoober > 0)
                {
                    DropEventGoober(amountPerGoober, token, (int) (Utils.RandomDouble() * dropArea.width + dropArea.x), (int) (Utils.RandomDouble() * dropArea.height + dropArea.y), dropRangeX, delayPerGoober * i);
                    numEventTokens -= amountPerGoober;
                }
            }
        }

        private void DropEventGoober(int chunkAmount, SpecialEvent.SpecialEventTokenInfo token, int x, int y, int dropRangeX, float delay)
        {
            Goober goober = GetNextGoober();
            // The target is read once here from the right notification stack and stored as fixed
            // coordinates, unlike the other goobers, which use a position function.
            Vector2 toPos = gameController.GameScreen.UIController.RightNotificationStack.GetEventTokenPosition(0);
            Goober.GooberData data = new Goober.GooberData(token.GraphicID, token.GraphicID, token.Name, (int) toPos.x, (int) toPos.y, 64, 64);
            data.InitPopOut(5, 5);
            data.GooberType = "event";
            data.Payload.InitEventToken(chunkAmount);

            goober.Init(data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay);
            goober.OnPickUp = GooberPickedUp;
        }

        public Goober AddChestGoober(Defs.ChestTypeDef chestType, int x, int y)
        {
            Goober.GooberData data = GetChestGoober(chestType);
            return ActivateGoober(data, x, y);
        }

        /// <summary>
        /// Builds the chest data without activating it, so GetGoobersFromChestLoot can reuse it as
        /// a child of a loot sack.
        /// </summary>
        public Goober.GooberData GetChestGoober(Defs.ChestTypeDef chestType)
        {
            Func<Vector2> getMotionFunc = () => gameController.GameScreen.UIController.TopBar.ChestButtonPosition;
            Goober.GooberData data = new Goober.GooberData(chestType.GraphicID, chestType.GraphicID, chestType.Name, getMotionFunc, 96, 96);
            data.InitPopOut(5, 5);
            data.Payload.InitChest(1);
            data.GooberType = "chest";
            data.FlipCount = 0;
            data.PickupPopScaleEnd = 1f;
            data.PickupPopScaleEnd = 2f;
            return data;
        }

        /// <summary>
        /// The sack hops toward the centre of the play area and needs a click to open. Its payload
        /// holds the goobers built from lootDetails, and GooberComplete spawns them where the sack
        /// ends up.
        /// </summary>
        public Goober AddLootSackGoober(int graphic_id, string name, int x, int y, List<UserLootHandler.ChestLootDetails> lootDetails, Action clicked, bool fromBoss)
        {
            int toX = (int)this.gameController.PlayAreaRect.PlayAreaRect.center.x;
            int toY = (int)this.gameController.PlayAreaRect.PlayAreaRect.center.y;
            var data = new Goober.GooberData(graphic_id, graphic_id, name, toX, toY);
            data.InitHop();
            data.InitClick(clicked);
            data.GooberType = "chestloot";
            data.FinishAnimation = Goober.GooberData.FinishAnimationType.OpenFrameFade;
            data.Payload.InitGoobers(GetGoobersFromChestLoot(lootDetails, fromBoss));
            return ActivateGoober(data, x, y);
        }

        // Soft currency
        public void AddSoftCurrencyGoobers(double amount, int x, int y, int numberOfGoobers = 15,  int maxX = 55, int maxFlipHeight = 80, float delayPerGoober = 0, bool pickUpImmediately = false)
        {
            List<Goober.GooberData> data = GetSoftCurrencyGoobers(amount, numberOfGoobers, maxX, maxFlipHeight);
            ActivateGoobers(data, x, y, delayPerGoober, pickUpImmediately);
        }

        /// <summary>
        /// Same whole-chunk split as AddGoldGoobers but returns the gem data list without
        /// activating it. Example: 20 gems with the default 15 gives Floor(20/15)=1, so fourteen
        /// goobers of 1 and a last goober of 6.
        /// </summary>
        public List<Goober.GooberData> GetSoftCurrencyGoobers(double amount, int numberOfGoobers = 15, int maxX = 55, int maxFlipHeight = 80)
        {
            List<Goober.GooberData> data = new List<Goober.GooberData>();

            if (amount < numberOfGoobers)
            {
                numberOfGoobers = (int)amount;
            }

            double amountPerGoober = Math.Floor(amount / numberOfGoobers);
            for (int i = 0; i < numberOfGoobers; i++)
            {
                if (i == numberOfGoobers - 1)
                {
                    amountPerGoober = amount;
                }

                if (amountPerGoober > 0)
                {
                    data.Add(GetSoftCurrencyGooberData(amountPerGoober, maxX, maxFlipHeight));
                    amount -= amountPerGoober;
                }
            }
            return data;
        }

        private void AddSoftCurrencyGoober(double amount, int x, int y, int xRange, int maxFlipHeight, float delay = 0, bool pickUpImmediately = false)
        {
            Goober.GooberData data = GetSoftCurrencyGooberData(amount, xRange, maxFlipHeight);
            ActivateGoober(data, x, y, delay, pickUpImmediately);
        }

        private Goober.GooberData GetSoftCurrencyGooberData(double amount, int xRange, int maxFlipHeight)
        {
            Func<Vector2> getMotionFunc = () => gameController.GameScreen.UIController.TopBar.GoldIconPosition;
            var data = new Goober.GooberData(557, 557, amount.FormatBigNumber(false), getMotionFunc);
            data.InitPopOut(xRange, maxFlipHeight);
            data.FlashOnPickup = true;
            data.Text = "+%AMOUNT% Gems";
            data.Payload.InitRuby(amount);
            data.GooberType = "ruby";
            data.PickupPopScaleEnd = .5f;
            data.PickupPopScaleEnd = 1f;
            return data;
        }

        /// <summary>
        /// For each loot entry, adds one chest goober if it names a chest and a split of gem
        /// goobers if it carries soft currency. Every result is tagged with fromBoss.
        /// </summary>
        public List<Goober.GooberData> GetGoobersFromChestLoot(List<UserLootHandler.ChestLootDetails> lootDetails, bool fromBoss)
        {
            List<Goober.GooberData> goobers = new List<Goober.GooberData>();
            for (int i = 0; i < lootDetails.Count; i++)
            {
                if (lootDetails[i].AddChestID > 0)
                {
                    Defs.ChestTypeDef chestType = Defs.CrusadersGameDataSet.Instance.GetChestTypeDefByID(lootDetails[i].AddChestID);
                    Goober.GooberData goober = GetChestGoober(chestType);
                    goober.FromBoss = fromBoss;

                    goobers.Add(goober);
                }

                if (lootDetails[i].AddSoftCurrencyAmount > 0)
                {
                    List<Goober.GooberData> permGoobers = GetSoftCurrencyGoobers(lootDetails[i].AddSoftCurrencyAmount);
                    foreach(Goober.GooberData perm in permGoobers)
                    {
                        perm.FromBoss = fromBoss;
                    }
                    goobers.AddRange(permGoobers);
                }
            }

            return goobers;
        }
        
        public void AddGoobersFromChestLoot(int x, int y, List<UserLootHandler.ChestLootDetails> lootDetails, bool fromBoss)
        {
            List<Goober.GooberData> goobers = GetGoobersFromChestLoot(lootDetails, fromBoss);
            ActivateGoobers(goobers, x, y);
        }

        /// <summary>
        /// Every generic activation goes through here. The goober is initialised with this manager
        /// and reports completion and pickup back to GooberComplete and GooberPickedUp.
        /// pickUpImmediately sends it flying straight away.
        /// </summary>
        protected Goober ActivateGoober(Goober.GooberData data, int x, int y, float delay = 0, bool pickUpImmediately = false)
        {
            Goober goober = GetNextGoober();
            goober.Init(data, x, y, gooberLayer, gooberFlyLayer, GooberComplete, delay, this);
            goober.OnPickUp = GooberPickedUp;

            if (pickUpImmediately)
            {
                goober.Fly();
            }

            return goober;
        }
        
        /// <summary>
        /// All goobers start at the same point, and goober i waits delay * i.
        /// </summary>
        public void ActivateGoobers(List<Goober.GooberData> goobers, int x, int y, float delay = 0, bool pickUpImmediately = false)
        {
            for(int i = 0; i < goobers.Count; i++)
            {
                ActivateGoober(goobers[i], x, y, delay * i, pickUpImmediately);
            }
        }

        /// <summary>
        /// Takes a goober from the pool and registers it as active. Once the list exceeds the cap,
        /// the entry at Count - 426 is hidden: at 426 goobers index 0 is hidden, at 427 index 1.
        /// The oldest visible goobers therefore disappear first.
        /// </summary>
        private Goober GetNextGoober()
        {
            Goober goober = goobers.GetNextObject();
            goober.SetGameController(gameController);

            activeGoobers.Add(goober);

            if(activeGoobers.Count > MAX_GOOBERS_ON_SCREEN)
            {
                activeGoobers[activeGoobers.Count - MAX_GOOBERS_ON_SCREEN - 1].ShowOnScreen = false;
                ++numHiddenGoobers;
            }

            return goober;
        }

        /// <summary>
        /// A Goobers payload is not executed; its child goobers are spawned 45 units below the
        /// finished goober instead. Only when the finished goober was visible, one hidden goober is
        /// shown again: the highest-indexed hidden one within the first numHiddenGoobers entries.
        /// The hidden count drops either way, because a hidden goober that finishes also frees its
        /// slot.
        /// </summary>
        private void GooberComplete(Goober goober)
        {
            if (goober.GooberDataObj.Payload.Type == GooberPayload.PayloadType.Goobers)
            {
                ActivateGoobers(goober.GooberDataObj.Payload.Goobers, (int) goober.X, (int) goober.Y + 45);
            }
            else
            {
                goober.GooberDataObj.Payload.Execute(gameController);
            }

            activeGoobers.Remove(goober);

            if(numHiddenGoobers > 0)
            {
                if(goober.ShowOnScreen)
                {
                    for(int i = numHiddenGoobers - 1; i >= 0; --i)
                    {
                        if(activeGoobers.Count > i && !activeGoobers[i].ShowOnScreen)
                        {
                            activeGoobers[i].ShowOnScreen = true;
                            break;
                        }
                    }
                }
                --numHiddenGoobers;
            }

            goobers.ReturnObject(goober);
        }

        public void PickupAllActiveGoobers()
        {
            foreach(Goober goober in activeGoobers)
            {
                goober.Pickup();
            }
        }

        /// <summary>
        /// Works over a ToList copy, so changes made to activeGoobers while clicking or picking up
        /// do not disturb the loop. Goobers of neither activation type are left alone.
        /// </summary>
        public void ActivateAllActiveGoobers()
        {
            foreach(Goober goober in activeGoobers.ToList())
            {
                if(goober.GooberDataObj.ActivationType == Goober.GooberData.ActivateType.Click)
                {
                    goober.OnClick(goober);
                }
                else if(goober.GooberDataObj.ActivationType == Goober.GooberData.ActivateType.MouseOver)
                {
                    goober.Pickup();
                }
            }
        }
        
        /// <summary>
        /// Picks up everything except loot sacks and other containers whose payload is a goober
        /// list.
        /// </summary>
        public void PickupFamiliarGoobers()
        {
            foreach(Goober goober in activeGoobers)
            {
                if(goober.GooberDataObj.Payload.Type != GooberPayload.PayloadType.Goobers)
                {
                    goober.Pickup();
                }
            }
        }

        public void PickupAllGoldGoobers()
        {
            foreach (Goober goober in activeGoobers)
            {
                if (goober.GooberDataObj.Payload.Type == GooberPayload.PayloadType.Gold)
                {
                    goober.Pickup();
                }
            }
        }

        /// <summary>
        /// The volume is read before the sound ID because GetDefaultGooberSoundID advances
        /// goldIndex. The sound is skipped while the game is paused and for types without a default
        /// sound.
        /// </summary>
        private void GooberPickedUp(Goober goober)
        {
            float sfxVolume = GetVolumeByGooberType(goober.GooberDataObj.GooberType);

            int soundId = -1;

            if (soundId == -1)
            {
                soundId = GetDefaultGooberSoundID(goober.GooberDataObj.GooberType);
            }

            if (soundId != -1 && !gameController.Paused)
            {
                SoundPlayer.Instance.PlaySound(soundId, sfxVolume);
            }
        }

        /// <summary>
        /// Gold pickups step through goldSounds and stay on the last entry. Gems, quest items and
        /// the generic type share sound 17. Any other type gets -1.
        /// </summary>
        private int GetDefaultGooberSoundID(string gooberType)
        {
            int goldSoundID = -1;

            switch (gooberType)
            {
                case "ruby":
                case "quest":
                case "generic":
                    goldSoundID = 17;
                    break;
                case "gold":
                    goldIndex = Math.Min(goldSounds.Length - 1, goldIndex + 1);

                    goldSoundID = goldSounds[goldIndex];
                    goldCooldown = 0.75f;
                    break;
            }
            return goldSoundID;
        }

        /// <summary>
        /// Gold plays at 0.7 once the sequence has already reached its last sound. Example: five
        /// quick pickups play the five sounds at volume 1, and a sixth repeats the last sound at
        /// 0.7.
        /// </summary>
        private float GetVolumeByGooberType(string gooberType)
        {
            float sfxVolume = 1.0f;
            if (gooberType.Equals("gold"))
            {
                if (goldIndex + 1 >= goldSounds.Length)
                {
                    sfxVolume = .7f;
                }
            }
            return sfxVolume;
        }

        /// <summary>
        /// Returns the first active goober's text that is visible, at least half opaque and within
        /// 40 units of (x, y). The result is null if none qualifies or if that text is not a
        /// FloatText.
        /// </summary>
        public FloatText GetNearbyFloatText(int x, int y)
        {
            for (int i = 0; i < activeGoobers.Count; i++)
            {
                if (activeGoobers[i].Text.Active)
                {
                    if (activeGoobers[i].Text.TextAlpha >= 0.5f)
                    {
                        if (activeGoobers[i].Text.DistanceTo(x, y) < 40)
                        {
                            return activeGoobers[i].Text as FloatText;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing while paused. The mouse position is divided by the player-area scale to
        /// match goober coordinates. Goobers move only while the area is active, but pickups are
        /// still checked every frame.
        /// </summary>
        public void Update(float timeElapsed)
        {
            if (gameController.Paused)
                return;

            Vector2 mousePos = MouseUpdater.MousePos;
            mousePos *= 1 / gameController.GameScreen.PlayerAreaScale;

            // Exact float comparison, so any change in the scaled position counts as movement.
            shouldPickUp = !(prevMousePos.x == mousePos.x && prevMousePos.y == mousePos.y);

            prevMousePos = mousePos;

            bool areaActive = gameController.Area.Active;
            float worldSpeed = gameController.Area.ScrollingBackground.Speed;
            foreach (Goober goober in activeGoobers)
            {
                if (areaActive)
                {
                    goober.Update(timeElapsed, worldSpeed);
                }
                if (goober.GooberDataObj.ActivationType == Goober.GooberData.ActivateType.Click)
                {
                    continue;
                }
                // Goobers get picked up if the mouse is near them and the mouse has moved in the last frame
                if (goober.GooberDataObj.ActivationType != Goober.GooberData.ActivateType.MouseOver 
                    || !shouldPickUp 
                    || !goober.OnGround 
                    || !(goober.DistanceTo(mousePos.x, mousePos.y) < 100))
                {
                    // Goobers behind the formation are picked up regardless of the mouse
                    if (!(goober.X < gameController.Formation.FormationBounds.xMax))
                        continue;
                }

                // Picked-up goobers are forced visible even if they were hidden past the cap.
                goober.ShowOnScreen = true;
                goober.Pickup();
            }

            // The gold sound sequence restarts after 0.75 seconds without a gold pickup.
            if(goldCooldown > 0)
            {
                goldCooldown -= timeElapsed;
                if(goldCooldown <= 0)
                {
                    goldIndex = -1;
                }
            }
        }

        /// <summary>
        /// Returns every active goober to the pool without going through GooberComplete, so no
        /// payload is executed.
        /// </summary>
        public void Clear()
        {
            foreach (Goober goober in activeGoobers)
            {
                goober.Clear();
                goobers.ReturnObject(goober);
            }

            activeGoobers.Clear();
        }
    }
}
