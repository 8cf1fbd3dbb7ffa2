/*
 * Lays the specialization choices out in a row of cards and tracks which card the gamepad has
 * selected. Init takes every pooled card off the panel, grows the pool only when it is too short,
 * then sets up, places and re-adds one card per choice. optionCount marks how many cards at the
 * front of the pool are live, and the gamepad methods look at only that many. Each Init puts the
 * selection back on the first card.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.Specialization
{
    /// <summary>
    /// The specialization choices side by side, one card each. Cards are reused across Init calls.
    /// </summary>
    public class SpecializationPanel : Drawable
    {
        private const int Spacing = 10;

        /// <summary>
        /// The pool only grows. After an Init with fewer choices than before, the extra cards stay
        /// in the list but are detached.
        /// </summary>
        private List<SpecializationOption> options = new List<SpecializationOption>();
        private int optionCount;
        private int selectedIndex;

        public void Init(List<UpgradeDef> choices, Action<UpgradeDef> onSelected, CrusadersGameController gameController)
        {
            // Every pooled card is removed, including ones left over from a larger earlier call,
            // so only the cards re-added below end up on the panel.
            foreach (var option in options)
                removeChild(option);

            for (int i = 0; i < choices.Count; i++)
            {
                if (options.Count <= i)
                    options.Add(new SpecializationOption());
                var option = options[i];
                option.Init(choices[i], onSelected);
                // Cards sit one card width plus 10 px apart, so card 2 starts at 2 * (FixedWidth +
                // 10).
                option.X = i * (SpecializationOption.FixedWidth + Spacing);
                option.Y = 0;
                addChild(option);
            }
            optionCount = choices.Count;
            selectedIndex = 0;
        }

        public IGamepadElement[] GetAllGamepadElements()
        {
            // Limiting the array to the first optionCount cards keeps stale pool entries out of
            // gamepad navigation.
            return options.GetRange(0, optionCount).ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            return optionCount > 0 ? options[0] : null;
        }

        /// <summary>
        /// Moves the gamepad selection by direction cards, wrapping at either end.
        /// </summary>
        public void ChangeSelectionByGamepad(int direction)
        {
            if (optionCount == 0)
                return;
            // Adding optionCount before the modulo keeps a step back from 0 in range. With 3
            // cards, (0 - 1 + 3) % 3 = 2 wraps to the last card, and (2 + 1 + 3) % 3 = 0 wraps
            // forward to the first.
            selectedIndex = (selectedIndex + direction + optionCount) % optionCount;
            GamepadManager.Instance.SelectElement(options[selectedIndex]);
        }
    }
}
