/*
 * A bottom-bar panel that holds a click-damage box and an attack-controls panel and scales both
 * from a 1920-pixel-wide base layout; gold and hero-level changes are forwarded here and re-run
 * Init so both children pick up current campaign values.
 */
using UnityEngine;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class ConsoleAttackPanel : BottomBarPanel
    {
        public static int BaseWidth = 1920;
        public static int BaseHeight = 292;

        private ConsoleClickDamageBox clickDamageBox;
        private AttackControlsPanel attackControlsPanel;

        public ConsoleAttackPanel(CrusadersGameController gameController) : base(gameController)
        {
            clickDamageBox = new ConsoleClickDamageBox(gameController);
            addChild(clickDamageBox);

            attackControlsPanel = new AttackControlsPanel(this, gameController);
            addChild(attackControlsPanel);
        }

        public void Init()
        {
            // The damage box is initialised first because the controls panel then reads its
            // LevelUpAmount.
            clickDamageBox.Init(controller.ActiveCampaignData, controller.ActiveCampaignData.Gold);
            clickDamageBox.AttachChangeListener(controller.ActiveCampaignData);
            attackControlsPanel.Init(clickDamageBox.LevelUpAmount);
        }

        public override void Layout(int width, int height)
        {
            // For example, a 1280-pixel-wide bar gives a scale of about 0.667, so the controls sit
            // near x = 461.
            float scale = (float)width / (float)BaseWidth;

            clickDamageBox.Layout((int)(clickDamageBox.BaseWidth * scale), (int)(clickDamageBox.BaseHeight * scale));

            attackControlsPanel.Layout((int)(attackControlsPanel.BaseWidth * scale), (int)(attackControlsPanel.BaseHeight * scale));
            attackControlsPanel.X = 692 * scale;
            // Anchored to the bottom edge: the unsafe margin and a scaled 120-pixel strip are
            // subtracted from the full height.
            attackControlsPanel.Y = height - GameSettings.UnsafeSpaceEnd - 120 * scale;
        }

        public void HeroLevelAmount(ActiveCampaignData e, int data)
        {
            clickDamageBox.HeroLevelAmountEvent(e, data);
            Init();
        }

        public void GoldChanged(ActiveCampaignData e, double data)
        {
            // The new gold value is not used; Init re-reads it from the campaign data.
            Init();
        }
    }
}
