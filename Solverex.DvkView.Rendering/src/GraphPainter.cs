/*
 * Lays out a node graph once, then paints it at any zoom onto a canvas, and paints its title
 * banner separately. The constructor turns each node and wire of the render model into prepared
 * world-space geometry and pre-fitted text: pin points, Bézier control points, stub tips and
 * plates, ellipsized labels, and a culling rectangle for each. DrawGraph maps the visible area
 * back to world space, culls against those rectangles and paints in layers, using stroke paints
 * built once per pass for the current zoom. DrawBanner refits its text only when the width
 * changes. NodeAt and WireAt hit-test in world coordinates against the same prepared geometry.
 */
using System.Numerics;
using System.Globalization;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Effects;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.DvkView.Rendering;

/// <summary>Paints a node graph (grid, comments, wires, nodes and dangling-wire stubs) and its title banner onto a drawing canvas, and finds the node or wire at a world point.</summary>
internal sealed class GraphPainter
{
	/// <summary>
	/// World-space layout units shared by painting, preparation and PinPoint: pin rows start
	/// HeaderHeight + NodePadding below a node's top and step by PinRowHeight, so changing these
	/// moves pins and wire ends together.
	/// </summary>
	internal const float HeaderHeight = 44f, PinRowHeight = 22f, NodePadding = 12f, CornerRadius = 7f, GridSpacing = 40f;

	internal const float BannerHeight = 76f, NoteLineHeight = 20f;

	/// <summary>
	/// How far, in world units, each node's culling rectangle reaches past its box.
	/// </summary>
	internal const float StubReach = 232f;

	/// <summary>
	/// Device-pixel font size below which a run of text is skipped rather than drawn.
	/// </summary>
	private const float MinimumLegibleText = 3.5f;

	/// <summary>
	/// Step, in device pixels, to which FontAt rounds scaled font sizes.
	/// </summary>
	private const float FontQuantum = 0.25f;

	/// <summary>
	/// Smallest device-pixel gap allowed between grid dots; below it, DrawGrid uses a coarser
	/// multiple of GridSpacing.
	/// </summary>
	private const float MinimumGridPixels = 24f;

	private readonly GraphRenderModel _graph;

	private readonly GraphTheme _palette;

	/// <summary>
	/// One entry per model node, in model order, so an index here is the index NodeAt returns and
	/// DrawGraph's highlight takes.
	/// </summary>
	private readonly PreparedNode[] _nodes;

	private readonly PreparedWire[] _wires;

	/// <summary>
	/// Banner strings measured at construction and refitted by FitBanner when the drawing width
	/// changes.
	/// </summary>
	private readonly BannerText _banner;

	/// <summary>
	/// Fills are made once from the palette; only stroke widths depend on zoom, and those live in
	/// FrameInks.
	/// </summary>
	private readonly Paint _bodyFill, _headerFill, _brokenHeaderFill, _textFill, _mutedFill, _literalFill;

	private readonly Paint _accentFill, _wireFill, _dangerFill, _warningFill, _bannerFill;

	private readonly Paint _gridFill, _annotationWash;

	public GraphPainter(GraphRenderModel graph, GraphTheme palette)
	{
		ArgumentNullException.ThrowIfNull(graph);
		ArgumentNullException.ThrowIfNull(palette);
		// Fonts must be registered before Prepare and PrepareBanner measure any text.
		RenderFonts.Register();
		_graph = graph;
		_palette = palette;

		_bodyFill = Paint.CreateFill(palette.NodeBody);
		_headerFill = Paint.CreateFill(palette.NodeHeader);
		// Unresolved headers sit 42% of the way from the header colour to the danger colour. With
		// header red 40 and danger red 200, that is 40 + 160 × 0.42 = 107.
		_brokenHeaderFill = Paint.CreateFill(Blend(palette.NodeHeader, palette.Danger, 0.42f));
		_textFill = Paint.CreateFill(palette.Text);
		_mutedFill = Paint.CreateFill(palette.TextMuted);
		_literalFill = Paint.CreateFill(palette.Literal);
		_accentFill = Paint.CreateFill(palette.Accent);
		_wireFill = Paint.CreateFill(palette.Wire);
		_dangerFill = Paint.CreateFill(palette.Danger);
		_warningFill = Paint.CreateFill(palette.Warning);
		_bannerFill = Paint.CreateFill(palette.Banner);
		_gridFill = Paint.CreateFill(palette.Grid);
		// The annotation colour at alpha 38 of 255, a faint wash under each comment's outline.
		_annotationWash = Paint.CreateFill(new ColorElement(palette.Annotation.Red, palette.Annotation.Green, palette.Annotation.Blue, 38));

		// Preparation must follow the fills, because Prepare copies _headerFill or
		// _brokenHeaderFill into each node.
		_nodes = new PreparedNode[graph.Nodes.Count];
		for (var node = 0; node < _nodes.Length; node++)
			_nodes[node] = Prepare(graph.Nodes[node], graph.Flow);
		_wires = new PreparedWire[graph.Wires.Count];
		for (var wire = 0; wire < _wires.Length; wire++)
			_wires[wire] = Prepare(graph.Wires[wire]);
		// MeasureContent reads the prepared node boxes and stub reaches, so it must run after both
		// loops.
		ContentBounds = MeasureContent();
		_banner = PrepareBanner();
	}

	public GraphRenderModel Graph => _graph;

	public GraphTheme Palette => _palette;

	/// <summary>Every drawable mark, dangling-wire stubs included — the default frame covers the graph in full, not merely its node boxes.</summary>
	public RectF ContentBounds { get; }

	/// <summary>Notes ride the banner as a second band between frame and graph, so the title keeps its size and pitch.</summary>
	public float NoteBand => _graph.Notes.Count == 0 ? 0f : _graph.Notes.Count * NoteLineHeight + NodePadding;

	/// <summary>
	/// Three notes give 3 × 20 + 12 = 72, making the band 76 + 72 = 148 units tall; with no notes
	/// it is just 76.
	/// </summary>
	public float BannerBand => BannerHeight + NoteBand;

