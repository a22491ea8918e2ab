using System;
using System.Collections.Generic;
using System.Linq;

namespace Solverex.GUIApplication;

/// <summary>
/// Which kind an element is; a container holds others, every other kind is
/// drawn on its own.
/// </summary>
public enum ElementKind
{
    /// <summary>Its children arranged top to bottom, in the order they were added.</summary>
    Column,
    /// <summary>Its children arranged left to right, in the order they were added.</summary>
    Row,
    /// <summary>Its children arranged into the given number of columns.</summary>
    Grid,
    /// <summary>Its children inside a card, with an optional title and subtitle.</summary>
    Card,
    /// <summary>Words shown, and nothing else.</summary>
    Label,
    /// <summary>A pressable button; pressing it reports the intent it is bound to.</summary>
    Button,
    /// <summary>A text box a person may edit, whose words the tool may also set or read.</summary>
    TextBox,
    /// <summary>Fixed or stretching empty space.</summary>
    Spacer,
    /// <summary>A divider, for separating one group of a screen from the next.</summary>
    Divider,
}

/// <summary>How a button is styled.</summary>
public enum ButtonKind
{
    /// <summary>The main action.</summary>
    Primary,
    /// <summary>An ordinary action.</summary>
    Secondary,
    /// <summary>A quieter action.</summary>
    Soft,
    /// <summary>The quietest action.</summary>
    Ghost,
    /// <summary>A destructive action.</summary>
    Danger,
    /// <summary>A confirming action.</summary>
    Success,
}

/// <summary>What kind of words a label holds, so the window can size them without the tool stating a size.</summary>
public enum LabelRole
{
    /// <summary>Ordinary words.</summary>
    Body,
    /// <summary>Small notes.</summary>
    Caption,
    /// <summary>Secondary text, beneath a title.</summary>
    Subtitle,
    /// <summary>A heading.</summary>
    Title,
    /// <summary>The largest words.</summary>
    Display,
}

/// <summary>Where a line of words is set within the space given it.</summary>
public enum TextAlignment
{
    /// <summary>Set against the left edge.</summary>
    Left,
    /// <summary>Centred.</summary>
    Center,
    /// <summary>Set against the right edge.</summary>
    Right,
}

/// <summary>Where an element asks to sit within its parent grid, and how much of it to occupy.</summary>
public readonly record struct GridPlacement(int Row, int Column, int RowSpan, int ColumnSpan);

/// <summary>
/// One thing on a graphical application's screen: either a container, which
/// holds others, or the thing itself, with whatever words or intent belong to
/// it. See <see cref="GUIApplication"/>.
/// </summary>
public sealed class ScreenElement(ElementKind kind)
{
    /// <summary>Which kind of element this is, chosen when it is created and never changed.</summary>
    public ElementKind Kind { get; } = kind;
    /// <summary>A name of its own, by which it can be found again, or null for none.</summary>
    public string? Name { get; init; }
    /// <summary>The words a label or a button shows, a text box holds, or a card has as its title.</summary>
    public string Text { get; set; } = string.Empty;
    /// <summary>Text the host keeps for this element.</summary>
    public string? HostText { get; set; }
    /// <summary>A card's subtitle, or null for none.</summary>
    public string? Subtitle { get; init; }
    /// <summary>What pressing a button reports to Clicked, rather than anything about its caption.</summary>
    public string? Intent { get; init; }
    /// <summary>What a text box shows while it holds no words of its own.</summary>
    public string Placeholder { get; init; } = string.Empty;
    /// <summary>How a button is styled.</summary>
    public ButtonKind Button { get; init; } = ButtonKind.Secondary;
    /// <summary>What kind of words a label holds.</summary>
    public LabelRole Role { get; init; } = LabelRole.Body;
    /// <summary>Where within what it was given a label's words are set.</summary>
    public TextAlignment Alignment { get; init; }

    /// <summary>Fixed width, in pixels; NaN where none was set.</summary>
    public double Width { get; set; } = double.NaN;
    /// <summary>The element's height; see Width.</summary>
    public double Height { get; set; } = double.NaN;

    /// <summary>The gap between consecutive children, for a container that arranges them.</summary>
    public double Spacing { get; init; } = 10;
    /// <summary>The padding, in pixels; NaN where none was set.</summary>
    public double Padding { get; set; } = double.NaN;

    /// <summary>How many columns a Grid's children are arranged into; unused by any other kind.</summary>
    public int Columns { get; init; }
    /// <summary>How many rows a Grid has, or 0 for as many as needed; unused by any other kind.</summary>
    public int Rows { get; init; }

    /// <summary>The weight with which this element takes a share of the space left over in its container; 0 for none.</summary>
    public double Stretch { get; set; }
    /// <summary>Where on a grid this element asks to be placed, or null where none was asked.</summary>
    public GridPlacement? Placement { get; set; }
    /// <summary>Whether this element is enabled.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Whether this element is shown.</summary>
    public bool Visible { get; set; } = true;

    /// <summary>What a container holds, in the order it was added; empty for everything that is not one.</summary>
    public List<ScreenElement> Children { get; } = new();

    /// <summary>Whether this element holds others rather than being a thing on its own.</summary>
    public bool IsContainer => Kind is ElementKind.Column or ElementKind.Row or ElementKind.Grid or ElementKind.Card;

