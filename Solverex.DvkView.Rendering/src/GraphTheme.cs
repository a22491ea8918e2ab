using Solverex.Multimedia.Image;

namespace Solverex.DvkView.Rendering;

/// <summary>The colours a graph is drawn in.</summary>
public sealed class GraphTheme
{
    /// <summary>Behind everything, where no node, wire or banner is.</summary>
    public required ColorElement Background { get; init; }
    /// <summary>The grid dots.</summary>
    public required ColorElement Grid { get; init; }
    /// <summary>A node's body, below its header.</summary>
    public required ColorElement NodeBody { get; init; }
    /// <summary>A node's header band.</summary>
    public required ColorElement NodeHeader { get; init; }
    /// <summary>A node's outline and the rule under its header.</summary>
    public required ColorElement NodeStroke { get; init; }
    /// <summary>Titles, pin labels and comment text.</summary>
    public required ColorElement Text { get; init; }
    /// <summary>Secondary text: ids, subtitles, types and counts.</summary>
    public required ColorElement TextMuted { get; init; }
    /// <summary>Literal values written next to unconnected inputs.</summary>
    public required ColorElement Literal { get; init; }
    /// <summary>Input pins, the banner's rule and the highlight.</summary>
    public required ColorElement Accent { get; init; }
    /// <summary>Wires and output pins.</summary>
    public required ColorElement Wire { get; init; }
    /// <summary>Whatever is broken: unresolved nodes, dangling wires, faults.</summary>
    public required ColorElement Danger { get; init; }
    /// <summary>Whatever is doubtful: missing positions, notes, the empty-graph notice.</summary>
    public required ColorElement Warning { get; init; }
    /// <summary>The title banner, and the text on badges and plates.</summary>
    public required ColorElement Banner { get; init; }
    /// <summary>Comment boxes, washed and outlined.</summary>
    public required ColorElement Annotation { get; init; }

    /// <summary>Dark ink on a pale page.</summary>
    public static GraphTheme Light { get; } = new()
    {
        Background = new(244, 245, 247),
        Grid = new(201, 206, 214),
        NodeBody = new(255, 255, 255),
        NodeHeader = new(232, 236, 242),
        NodeStroke = new(174, 182, 194),
        Text = new(27, 31, 36),
        TextMuted = new(94, 104, 117),
        Literal = new(11, 110, 79),
        Accent = new(47, 111, 235),
        Wire = new(107, 118, 133),
        Danger = new(208, 53, 63),
        Warning = new(183, 121, 31),
        Banner = new(255, 255, 255),
        Annotation = new(197, 154, 0),
    };

    /// <summary>Pale ink on a dark page.</summary>
    public static GraphTheme Dark { get; } = new()
    {
        Background = new(22, 24, 29),
        Grid = new(52, 58, 68),
        NodeBody = new(34, 38, 45),
        NodeHeader = new(44, 50, 59),
        NodeStroke = new(74, 82, 94),
        Text = new(230, 233, 238),
        TextMuted = new(154, 164, 178),
        Literal = new(95, 211, 166),
        Accent = new(91, 155, 255),
        Wire = new(138, 149, 165),
        Danger = new(255, 92, 102),
        Warning = new(240, 180, 76),
        Banner = new(28, 31, 37),
        Annotation = new(227, 192, 74),
    };
}
