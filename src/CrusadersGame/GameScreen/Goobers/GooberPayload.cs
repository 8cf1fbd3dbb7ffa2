/*
 * Carries what a goober grants when collected: a type plus an amount, a buff definition or a list
 * of child goober data. One Init method sets the type and its value, and Execute applies the
 * effect to the campaign data by type. Init methods leave the other fields untouched. A payload
 * never initialised has the type Gold, the enum's first value.
 */
using System.Collections.Generic;
using CrusadersGame.Actions;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Data;

namespace CrusadersGame.GameScreen.Goobers
{
    public class GooberPayload : GameAction
    {
        public enum PayloadType { Gold, QuestItem, Chest, Ruby, Event, Buff, Goobers }

        PayloadType type;
        double amount;
        DataDef def;
        List<Goober.GooberData> goobers;

        public GooberPayload()
        {
        }

        public PayloadType Type
        {
            // Set only through the Init methods.
            get { return type; }
        }
        public double Amount
        {
            get { return amount; }
            set { amount = value; }
        }

        // Payload Inits
        public void InitGold(double amount)
        {
            this.amount = amount;
            type = PayloadType.Gold;
        }

        public void InitQuest(int amount)
        {
            this.amount = amount;
            type = PayloadType.QuestItem;
        }

        public void InitChest(int amount)
        {
            this.amount = amount;
            type = PayloadType.Chest;
        }

        public void InitRuby(double amount)
        {
            this.amount = amount;
            type = PayloadType.Ruby;
        }

        public void InitEventToken(int amount)
        {
            this.amount = amount;
            type = PayloadType.Event;
        }
        
        /// <summary>
        /// The amount is not changed here; only the definition is used when executing.
        /// </summary>
        public void InitBuff(Defs.BuffDef def)
        {
            type = PayloadType.Buff;
            this.def = def;
        }

        public List<Goober.GooberData> Goobers
        {
            get { return goobers; }
        }
        /// <summary>
        /// The list is kept by reference, not copied.
        /// </summary>
        public void InitGoobers(List<Goober.GooberData> goobers)
        {
            this.goobers = goobers;
            type = PayloadType.Goobers;
        }

        // Execute to make the payload happen
        public bool Execute(CrusadersGameController controller)
        {
            ActiveCampaignData campaignData = controller.ActiveCampaignData;

            switch (type)
            {
                case PayloadType.Gold:
                    campaignData.AddGold(amount);
                    return true;
                case PayloadType.QuestItem:
                    campaignData.CurrentArea.AddQuestProgress((int)amount);
                    return true;
                case PayloadType.Chest:
                    controller.TutorialEvents.FireBossChestOpened();
                    return true;
                case PayloadType.Ruby:
                    int currentRubies = campaignData.UserData.RedRubies;
                    // The amount is truncated to an int. Example: 2.9 gems add 2.
                    campaignData.UserData.RedRubies = currentRubies + (int)amount;
                    return true;
                case PayloadType.Event:
                    SpecialEvent.SpecialEventHandler activeEvent = campaignData.UserData.SpecialEvents.GetActiveEvent();
                    if (activeEvent != null)
                    {
                        activeEvent.EventToken.UnBufferTokens((int)amount);
                    }
                    return true;
                case PayloadType.Buff:
                    campaignData.UserData.BuffHandler.BuffPickedUp((Defs.BuffDef)def);
                    return true;
                case PayloadType.Goobers:
                    return true;
			}
            return false;
        }
    }
}