    /// <summary>Every element below this one, depth first: each child itself, then each of that one's.</summary>
    public IEnumerable<ScreenElement> Descendants()
    {
        // Recursive: the depth of this walk follows how deeply containers are nested, with one
        // iterator per level.
        foreach (ScreenElement child in Children)
        {
            // Pre-order: a parent always comes before everything inside it.
            yield return child;
            foreach (ScreenElement grandchild in child.Descendants())
                yield return grandchild;
        }
    }
}

/// <summary>
/// One graphical application's screen, as a tree of <see cref="ScreenElement"/>s
/// built up during Build: containers are opened and closed in the same order a
/// tool writes its calls, so a close never has to be told which container it is
/// closing — whatever is open is what ends next, and nothing else.
/// </summary>
public sealed class ScreenDescription
{
    /// <summary>The screen itself, as a column; replaced on each Reset.</summary>
    public ScreenElement Root { get; private set; } = new(ElementKind.Column);
    /// <summary>
    /// Open containers as a stack: the top is where Add puts children, and End pops exactly that
    /// one.
    /// </summary>
    private readonly Stack<ScreenElement> _open = new(8);
    /// <summary>
    /// Ordinal keys: names match case-sensitively, just as intents and keys do.
    /// </summary>
    private readonly Dictionary<string, ScreenElement> _named = new(StringComparer.Ordinal);
    /// <summary>The element most recently added, or the one most recently closed by End; the element the knob-setting tools act on.</summary>
    public ScreenElement? Last { get; private set; }

    /// <summary>How many containers are still open.</summary>
    public int OpenDepth => _open.Count;

    /// <summary>Every element that was given a name as it was added.</summary>
    public IReadOnlyCollection<ScreenElement> Named => _named.Values;

    /// <summary>Takes back everything every earlier Build said: a fresh screen, nothing open, nothing remembered.</summary>
    public void Reset()
    {
        // Old elements are dropped by swapping in a new Root rather than emptying the old tree, so
        // anyone still holding the previous Root keeps an unchanged tree.
        _open.Clear();
        _named.Clear();
        Root = new ScreenElement(ElementKind.Column);
        Last = null;
    }

    /// <summary>Adds this element to whatever container is open (or to the screen itself with none), and remembers it as Last.</summary>
    public ScreenElement Add(ScreenElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Only named elements are indexed; unnamed ones can be found only by walking from Root.
        if (element.Name is not null)
        {
            // A name is how the tool later asks for one particular element
            // again, so two of them wanting the same name would mean nothing:
            // this is a build-time mistake, said at the moment it is made
            // rather than later as a lookup that finds the wrong element.
            if (_named.TryGetValue(element.Name, out ScreenElement? existing))
                throw new InvalidOperationException($"The name `{element.Name}` is already taken by a {existing.Kind}, so this {element.Kind} cannot have it. Every named element of a screen needs a name of its own.");
            // Registered before it is attached to a parent, but both happen only once the
            // duplicate check has passed, so a rejected element leaves no trace.
            _named[element.Name] = element;
        }
        (_open.Count > 0 ? _open.Peek() : Root).Children.Add(element);
        // Last becomes the container itself when Open calls this, so a knob set straight after a
        // Begin applies to that container.
        Last = element;
        return element;
    }

    /// <summary>
    /// Adds a container with its children about to be described, as every Begin* does;
    /// the matching End closes whichever of these was opened most recently and was not
    /// yet closed.
    /// </summary>
    public ScreenElement Open(ScreenElement container)
    {
        ArgumentNullException.ThrowIfNull(container);
        // Checked before Add, so a non-container is never attached or named here.
        if (!container.IsContainer)
            throw new ArgumentException($"A {container.Kind} holds no children and cannot be opened.", nameof(container));
        // Added to the current parent before the push, so the container ends up a child of its
        // enclosing one, not of itself.
        Add(container);
        _open.Push(container);
        return container;
    }

    /// <summary>Closes the container Open most recently opened, and makes it Last; an error when there is none open for it to close.</summary>
    public void End()
    {
        // An unmatched End fails at once instead of popping past Root, whose Children is where
        // top-level elements go when nothing is open.
        if (_open.Count == 0)
            throw new InvalidOperationException("Nothing is open, so there is nothing to end. Every End closes one Begin; this one has no Begin to close.");
        // Making the closed container Last lets knobs such as SetPadding follow End and act on the
        // whole container.
        Last = _open.Pop();
    }

    /// <summary>
    /// The element named <paramref name="name"/>, or an error naming every name
    /// that is there to choose from.
    /// </summary>
    public ScreenElement Find(string name)
    {
        // Whitespace-only names pass this check but can never match, since Blank never lets such a
        // name be registered.
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (_named.TryGetValue(name, out ScreenElement? element))
            return element;
        // Listing every name turns a wrong name into an error that shows the right one.
        string available = _named.Count == 0
            ? "; nothing on this screen has a name yet. Names are given when an element is added, in Build."
            : ". Named: " + string.Join(", ", _named.Keys.OrderBy(static key => key, StringComparer.Ordinal)) + '.';
        throw new KeyNotFoundException($"No element is named `{name}`{available}");
    }

    /// <summary>
    /// The element named <paramref name="name"/>, or <c>null</c> when there is none by
    /// that name: a non-throwing counterpart to <see cref="Find"/>.
    /// </summary>
    public ScreenElement? FindOrDefault(string name) =>
        name is not null && _named.TryGetValue(name, out ScreenElement? element) ? element : null;

    /// <summary>The element most recently added or closed; an error before anything has been added at all.</summary>
    public ScreenElement RequireLast(string knob) =>
        Last ?? throw new InvalidOperationException($"{knob} acts on the element added most recently, and nothing has been added yet.");
}
