using System;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// Display information about an effect. This has 2 functional modes
    /// 1. It displays information based on the source of the effect.
    /// It displays the buff / debuff icon and the text given by the effect Description
    /// This mode is used by the bottom button that lists positive synergies.
    /// 
    /// 2. It displays information based on the target of the effect.
    /// It will read negative synergies descriptions based on the location of the hero.
    /// Also displays the source of the buff or debuff.
    /// This is the mode used by hero information inspector items with negative synergies.
    /// 
    /// Both modes are supported with IsSource and IsTarget, depending on which drawables are in position.
    /// The hero synergy inspector adjusts to fit the drawables.
    /// </summary>
    public class FormationDescription : Drawable
    {
        protected Drawable buffIcon = new Drawable();
        protected Drawable line = new Drawable("LineFade"); 
        protected Drawable titleText = new Drawable();
        protected Drawable sourceText = new Drawable();
        protected Drawable descText = new Drawable();

        protected int width;
        protected float boxHeight = 0f;

		Action updateLayout;
        public FormationDescription() : this(null) { }
        public FormationDescription(Action updateLayout)
        {
			this.updateLayout = updateLayout;
            sourceText.Tint = new Color(1, 0.917f, 0.000f);
            titleText.Tint = new Color(1, 0.917f, 0.000f);
			line.NineRect = new Rect (.49f, .49f, .5f, .5f);
        }

        protected Effects.Effect source = null;
        protected DescriptionType type;
        
        public float BoxHeight { 
            get { return boxHeight; }
        }

        public enum DescriptionType { 
            IsSource,
            IsTarget,
            Unknown
        }

        Hero hero;
        CrusadersGameController controller;
        public void Init(Effects.Effect source, DescriptionType type, CrusadersGameController controller, Hero hero, int width, string description = null, bool temp = false)
        {
            // Hide runs first so a pooled item being reused drops its handlers on the previous
            // effect and campaign before it subscribes to the new ones.
            Hide();

            addChild(buffIcon);
            addChild(line);
            addChild(titleText);
            addChild(sourceText);
            addChild(descText);

            this.source = source;
            this.type = type;
            this.controller = controller;
            this.hero = hero;
            // Measuring instances (temp) never subscribe. The Hide at their next Init still
            // removes handlers, which does nothing for a delegate that was never added.
            if (!temp)
            {
                source.OnDescriptionUpdated += UpdateDescription;
                controller.ActiveCampaignData.EventDispatcher.DisplayValuesUpdated += DisplayValuesUpdate;
            }
                
            this.width = width;
            line.Width = width * .8f;

            titleText.SetText(source.Name, "Tiamat16", "left", 1);
            // hide that in source mode
            if (type == DescriptionType.IsTarget)
                sourceText.SetText("from " + source.OwnerName, "Tiamat12", "left", 1);
            else
                sourceText.SetText(string.Empty, "Tiamat12", "left", 1);

			// The width is set before the text is written, and Layout runs last, because Layout
			// reads TextHeight from the texts written here.
			descText.TextAreaWidth = width - 20;
			UpdateDescriptionText ();

            var buffOrDebuff = source.GetBuffOrDebuffOn(hero);
            // Any other buff type leaves the icon as it was after any earlier Init.
            switch (buffOrDebuff)
            {
                case EffectDef.EffectBuffType.Buff:
                    buffIcon.LoadFromGraphicName("UIPhone_BuffGreenArrow", -1, -1);
                    break;
                case EffectDef.EffectBuffType.Debuff:
                    buffIcon.LoadFromGraphicName("UIPhone_BuffRedArrow", -1, -1);
                    break;
            }

            Layout();
        }

		/// <summary>
		/// Unknown writes an empty description. With no source or hero, as after Hide, the text
		/// stays unchanged.
		/// </summary>
		void UpdateDescriptionText()
		{
			if (source != null && hero != null)
			{
				string s = string.Empty;
				if(type == DescriptionType.IsSource)
				{
					s = source.GetDescription ();
				}
				if(type == DescriptionType.IsTarget)
				{
					s = source.GetActiveDescriptionForHero (hero);
				}
				descText.SetText (s, "Verdana12", "left", 1);
			}
		}

        public void Hide()
        {
            // Source is only non-null between Init and Hide, so this guard lets Hide run twice or
            // before any Init.
            if (source != null)
            {
                source.OnDescriptionUpdated -= UpdateDescription;
                controller.ActiveCampaignData.EventDispatcher.DisplayValuesUpdated -= DisplayValuesUpdate;
                source = null;
            }

            hero = null;
            controller = null;
        }

        public void Layout()
        {
            titleText.X = buffIcon.Width + 15;
            titleText.Y = 0;          

            sourceText.X = titleText.X + 15;
            sourceText.Y = titleText.Y + titleText.TextHeight;

            // If sourceText is not attached, the icon and line align to the title alone.
            float posY = sourceText.HasParent ? sourceText.Y + sourceText.TextHeight : titleText.Y + titleText.TextHeight;

            buffIcon.X = 7;
            buffIcon.Y = (posY - buffIcon.Height) / 2;

            // The line is centred, then shifted right by 10. For example, width 300 gives a line
            // of 240 and X = 30 + 10 = 40.
            line.X = (width - line.Width) / 2 + 10;
            line.Y = posY + 5;

            descText.Y = line.Y + 5;

            // The box height is the bottom of the description plus a 15 margin.
            boxHeight = descText.Y + descText.TextHeight + 15;
        }

        /// <summary>
        /// Description values change with campaign display values, so the text is rebuilt when they
        /// update.
        /// </summary>
        void DisplayValuesUpdate(ActiveCampaignData activeCampaign)
        {
            UpdateDescription (null);
        }

        /// <summary>
        /// The argument is unused. Layout reruns because the text height can change, and then the
        /// owner gets a chance to reflow.
        /// </summary>
        void UpdateDescription(Effects.Effect src = null)
        {
			UpdateDescriptionText ();
            Layout();
            if (updateLayout != null)
                updateLayout();
        }
    }
}