	/// <summary>
	/// Unscaled width, rounded up, at which the name, counts, subtitle and every note fit without
	/// ellipsis.
	/// </summary>
	public int BannerWidth => _banner.Width;

	public void DrawGraph(DrawingCanvas canvas, Viewport view, RectF area, int? highlight = null, bool grid = true)
	{
		ArgumentNullException.ThrowIfNull(canvas);
		if (area.IsEmpty || view.Zoom <= 0f)
			return;
		// Culling happens in world space: each prepared Reach is tested against the area mapped
		// back through the viewport.
		var visible = view.ToWorld(area);
		// Stroke paints are built once for this zoom and shared by every draw call in the pass.
		var inks = new FrameInks(this, view.Zoom);
		canvas.Save();
		canvas.ClipRect(area, ClipOperation.Intersect);
		if (grid)
			DrawGrid(canvas, view, area, visible);

		// Comments first, so they sit behind everything and never cover a wire or a node.
		foreach (var node in _nodes)
			if (node.IsAnnotation && node.Reach.IntersectsWith(visible))
				DrawAnnotation(canvas, view, node, inks);

		// Wires beneath the nodes they meet.
		foreach (var wire in _wires)
			if (!wire.Wire.IsDangling && wire.Reach.IntersectsWith(visible))
				DrawWire(canvas, view, wire, inks);

		// Nodes go above connected wires, so wire ends tuck under the pin dots drawn on the node.
		foreach (var node in _nodes)
			if (!node.IsAnnotation && node.Reach.IntersectsWith(visible))
				DrawNode(canvas, view, node, inks);

		// Stubs come after the nodes, so a stub and its label plate stay visible over any node
		// they cross.
		foreach (var wire in _wires)
			if (wire.Wire.IsDangling && wire.Reach.IntersectsWith(visible))
				DrawDanglingWire(canvas, view, wire, inks);

		// An out-of-range index is ignored. The ring sits 2 pixels outside the box and its radius
		// grows by the same 2, so it follows the node's rounded corners.
		if (highlight is { } selected && selected >= 0 && selected < _nodes.Length)
		{
			var box = view.ToDevice(_nodes[selected].Box).Inflate(2f, 2f);
			var radius = MathF.Max(CornerRadius * view.Zoom, 1f) + 2f;
			canvas.DrawRoundRect(box, radius, radius, inks.Highlight);
		}

		// The empty-graph card is drawn inside the clip, over the grid.
		if (_nodes.Length == 0)
			DrawEmptyGraph(canvas, area);
		canvas.Restore();
	}

