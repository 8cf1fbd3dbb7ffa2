/*
 * Shows one value from a fixed list between a "previous" and a "next" arrow button, with the text
 * on a tinted panel. Init copies the elements into a linked list, picks the starting node and
 * wires up the change callback. Each button click moves the current node through the CurrentNode
 * setter, which runs NodeChanged and then any callback the caller gave. NodeChanged updates the
 * button states, the public selected value and the text. SetString then re-runs Layout with the
 * last size passed in, which stays zero until the owner calls Layout itself.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityEngine;
using CrusadersGame.Defs;

public class ButtonScrollable<T> : Drawable
{
    /// <summary>
    /// Built in Init, with NodeChanged first and then the optional caller callback; the CurrentNode
    /// setter invokes it, so it must not be assigned through before Init.
    /// </summary>
    private Action OnNodeChange;
    private Func<T, string> NodeValueToString;

    private string textFont;
    private bool shouldLoop;
    private LinkedList<T> nodes;
    private LinkedListNode<T> currentNode;
    /// <summary>
    /// Assigning through this property is what triggers a refresh; Init writes the backing field
    /// directly and calls NodeChanged itself, so the caller callback does not fire for the initial
    /// selection.
    /// </summary>
    private LinkedListNode<T> CurrentNode
    {
        get { return currentNode; }
        set
        {
            currentNode = value;
            OnNodeChange();
        }
    }
    /// <summary>
    /// Kept equal to CurrentNode.Value after every change, or default(T) when there is no current
    /// node.
    /// </summary>
    public T currentlySelectedValue; //store the currently selected value. consumers can see it at any time
    public int spaceBetweenButtonsAndBackground = 10;

    private DrawableButton nextButton = new DrawableButton("Button_SimpleYellow", string.Empty);
    private Drawable nextButtonIcon = new Drawable("Icon_ScrollArrow");
    private DrawableButton prevButton = new DrawableButton("Button_SimpleYellow", string.Empty);
    private Drawable prevButtonIcon = new Drawable("Icon_ScrollArrow");
    private Drawable currentNodeTextBackground = new Drawable("circle_16");
    private Drawable currentNodeText = new Drawable();
    private int lastWidth;
    private int lastHeight;

    public ButtonScrollable()
    {
        addChild(currentNodeTextBackground);
        addChild(nextButton);
        addChild(prevButton);
        addChild(nextButtonIcon);
        addChild(prevButtonIcon);
        addChild(currentNodeText);

        currentNodeTextBackground.Tint = Color.black;
        currentNodeTextBackground.Alpha = 0.25f;
        currentNodeTextBackground.NineRect = Drawable.CenterNineRect;

        // The negative X scale mirrors the shared arrow sprite so the next icon points the other
        // way; both icons are drawn at 75% size.
        nextButtonIcon.ScaleX = -0.75f;
        prevButtonIcon.ScaleX = prevButtonIcon.ScaleY = nextButtonIcon.ScaleY = 0.75f;
        nextButton.OnClick = OnNextButtonClicked;
        prevButton.OnClick = OnPrevButtonClicked;

        nextButton.MatchTextSize = false;
        nextButton.SetWidth(25);
        nextButton.SetHeight(30);
        prevButton.MatchTextSize = false;
        prevButton.SetWidth(25);
        prevButton.SetHeight(30);
        // The icons sit on top of the buttons; turning off mouse input on them lets clicks reach
        // the buttons beneath.
        nextButtonIcon.MouseEnabled = false;
        prevButtonIcon.MouseEnabled = false;
    }

    /// <summary>
    /// Rebuilds the list in array order. An indexOfFirstElement outside the array leaves
    /// currentNode unassigned by the loop, and a null ElementToString falls back to ToString.
    /// </summary>
    public void Init(T[] allElements, int indexOfFirstElement, bool shouldLoop, string textFont, Action OnValueChange = null, Func<T, string> ElementToString = null)
    {
        // An empty array returns before anything is replaced, so the previous list and callbacks
        // stay in effect.
        if (allElements.Length == 0)
        {
            Debug.LogError("Empty lis into button scrollable");
            return;
        }

        nodes = new LinkedList<T>();

        this.shouldLoop = shouldLoop;

        for (int i = 0; i < allElements.Length; i++)
        {
            T resolution = allElements[i];
            nodes.AddLast(resolution);

            if (i == indexOfFirstElement)
            {
                currentNode = nodes.Last;
            }
        }

        currentlySelectedValue = currentNode == null ? default(T) : currentNode.Value;

        OnNodeChange = NodeChanged;
        // Adding a null delegate leaves the list unchanged, so OnValueChange can be omitted.
        OnNodeChange += OnValueChange;

        if (ElementToString == null) { ElementToString = (value) => value.ToString(); }
        NodeValueToString = ElementToString;

        this.textFont = textFont;

        // Called directly rather than through OnNodeChange, so only the internal refresh runs for
        // the initial value.
        NodeChanged();
    }

    public void Layout(int width, int height)
    {
        lastWidth = width;
        lastHeight = height;

        // The panel gets the width left after one button and one gap on each side: width 200,
        // spacing 10 and buttons 25 wide give 200 - 2*(10+25) = 130, centred at X 35.
        currentNodeTextBackground.Width = width - 2 * (spaceBetweenButtonsAndBackground + prevButton.Width);
        currentNodeTextBackground.Height = height;

        currentNodeTextBackground.X = (width - currentNodeTextBackground.Width) / 2;
        currentNodeTextBackground.Y = 0;

        // The text is centred using the larger of the drawable width and the measured text width.
        currentNodeText.X = (width - Math.Max(currentNodeText.Width, currentNodeText.TextWidth)) / 2;
        currentNodeText.Y = currentNodeTextBackground.Y + (currentNodeTextBackground.Height - currentNodeText.TextHeight) / 2;

        // In the same example the previous button lands at 35 - 10 - 25 = 0, and the next button
        // at 35 + 130 + 10 = 175.
        prevButton.X = currentNodeTextBackground.X - spaceBetweenButtonsAndBackground - prevButton.Width;
        prevButton.Y = currentNodeTextBackground.Y + (currentNodeTextBackground.Height - prevButton.Height) / 2;
        prevButtonIcon.X = prevButton.X + (prevButton.Width - prevButtonIcon.Width) / 2;
        prevButtonIcon.Y = prevButton.Y + (prevButton.Height - prevButtonIcon.Height) / 2 - 1;

        nextButton.X = currentNodeTextBackground.X + currentNodeTextBackground.Width + spaceBetweenButtonsAndBackground;
        nextButton.Y = prevButton.Y;
        // Math.Abs is used because the mirrored icon's width can be reported through its negative
        // scale; the flipped sprite is offset from the button's centre by half its width instead
        // of being centred from its left edge.
        nextButtonIcon.X = nextButton.X + (nextButton.Width + Math.Abs(nextButtonIcon.Width)) / 2;
        nextButtonIcon.Y = nextButton.Y + (nextButton.Height - nextButtonIcon.Height) / 2 - 1;
    }

    void NodeChanged()
    {
        // In looping mode both buttons stay enabled. Otherwise each button is disabled and its
        // icon greyed when the list ends on its side.
        if (!shouldLoop)
        {
            nextButton.Enabled = CurrentNode != null && CurrentNode.Next != null;
            prevButton.Enabled = CurrentNode != null && CurrentNode.Previous != null;
            nextButtonIcon.Greyscale = !nextButton.Enabled;
            prevButtonIcon.Greyscale = !prevButton.Enabled;
        }

        currentlySelectedValue = CurrentNode == null ? default(T) : CurrentNode.Value;

        SetString();
    }

    void OnNextButtonClicked()
    {
        if (shouldLoop)
        {
            // A node that has been removed from its list has a null List, so the click is ignored.
            if (currentNode.List == null) { return; }

            // Past the last element, the selection wraps to the first.
            CurrentNode = CurrentNode.Next ?? CurrentNode.List.First;
        }
        else
        {
            // Already at the end: no move and no callback.
            if (CurrentNode.Next == null) { return; }

            CurrentNode = CurrentNode.Next;
        }
    }

    void OnPrevButtonClicked()
    {
        if (shouldLoop)
        {
            if (currentNode.List == null) { return; }

            // Before the first element, the selection wraps to the last.
            CurrentNode = CurrentNode.Previous ?? CurrentNode.List.Last;
        }
        else
        {
            if (CurrentNode.Previous == null) { return; }

            CurrentNode = CurrentNode.Previous;
        }
    }

    void SetString()
    {
        // New text changes TextWidth and TextHeight, which Layout uses for centring, so layout is
        // redone after every text change.
        currentNodeText.SetText(CurrentNode == null ? string.Empty : NodeValueToString(CurrentNode.Value), textFont, "left");
        Layout(lastWidth, lastHeight);
    }
}