	public void DrawBanner(DrawingCanvas canvas, float scale, float width, float graphScale = 1f)
	{
		ArgumentNullException.ThrowIfNull(canvas);
		if (width <= 0f || scale <= 0f)
			return;
		// Fitting works in unscaled banner units; every position below is those units times scale.
		FitBanner(width / scale);
		var banner = BannerBand * scale;
		canvas.DrawRect(RectF.FromXYWH(0f, 0f, width, banner), _bannerFill);

		var title = FontAt(21f, scale, true);
		var caption = FontAt(13f, scale, false);
		// Text starts 28 units from the left; the title baseline is at 34 and the subtitle
		// baseline at 57.
		canvas.DrawText(_banner.FittedName, 28f * scale, 34f * scale, title, _textFill);
		var subtitle = _banner.FittedSubtitle;
		// With invariant formatting, a scale of 0.625 is shown as "62.5%" and 0.5 as "50%".
		if (graphScale < 1f)
			subtitle += "  ·  drawn at " + (graphScale * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "% to fit";
		canvas.DrawText(subtitle, 28f * scale, 57f * scale, caption, _mutedFill);

		// Counts and faults are right-aligned 28 units from the right edge, on the title and
		// subtitle baselines.
		canvas.DrawText(_banner.Counts, width - 28f * scale, 34f * scale, TextAlign.Right, FontAt(14f, scale, false), _mutedFill);
		if (_banner.Faults.Length != 0)
			canvas.DrawText(_banner.Faults, width - 28f * scale, 57f * scale, TextAlign.Right, FontAt(14f, scale, true), _dangerFill);

		canvas.DrawLine(0f, banner - 0.5f * scale, width, banner - 0.5f * scale, Paint.CreateStroke(_palette.Accent, 2f * scale));

		// Notes start at 82, just under the 76-unit title band. Each baseline is 13 units into its
		// 20-unit row; severe notes take the danger colour and the rest the warning colour.
		var y = 82f * scale;
		for (var note = 0; note < _banner.FittedNotes.Length; note++)
		{
			canvas.DrawText(_banner.FittedNotes[note], 28f * scale, y + 13f * scale, caption, _banner.NoteSevere[note] ? _dangerFill : _warningFill);
			y += NoteLineHeight * scale;
		}
	}

	public int? NodeAt(Vector2 world)
	{
		// Code nodes win over comments underneath them; among comments, the topmost one wins.
		for (var i = _nodes.Length - 1; i >= 0; i--)
			if (!_nodes[i].IsAnnotation && _nodes[i].Box.Contains(world))
				return i;
		for (var i = _nodes.Length - 1; i >= 0; i--)
			if (_nodes[i].IsAnnotation && _nodes[i].Box.Contains(world))
				return i;
		return null;
	}

	public int? WireAt(Vector2 world, float tolerance)
	{
		int? hit = null;
		// Distances are compared squared, and starting at tolerance² lets only wires within
		// tolerance hit. With tolerance 5, a wire 4 away (16 < 25) hits and one 6 away (36) does
		// not. Scanning backwards with a strict < lets the later wire win a tie.
		var best = tolerance * tolerance;
		for (var i = _wires.Length - 1; i >= 0; i--)
		{
			var wire = _wires[i];
			// The box test, widened by tolerance, skips curve sampling for wires far from the
			// point.
			if (!wire.Reach.Inflate(tolerance, tolerance).Contains(world))
				continue;
			// A stub is tested as its straight segment from pin to tip; its plate does not count
			// as a hit.
			var distance = wire.Wire.IsDangling
				? SegmentDistanceSquared(world, wire.From, wire.Tip)
				: CurveDistanceSquared(world, wire);
			if (distance < best) { best = distance; hit = i; }
		}
		return hit;
	}

	private static float CurveDistanceSquared(Vector2 point, PreparedWire wire)
	{
		var best = float.MaxValue;
		var previous = wire.From;
		// The curve is treated as 24 straight chords, and the nearest chord gives the distance.
		const int steps = 24;
		for (var step = 1; step <= steps; step++)
		{
			var t = step / (float)steps;
			var current = Cubic(wire.From, wire.Control1, wire.Control2, wire.To, t);
			best = MathF.Min(best, SegmentDistanceSquared(point, previous, current));
			previous = current;
		}
		return best;
	}

	private static Vector2 Cubic(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
	{
		// Bernstein form of a cubic Bézier: t = 0 gives p0, t = 1 gives p3, and t = 0.5 gives (p0
		// + 3p1 + 3p2 + p3) / 8.
		var inverse = 1f - t;
		return inverse * inverse * inverse * p0
			+ 3f * inverse * inverse * t * p1
			+ 3f * inverse * t * t * p2
			+ t * t * t * p3;
	}

	private static float SegmentDistanceSquared(Vector2 point, Vector2 a, Vector2 b)
	{
		var segment = b - a;
		var length = segment.LengthSquared();
		// Projects the point onto the segment, clamped to its ends; a zero-length segment measures
		// to a. For a = (0,0), b = (10,0) and point (15,3), t = 1.5 clamps to 1, the nearest point
		// is (10,0), and the result is 25 + 9 = 34.
		var t = length <= float.Epsilon ? 0f : Math.Clamp(Vector2.Dot(point - a, segment) / length, 0f, 1f);
		return (point - (a + segment * t)).LengthSquared();
	}

	private void DrawGrid(DrawingCanvas canvas, Viewport view, RectF area, RectF visible)
	{
		var spacing = GridSpacing * view.Zoom;
		if (spacing <= 0f)
			return;
		// The world step widens to a whole multiple of GridSpacing until dots are at least 24
		// pixels apart. At zoom 0.3 the spacing is 12 pixels, so step = ceil(24 / 12) = 2 and dots
		// fall every 80 world units.
		var step = Math.Max(1, (int)Math.Ceiling(MinimumGridPixels / spacing));
		var cell = GridSpacing * step;
		// Snapping to a multiple of cell keeps dots fixed to the world while panning: visible.Left
		// = -130 with cell 80 gives floor(-1.625) × 80 = -160.
		var left = MathF.Floor(visible.Left / cell) * cell;
		var top = MathF.Floor(visible.Top / cell) * cell;
		if (view.Zoom >= 1.5f)
		{
			// Zoomed in, the grid is drawn as round dots.
			var radius = 1.2f * view.Zoom;
			for (var x = left; x <= visible.Right; x += cell)
				for (var y = top; y <= visible.Bottom; y += cell)
					canvas.DrawCircle(view.X(x), view.Y(y), radius, _gridFill);
			return;
		}

		// Zoomed out, the dots are written straight into the pixel rows rather than drawn one by one.
		var buffer = canvas.Surface.Buffer;
		var target = area.RoundIn().Intersect(new RectI(0, 0, buffer.Width, buffer.Height));
		if (target.IsEmpty)
			return;
		// Full alpha: each dot replaces its pixel rather than blending over it.
		var tint = new ColorElement(_palette.Grid.Red, _palette.Grid.Green, _palette.Grid.Blue, 0xFF);
		// Each dot is two pixels square once the dots are 60 pixels or more apart, one pixel otherwise.
		var across = spacing * step >= 60f ? 2 : 1;
		for (var y = top; y <= visible.Bottom; y += cell)
		{
			var row = (int)MathF.Round(view.Y(y));
			for (var offset = 0; offset < across; offset++)
			{
				var pixelRow = row + offset;
				if (pixelRow < target.Top || pixelRow >= target.Bottom)
					continue;
				var span = buffer.GetRow(pixelRow);
				for (var x = left; x <= visible.Right; x += cell)
				{
					var column = (int)MathF.Round(view.X(x));
					for (var lead = 0; lead < across; lead++)
					{
						var pixel = column + lead;
						if (pixel >= target.Left && pixel < target.Right)
							span[pixel] = tint;
					}
				}
			}
		}
	}

	private void DrawEmptyGraph(DrawingCanvas canvas, RectF area)
	{
		// A graph with no nodes says so plainly, rather than showing nothing but the grid.
		var note = RectF.FromXYWH(area.MidX - 220f, area.MidY - 46f, 440f, 92f);
		canvas.DrawRoundRect(note, CornerRadius, CornerRadius, _bodyFill);
		var edge = Paint.CreateStroke(_palette.Warning, 2f);
		edge.PathEffect = PathEffect.CreateDash([8f, 6f]);
		canvas.DrawRoundRect(note, CornerRadius, CornerRadius, edge);
		canvas.DrawText("This graph holds no nodes", note.MidX, note.Top + 28f, TextAlign.Center, RenderFonts.SemiboldAt(16f), _warningFill);
		canvas.DrawText("The file said so; nothing was dropped drawing it", note.MidX, note.Top + 64f, TextAlign.Center, RenderFonts.At(12f), _mutedFill);
	}

	private void DrawAnnotation(DrawingCanvas canvas, Viewport view, PreparedNode node, FrameInks inks)
	{
		var box = view.ToDevice(node.Box);
		var radius = CornerRadius * view.Zoom;
		canvas.DrawRoundRect(box, radius, radius, _annotationWash);
		canvas.DrawRoundRect(box, radius, radius, inks.Annotation);
		// Comment text is skipped below zoom 0.25. When shown, it starts one pin row below the top
		// and steps 19 units per line.
		if (14f * view.Zoom < MinimumLegibleText)
			return;
		var font = FontAt(14f, view.Zoom, false);
		var y = box.Top + PinRowHeight * view.Zoom;
		foreach (var line in node.AnnotationLines)
		{
			canvas.DrawText(line, box.Left + NodePadding * view.Zoom, y, font, _textFill);
			y += 19f * view.Zoom;
		}
	}

	private void DrawNode(DrawingCanvas canvas, Viewport view, PreparedNode node, FrameInks inks)
	{
		var zoom = view.Zoom;
		var box = view.ToDevice(node.Box);
		// Under 3 device pixels in either direction, a node is a flat header-coloured rectangle
		// with no corners, text or pins.
		if (box.Width < 3f || box.Height < 3f)
		{
			canvas.DrawRect(box, node.HeaderFill);
			return;
		}
		var radius = CornerRadius * zoom;
		canvas.DrawRoundRect(box, radius, radius, _bodyFill);

		// Header: the frame's rounded top corners cap it, so the strip below stops where it has to.
		var headerHeight = Math.Min(HeaderHeight * zoom, box.Height);
		if (headerHeight >= 2f)
		{
			canvas.DrawRoundRect(RectF.FromXYWH(box.Left, box.Top, box.Width, headerHeight), radius, radius, node.HeaderFill);
			// This square strip from radius downward covers the rounded bottom corners of the
			// header shape, leaving only its top corners rounded.
			if (headerHeight > radius)
				canvas.DrawRect(RectF.FromXYWH(box.Left, box.Top + radius, box.Width, headerHeight - radius), node.HeaderFill);
			if (node.Broken && 14f * zoom >= 3f)
				Hatch(canvas, box, radius, zoom, inks.Hatch);
		}
		// Outline priority is unresolved, then missing position, then normal; the header rule
		// follows the same order.
		var edge = node.Broken ? inks.DangerStroke : node.Node.PositionMissing ? inks.WarningStroke : inks.NodeStroke;
		canvas.DrawRoundRect(box, radius, radius, edge);
		if (headerHeight >= 2f)
		{
			var rule = node.Broken ? inks.DangerRule : node.Node.PositionMissing ? inks.WarningRule : inks.NodeRule;
			canvas.DrawLine(box.Left, box.Top + headerHeight, box.Right, box.Top + headerHeight, rule);
		}

		// The title needs zoom of at least about 0.233 (15 × zoom ≥ 3.5); the identity and
		// subtitle need about 0.318 (11 × zoom ≥ 3.5).
		if (15f * zoom >= MinimumLegibleText)
		{
			canvas.DrawText(node.Title, box.Left + NodePadding * zoom, box.Top + 20f * zoom, FontAt(15f, zoom, true), node.Broken ? _dangerFill : _textFill);
			if (11f * zoom >= MinimumLegibleText)
			{
				var caption = FontAt(11f, zoom, false);
				// Right-aligned 10 units in from the right edge, inside the space Prepare reserved
				// beside the title.
				canvas.DrawText(node.Identity, box.Right - 10f * zoom, box.Top + 17f * zoom, TextAlign.Right, caption, _mutedFill);
				if (node.Subtitle is not null)
					canvas.DrawText(node.Subtitle, box.Left + NodePadding * zoom, box.Top + 36f * zoom, caption, node.Broken ? _dangerFill : _mutedFill);
			}
		}

		DrawPins(canvas, view, node, box);

		// Badges sit one pin row above the bottom edge: NO POSITION at the left, UNRESOLVED
		// right-aligned using the width Prepare measured.
		if (17f * zoom >= 4f)
		{
			if (node.Node.PositionMissing)
				Badge(canvas, zoom, box.Left + 10f * zoom, box.Bottom - PinRowHeight * zoom, "NO POSITION", node.NoPositionBadgeWidth, _warningFill);
			if (node.Broken)
				Badge(canvas, zoom, box.Right - (10f + node.UnresolvedBadgeWidth) * zoom, box.Bottom - PinRowHeight * zoom, "UNRESOLVED", node.UnresolvedBadgeWidth, _dangerFill);
		}
	}

	private void DrawPins(DrawingCanvas canvas, Viewport view, PreparedNode node, RectF box)
	{
		var zoom = view.Zoom;
		var pinRadius = 4f * zoom;
		// A radius under 0.75 pixels means a zoom below 0.1875.
		if (pinRadius < 0.75f)
		{
			// The nodes are still the navigation targets when far out; their pin dots and their text are not.
			return;
		}
		// Top-to-bottom nodes show dots only: inputs in the accent colour and outputs in the wire
		// colour.
		if (_graph.Flow == GraphFlow.TopToBottom)
		{
			foreach (var pin in node.Inputs)
				canvas.DrawCircle(view.ToDevice(pin.Point), pinRadius, _accentFill);
			foreach (var pin in node.Outputs)
				canvas.DrawCircle(view.ToDevice(pin.Point), pinRadius, _wireFill);
			return;
		}

		// Labels need 12 × zoom ≥ 3.5 and details 10 × zoom ≥ 3.5; each font is made only when its
		// text will be drawn.
		var textFits = NodePadding * zoom >= MinimumLegibleText;
		var detailFits = 10f * zoom >= MinimumLegibleText;
		var bodyFont = textFits ? FontAt(NodePadding, zoom, false) : null;
		var detailFont = detailFits ? FontAt(10f, zoom, false) : null;
		// Right-to-left mirrors the layout: inputs go on the right edge, aligned right, and
		// outputs on the left, aligned left.
		var mirrored = _graph.Flow == GraphFlow.RightToLeft;
		var inputX = mirrored ? box.Right - NodePadding * zoom : box.Left + NodePadding * zoom;
		var outputX = mirrored ? box.Left + NodePadding * zoom : box.Right - NodePadding * zoom;
		var inputAlign = mirrored ? TextAlign.Right : TextAlign.Left;
		var outputAlign = mirrored ? TextAlign.Left : TextAlign.Right;
		foreach (var pin in node.Inputs)
		{
			var point = view.ToDevice(pin.Point);
			canvas.DrawCircle(point, pinRadius, _accentFill);
			if (textFits)
			{
				// The baseline sits 4 units below the pin centre, roughly centring the text on the
				// dot.
				canvas.DrawText(pin.Label, inputX, point.Y + 4f * zoom, inputAlign, bodyFont, _textFill);
				if (detailFits && pin.Detail is not null)
					canvas.DrawText(pin.Detail, view.X(pin.DetailX), point.Y + 4f * zoom, inputAlign, detailFont, pin.DetailIsLiteral ? _literalFill : _mutedFill);
			}
		}
		foreach (var pin in node.Outputs)
		{
			var point = view.ToDevice(pin.Point);
			canvas.DrawCircle(point, pinRadius, _wireFill);
			if (textFits)
				canvas.DrawText(pin.Label, outputX, point.Y + 4f * zoom, outputAlign, bodyFont, _textFill);
		}
	}

	private void Badge(DrawingCanvas canvas, float zoom, float x, float y, string text, float width, Paint colour)
	{
		// The plate is 17 units tall with a radius of half its height, so its ends are fully
		// round; its text takes the banner colour against the plate.
		var plate = RectF.FromXYWH(x, y, width * zoom, 17f * zoom);
		canvas.DrawRoundRect(plate, plate.Height / 2f, plate.Height / 2f, colour);
		if (10f * zoom >= MinimumLegibleText)
			canvas.DrawText(text, plate.MidX, y + 12.5f * zoom, TextAlign.Center, FontAt(10f, zoom, true), _bannerFill);
	}

	private static void Hatch(DrawingCanvas canvas, RectF box, float radius, float zoom, Paint stripe)
	{
		canvas.Save();
		canvas.ClipRoundRect(RoundRectF.FromRect(box, radius), ClipOperation.Intersect, antialias: true);
		var spacing = Math.Max(14f * zoom, 3f);
		// Each stripe runs at 45° from (offset, bottom) to (offset + height, top). Starting one
		// box height to the left lets the first stripes cover the bottom-left corner, and spacing
		// never drops below 3 pixels.
		for (var offset = box.Left - box.Height; offset < box.Right; offset += spacing)
			canvas.DrawLine(offset, box.Bottom, offset + box.Height, box.Top, stripe);
		canvas.Restore();
	}

	private void DrawWire(DrawingCanvas canvas, Viewport view, PreparedWire wire, FrameInks inks)
	{
		// World control points map through the viewport like the end points, since scaling and
		// translation keep a Bézier a Bézier.
		var path = new VectorPath()
			.MoveTo(view.ToDevice(wire.From))
			.CubicTo(view.ToDevice(wire.Control1), view.ToDevice(wire.Control2), view.ToDevice(wire.To));
		canvas.DrawPath(path, inks.Wire);
	}

	private void DrawDanglingWire(DrawingCanvas canvas, Viewport view, PreparedWire wire, FrameInks inks)
	{
		var zoom = view.Zoom;
		var from = view.ToDevice(wire.From);
		var tip = view.ToDevice(wire.Tip);
		canvas.DrawLine(from, tip, inks.Stub);
		// The tip is a ring filled with the banner colour; its radius never drops below 1.5
		// pixels.
		var tagRadius = Math.Max(5f * zoom, 1.5f);
		canvas.DrawCircle(tip, tagRadius, _bannerFill);
		canvas.DrawCircle(tip, tagRadius, inks.DangerStroke);
		var plate = view.ToDevice(wire.Plate);
		canvas.DrawRoundRect(plate, plate.Height / 2f, plate.Height / 2f, _dangerFill);
		// The plate is always drawn, but its label only when 11 × zoom ≥ 3.5.
		if (11f * zoom >= MinimumLegibleText)
			canvas.DrawText(wire.Label, plate.MidX, plate.Top + 13f * zoom, TextAlign.Center, FontAt(11f, zoom, true), _bannerFill);
	}

	private PreparedNode Prepare(NodeRender node, GraphFlow flow)
	{
		var box = RectF.FromXYWH((float)node.Position.X, (float)node.Position.Y, (float)node.Size.X, (float)node.Size.Y);
		var broken = node.Condition == NodeCondition.Unresolved;
		var prepared = new PreparedNode
		{
			Node = node,
			Box = box,
			Reach = box.Inflate(StubReach, StubReach),
			Broken = broken,
			IsAnnotation = node.Condition == NodeCondition.Annotation,
			HeaderFill = broken ? _brokenHeaderFill : _headerFill,
		};
		if (prepared.IsAnnotation)
		{
			// Comment text wraps to the box width less 32 units, at most 8 lines; a comment
			// without annotation text shows its title.
			prepared.AnnotationLines = [.. Wrap(node.Annotation ?? node.Title, RenderFonts.At(14f), box.Width - 32f, maximumLines: 8)];
			return prepared;
		}
		// The node's number sits in the header's corner, so the title leaves room for it.
		var title = RenderFonts.SemiboldAt(15f);
		var caption = RenderFonts.At(11f);
		prepared.Identity = "#" + node.Id.ToString(CultureInfo.InvariantCulture);
		// Title space is the box width less 32, less the identity width plus a 10-unit gap. For a
		// 240-wide box and an identity measuring 18, the title gets 240 - 32 - 28 = 180.
		var reserved = caption.MeasureText(prepared.Identity.AsSpan()) + 10f;
		prepared.Title = title.Ellipsize(node.Title, box.Width - 32f - reserved, 0f, "…");
		// An unresolved node shows its note, or "does not resolve", in place of the subtitle. An
		// empty result leaves Subtitle null, so DrawNode skips that line.
		var meaning = broken ? (node.Note ?? "does not resolve") : node.Subtitle;
		prepared.Subtitle = string.IsNullOrEmpty(meaning) ? null : caption.Ellipsize(meaning, box.Width - 32f, 0f, "…");
		if (node.PositionMissing)
			prepared.NoPositionBadgeWidth = BadgeWidth("NO POSITION");
		if (broken)
			prepared.UnresolvedBadgeWidth = BadgeWidth("UNRESOLVED");
		prepared.Inputs = new PreparedPin[node.Inputs.Count];
		prepared.Outputs = new PreparedPin[node.Outputs.Count];
		// Pins use the same PinPoint as the wires, so wire ends land exactly on the dots.
		for (var i = 0; i < node.Inputs.Count; i++)
			prepared.Inputs[i] = new PreparedPin { Point = PinPoint(node, i, node.Inputs.Count, true, flow) };
		for (var i = 0; i < node.Outputs.Count; i++)
			prepared.Outputs[i] = new PreparedPin { Point = PinPoint(node, i, node.Outputs.Count, false, flow) };

		if (flow == GraphFlow.TopToBottom)
			return prepared;                // top-to-bottom pins carry no labels

		var text = RenderFonts.At(12f);
		var detailFont = RenderFonts.At(10f);
		// Input labels may use half the width less 16, which is 104 units for width 240; output
		// labels are cut to the same limit below.
		var inputEnd = box.Width / 2f - 16f;
		var start = flow == GraphFlow.RightToLeft ? box.Right - 12f : box.Left + 12f;
		var longestOutput = 0f;
		foreach (var pin in node.Outputs)
			longestOutput = Math.Max(longestOutput, text.MeasureText(pin.Title.AsSpan()));
		// Outputs start after 32 units of margin, the longest output label and a 14-unit gap, but
		// never before inputEnd. Width 240 with a 50-unit label gives max(104, 144) = 144; with no
		// outputs it is width - 32.
		var outputStart = node.Outputs.Count == 0 ? box.Width - 32f : Math.Max(inputEnd, box.Width - 32f - longestOutput - 14f);
		for (var i = 0; i < node.Inputs.Count; i++)
		{
			var pin = node.Inputs[i];
			var preparedPin = prepared.Inputs[i];
			preparedPin.Label = text.Ellipsize(pin.Title, inputEnd, 0f, "…");
			// GraphImageRenderer.LiteralSlot decides where an input's detail may go; a slot
			// without width leaves the pin with no detail and DetailX unset.
			var slot = GraphImageRenderer.LiteralSlot(start, outputStart, text.MeasureText(preparedPin.Label.AsSpan()), flow);
			var detailStart = slot.Start;
			var slotWidth = slot.Width;
			if (slotWidth <= 0f)
				continue;
			preparedPin.DetailX = detailStart;
			// An unconnected pin with a literal shows the literal; otherwise the type name, if
			// any, fills the slot.
			if (!string.IsNullOrEmpty(pin.Literal) && !pin.IsConnected)
			{
				preparedPin.Detail = detailFont.Ellipsize(pin.Literal, slotWidth, 0f, "…");
				preparedPin.DetailIsLiteral = true;
			}
			else if (!string.IsNullOrEmpty(pin.TypeName))
				preparedPin.Detail = detailFont.Ellipsize(pin.TypeName, slotWidth, 0f, "…");
		}
		for (var i = 0; i < node.Outputs.Count; i++)
			prepared.Outputs[i].Label = text.Ellipsize(node.Outputs[i].Title, inputEnd, 0f, "…");
		return prepared;
	}

	private PreparedWire Prepare(WireRender wire)
	{
		var flow = _graph.Flow;
		if (!wire.IsDangling)
		{
			var from = _graph.Nodes[wire.FromNode];
			var to = _graph.Nodes[wire.ToNode];
			var start = PinPoint(from, wire.FromPin, from.Outputs.Count, false, flow);
			var arrive = PinPoint(to, wire.ToPin, to.Inputs.Count, true, flow);
			var vertical = flow == GraphFlow.TopToBottom;
			// Control points pull out along the flow by half the pin-to-pin distance on that axis,
			// held within 40 to 220. From x 100 to x 500 the pull is 200, putting both control
			// points at x 300; a 30-unit gap is raised to 40. The absolute value makes backward
			// wires bulge the same way.
			var drop = Math.Clamp(Math.Abs(vertical ? arrive.Y - start.Y : arrive.X - start.X) * 0.5f, 40f, 220f);
			// Right-to-left flips the horizontal pull, so curves leave and enter pins on the
			// proper side.
			var along = flow == GraphFlow.RightToLeft ? -drop : drop;
			var control1 = vertical ? new Vector2(start.X, start.Y + drop) : new Vector2(start.X + along, start.Y);
			var control2 = vertical ? new Vector2(arrive.X, arrive.Y - drop) : new Vector2(arrive.X - along, arrive.Y);
			var prepared = new PreparedWire { Wire = wire, From = start, Control1 = control1, Control2 = control2, To = arrive };
			// A cubic Bézier lies inside the hull of its four points, so their bounding box, grown
			// by 4 units for the stroke, holds the drawn curve.
			var reach = RectF.FromCorners(start, arrive);
			reach = reach.Union(control1);
			reach = reach.Union(control2);
			prepared.Reach = reach.Inflate(4f, 4f);
			return prepared;
		}

		// A known source means the target is missing, and the stub hangs off the source's output
		// pin; otherwise it hangs off the target's input pin.
		var missingTarget = wire.FromNode >= 0;
		var anchor = missingTarget ? wire.FromNode : wire.ToNode;
		// With neither end known, the wire gets no geometry and an empty reach, which
		// MeasureContent skips.
		if (anchor < 0)
			return new PreparedWire { Wire = wire, Reach = RectF.Empty };
		var node = _graph.Nodes[anchor];
		var pin = missingTarget ? PinPoint(node, wire.FromPin, node.Outputs.Count, false, flow) : PinPoint(node, wire.ToPin, node.Inputs.Count, true, flow);
		var direction = GraphImageRenderer.StubDirection(flow, missingTarget);
		// The tip is the pin plus 64 times the direction GraphImageRenderer.StubDirection gives
		// for this flow and missing end.
		var tip = pin + direction * 64f;
		var identity = missingTarget ? wire.ToNodeId : wire.FromNodeId;
		var label = "#" + identity.ToString(CultureInfo.InvariantCulture) + " not here";
		var plateWidth = RenderFonts.SemiboldAt(11f).MeasureText(label.AsSpan()) + 14f;
		// For a missing target in left-to-right flow, the plate sits 8 units to the right of the
		// tip; otherwise it goes on the left, and right-to-left swaps the sides. It is 18 tall,
		// centred on the tip's y.
		var plate = (flow == GraphFlow.RightToLeft ? !missingTarget : missingTarget)
			? RectF.FromXYWH(tip.X + 8f, tip.Y - 9f, plateWidth, 18f)
			: RectF.FromXYWH(tip.X - 8f - plateWidth, tip.Y - 9f, plateWidth, 18f);
		var stub = new PreparedWire { Wire = wire, From = pin, Tip = tip, Label = label, Plate = plate };
		var dangle = RectF.FromCorners(pin, tip);
		dangle = dangle.Union(plate);
		stub.Reach = dangle.Inflate(6f, 6f);
		return stub;
	}

	private RectF MeasureContent()
	{
		// An empty graph still gets a 640 by 200 frame, so a view has something to fit.
		if (_nodes.Length == 0)
			return RectF.FromXYWH(0f, 0f, 640f, 200f);
		var bounds = _nodes[0].Box;
		foreach (var node in _nodes)
			bounds = bounds.Union(node.Box);
		// Stubs extend past their nodes, so their reaches are added to the bounds.
		foreach (var wire in _wires)
			if (wire.Wire.IsDangling && !wire.Reach.IsEmpty)
				bounds = bounds.Union(wire.Reach);
		return bounds;
	}

	private BannerText PrepareBanner()
	{
		var prepared = new BannerText
		{
			Counts = $"{_graph.Nodes.Count} nodes   {_graph.Wires.Count} wires",
			NoteSevere = new bool[_graph.Notes.Count],
		};
		var faults = new List<string>();
		// Only non-zero fault counts are listed, joined by three spaces; with none, Faults is
		// empty and DrawBanner skips it.
		if (_graph.UnresolvedCount != 0)
			faults.Add($"{_graph.UnresolvedCount} unresolved");
		if (_graph.DanglingWireCount != 0)
			faults.Add($"{_graph.DanglingWireCount} dangling");
		prepared.Faults = string.Join("   ", faults);
		for (var note = 0; note < _graph.Notes.Count; note++)
			prepared.NoteSevere[note] = _graph.Notes[note].StartsWith("FAULT", StringComparison.Ordinal);

		var title = RenderFonts.SemiboldAt(21f).MeasureText(_graph.Name.AsSpan());
		var caption = RenderFonts.At(14f).MeasureText(prepared.Counts.AsSpan());
		// The width is the name plus the counts plus 90 units of margins and gap, raised to fit
		// the subtitle or any note with 56 units of side margins.
		var width = title + caption + 90f;
		width = Math.Max(width, RenderFonts.At(13f).MeasureText(_graph.Subtitle.AsSpan()) + 56f);
		foreach (var note in _graph.Notes)
			width = Math.Max(width, RenderFonts.At(13f).MeasureText(note.AsSpan()) + 56f);
		prepared.Width = (int)Math.Ceiling(width);
		return prepared;
	}

	private void FitBanner(float width)
	{
		// The fit is skipped while the width stays within half a unit of the last one; FittedFor
		// starts at -1, so the first call always fits.
		if (Math.Abs(_banner.FittedFor - width) < 0.5f)
			return;
		_banner.FittedFor = width;
		var caption = RenderFonts.At(14f).MeasureText(_banner.Counts.AsSpan());
		// The name gets the width less 56 units of side margins, the counts and a 34-unit gap, but
		// never less than 40; counts are measured with the face DrawBanner draws them in.
		_banner.FittedName = RenderFonts.SemiboldAt(21f).Ellipsize(_graph.Name, Math.Max(width - 56f - caption - 34f, 40f), 0f, "…");
		// The subtitle gives way to the faults text and a 34-unit gap, but only when there are
		// faults.
		var faults = _banner.Faults.Length == 0 ? 0f : RenderFonts.SemiboldAt(14f).MeasureText(_banner.Faults.AsSpan()) + 34f;
		_banner.FittedSubtitle = RenderFonts.At(13f).Ellipsize(_graph.Subtitle, Math.Max(width - 56f - faults, 40f), 0f, "…");
		_banner.FittedNotes = new string[_graph.Notes.Count];
		for (var note = 0; note < _graph.Notes.Count; note++)
			_banner.FittedNotes[note] = RenderFonts.At(13f).Ellipsize(_graph.Notes[note], Math.Max(width - 56f, 40f), 0f, "…");
	}

	private static float BadgeWidth(string text) => RenderFonts.SemiboldAt(10f).MeasureText(text.AsSpan()) + 16f;

	internal static Vector2 PinPoint(NodeRender node, int pin, int count, bool input, GraphFlow flow)
	{
		if (flow != GraphFlow.TopToBottom)
		{
			// Left-to-right puts inputs on the left edge and outputs on the right, and
			// right-to-left swaps them. Out-of-range pin numbers clamp to the first or last row,
			// and a count of zero uses row 0.
			var left = input == (flow != GraphFlow.RightToLeft);
			var index = count == 0 ? 0 : Math.Clamp(pin, 0, count - 1);
			// A node at y 100 puts pin 2 at 100 + 44 + 12 + 2 × 22 = 200.
			return new Vector2((float)(left ? node.Position.X : node.Position.X + node.Size.X),
				(float)node.Position.Y + HeaderHeight + NodePadding + index * PinRowHeight);
		}
		var slot = count == 0 ? 0 : Math.Clamp(pin, 0, count - 1);
		var width = (float)node.Size.X;
		// Top-to-bottom pins are centred in equal slices of the width, with inputs on the top edge
		// and outputs on the bottom. For a 200-wide node with 4 pins, slot 1 sits 200 × 2 / 4 -
		// 200 / 8 = 75 from the left.
		return new Vector2((float)node.Position.X + width * (slot + 1) / Math.Max(count, 1) - width / (2 * Math.Max(count, 1)),
			(float)(input ? node.Position.Y : node.Position.Y + node.Size.Y));
	}

    /// <summary>Display text is quantised so a smoothly changing zoom revisits cached rasterised faces instead of minting a fresh one per frame, and the floor keeps a zoomed-out face legible rather than degenerate.</summary>
    private static Font FontAt(float size, float zoom, bool semibold)
    {
		// At size 15 and zoom 0.37, 5.55 / 0.25 = 22.2 rounds to 22, giving 5.5; the result never
		// drops below 0.25.
		var scaled = MathF.Max(MathF.Round(size * zoom / FontQuantum) * FontQuantum, FontQuantum);
		return semibold ? RenderFonts.SemiboldAt(scaled) : RenderFonts.At(scaled);
	}

	private static ColorElement Blend(ColorElement under, ColorElement over, float amount)
		=> new((byte)(under.Red + (over.Red - under.Red) * amount),
			(byte)(under.Green + (over.Green - under.Green) * amount),
			(byte)(under.Blue + (over.Blue - under.Blue) * amount),
			255);

	private static IEnumerable<string> Wrap(string text, Font font, float width, int maximumLines)
	{
		var produced = new List<string>();
		// Lines break at newlines and spaces, and a word wider than the width still takes a line
		// of its own. Output stops at maximumLines, dropping the remaining text; an empty
		// paragraph yields an empty line.
		foreach (var paragraph in (text ?? string.Empty).Split('\n'))
		{
			var line = string.Empty;
			foreach (var word in paragraph.Split(' '))
			{
				var candidate = line.Length == 0 ? word : line + " " + word;
				if (font.MeasureText(candidate.AsSpan()) <= width || line.Length == 0)
					line = candidate;
				else
				{
					produced.Add(line);
					line = word;
				}
				if (produced.Count >= maximumLines)
					return produced;
			}
			produced.Add(line);
			if (produced.Count >= maximumLines)
				return produced;
		}
		return produced;
	}

	private sealed class PreparedPin
	{
		public Vector2 Point;

		public string Label = string.Empty;

		/// <summary>
		/// A literal or type name between the label and the outputs; null when there is none or no
		/// slot to hold it.
		/// </summary>
		public string? Detail;

		public bool DetailIsLiteral;

		/// <summary>
		/// World x where the detail text starts; read only when Detail is set.
		/// </summary>
		public float DetailX;
	}

	private sealed class PreparedNode
	{
		public required NodeRender Node;

		public required RectF Box;

		/// <summary>The box widened by the stub reach, so a wire that points beyond a frame still repaints when that frame does.</summary>
		public required RectF Reach;

		public bool Broken;

		public bool IsAnnotation;

		public Paint HeaderFill = null!;

		public string? Subtitle;

		public float NoPositionBadgeWidth;

		public float UnresolvedBadgeWidth;

		public string Identity = string.Empty;

		public string Title = string.Empty;

		public PreparedPin[] Inputs = [];

		public PreparedPin[] Outputs = [];

		/// <summary>
		/// Filled only for comment nodes; code nodes use Title, Identity, Subtitle and the pins.
		/// </summary>
		public string[] AnnotationLines = [];
	}

	private sealed class PreparedWire
	{
		public required WireRender Wire;

		/// <summary>
		/// Connected wires use From, the two controls and To; stubs use From, Tip, Plate and Label.
		/// </summary>
		public Vector2 From, Control1, Control2, To;

		public RectF Reach;

		public Vector2 Tip;

		public RectF Plate;

		public string Label = string.Empty;
	}

	private sealed class BannerText
	{
		public int Width;

		public string Counts = string.Empty;

		public string Faults = string.Empty;

		public bool[] NoteSevere = [];

		/// <summary>
		/// Unscaled banner width the fitted strings were made for.
		/// </summary>
		public float FittedFor = -1f;

		public string FittedName = string.Empty;

		public string FittedSubtitle = string.Empty;

		public string[] FittedNotes = [];
	}

	/// <summary>Every wire- and frame-stroke paint for one pass, made once for the pass's zoom.</summary>
	private readonly struct FrameInks
	{
		public readonly Paint NodeStroke, WarningStroke, DangerStroke;

		public readonly Paint NodeRule, WarningRule, DangerRule;

		public readonly Paint Wire, Stub, Hatch, Annotation, Accent, Highlight;

		public FrameInks(GraphPainter painter, float zoom)
		{
			var palette = painter._palette;
			// Widths are in world units scaled by zoom, with Stroke's 0.75-pixel floor; the stub's
			// dash and gap have their own floors of 2 and 1.5 pixels.
			NodeStroke = Stroke(palette.NodeStroke, 1.25f, zoom);
			WarningStroke = Stroke(palette.Warning, 1.25f, zoom);
			DangerStroke = Stroke(palette.Danger, 2.5f, zoom);
			NodeRule = Stroke(palette.NodeStroke, 1f, zoom);
			WarningRule = Stroke(palette.Warning, 1f, zoom);
			DangerRule = Stroke(palette.Danger, 1f, zoom);
			Wire = Stroke(palette.Wire, 2f, zoom);
			Wire.StrokeCap = StrokeCap.Round;
			Stub = Stroke(palette.Danger, 2.5f, zoom);
			Stub.StrokeCap = StrokeCap.Round;
			Stub.PathEffect = PathEffect.CreateDash([Math.Max(7f * zoom, 2f), Math.Max(5f * zoom, 1.5f)]);
			// A faint danger colour, alpha 46 of 255, laid over the header.
			Hatch = Stroke(new ColorElement(palette.Danger.Red, palette.Danger.Green, palette.Danger.Blue, 46), 3f, zoom);
			Annotation = Stroke(palette.Annotation, 1.5f, zoom);
			Accent = Stroke(palette.Accent, 2f, zoom);
			// The highlight ring stays 2 pixels wide at every zoom.
			Highlight = Paint.CreateStroke(palette.Accent, 2f);
		}

		// Strokes keep at least 0.75 device pixels, so thin lines stay visible when zoomed far out.
		private static Paint Stroke(ColorElement colour, float worldWidth, float zoom)
			=> Paint.CreateStroke(colour, Math.Max(worldWidth * zoom, 0.75f));
	}
}
