using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>A horizontal or vertical document ruler.</summary>
    /// <remarks>
    /// <para>
    /// The ruler owns no document logic. <see cref="Origin"/> and <see cref="Zoom"/> say
    /// where its zero point is and how big a document unit is, in ruler coordinates, and
    /// the indent properties say where the indents are, in document coordinates — so the
    /// same control works for a whole window, a cell's width, or a paragraph's indentation.
    /// Every change comes out as an event; the caller decides what it means.
    /// </para>
    /// <para>
    /// Sizes are taken from the surface's metrics, and the same computation that draws a
    /// marker also places its hit rectangle.
    /// </para>
    /// </remarks>
    public partial class Ruler : Widget
    {
        private DocumentCanvas? _canvas;

        private RulerMarker _dragging;
        private bool _dragLeft;
        private RulerTabKind _defaultTabKind;
        private float _origin;
        private float _zoom = 1.0f;
        private RulerUnit _unit;
        private float _unitsPerInch = 96.0f;
        private float _pageExtent = 816.0f;
        private float _contentStart = 96.0f;
        private float _contentEnd = 720.0f;

        private float _firstLineIndent;
        private float _startIndent;
        private float _endIndent;
        private RulerValueOrigin _firstLineOrigin;
        private RulerValueOrigin _startOrigin;
        private RulerValueOrigin _endOrigin;
        private bool _confining;

        /// <summary>A label per stride must be at least this far apart, in device pixels,
        /// so a pixel ruler still reads.</summary>
        private const float MinimumLabelGap = 56.0f;

        public Ruler(DocumentCanvas? canvas = null, Orientation orientation = Orientation.Horizontal)
        {
            Orientation = orientation;
            Canvas = canvas;
            Cursor = CursorKind.Arrow;
        }

        public Orientation Orientation { get; }

        /// <summary>The canvas the ruler follows. While set, its zoom and viewport decide
        /// where the marks are, and the ruler redraws whenever the viewport changes.</summary>
        public DocumentCanvas? Canvas
        {
            get => _canvas;
            set
            {
                // Returning early on the same canvas keeps the handler from being subscribed
                // twice.
                if (ReferenceEquals(_canvas, value))
                {
                    return;
                }

                // The old canvas is unhooked before the new one is hooked, so its viewport changes
                // stop repainting this ruler.
                if (_canvas != null)
                {
                    _canvas.ViewportChanged -= OnViewportChanged;
                }

                _canvas = value;

                if (_canvas != null)
                {
                    _canvas.ViewportChanged += OnViewportChanged;
                }

                InvalidateVisual();
            }
        }

        private void OnViewportChanged() => InvalidateVisual();

        /// <summary>The document coordinate at the ruler's leading edge, when no canvas is set.</summary>
        public float Origin
        {
            get => _origin;
            set { if (_origin.Equals(value)) { return; } _origin = value; InvalidateVisual(); }
        }

        /// <summary>Ruler pixels per document unit, when no canvas is set.</summary>
        public float Zoom
        {
            get => _zoom;
            set
            {
                // The floor keeps LocalToDocument from dividing by zero and stops the scale from
                // collapsing to a point.
                var zoom = MathF.Max(0.01f, value);
                if (_zoom.Equals(zoom)) { return; }
                _zoom = zoom;
                InvalidateVisual();
            }
        }

        /// <summary>The canvas's zoom when there is a canvas, otherwise <see cref="Zoom"/>.</summary>
        public float EffectiveZoom => _canvas?.Zoom ?? _zoom;

        /// <summary>How many document units make an inch.</summary>
        public float UnitsPerInch
        {
            get => _unitsPerInch;
            set
            {
                // At least one unit per inch, so UnitLength and the snap step stay positive.
                var units = MathF.Max(1.0f, value);
                if (_unitsPerInch.Equals(units)) { return; }
                _unitsPerInch = units;
                InvalidateVisual();
            }
        }

        /// <summary>Which measure the ticks and labels use. <see cref="UnitLength"/> is this,
        /// in document space.</summary>
        public RulerUnit Unit
        {
            get => _unit;
            set { if (_unit == value) return; _unit = value; InvalidateVisual(); }
        }

        /// <summary>The unit, in document space — how many document pixels one Unit covers.</summary>
        public float UnitLength => Unit switch
        {
            RulerUnit.Centimetres => _unitsPerInch / 2.54f,
            RulerUnit.Millimetres => _unitsPerInch / 25.4f,
            RulerUnit.Picas => _unitsPerInch / 6.0f,
            RulerUnit.Points => _unitsPerInch / 72.0f,
            RulerUnit.Pixels => 1.0f,
            _ => _unitsPerInch,
        };

        /// <summary>
        /// The number of ticks between two numbered marks, before DrawScale halves them. Inches
        /// split into eighths and picas into twelve points; everything else splits into tenths.
        /// </summary>
        private int Divisions => Unit switch
        {
            RulerUnit.Inches => 8,
            RulerUnit.Picas => 12,
            RulerUnit.Points => 10,
            _ => 10,
        };

        /// <summary>How far apart the numbered marks are, in document units.</summary>
        /// <remarks>One unit apart for every unit but pixels; in pixels, the smallest
        /// 1–2–5 step that keeps the labels <see cref="MinimumLabelGap"/> apart at the
        /// current zoom.</remarks>
        public float LabelStride
        {
            get
            {
                if (Unit != RulerUnit.Pixels)
                {
                    return UnitLength;
                }

                // The floor keeps the division below finite even if the effective zoom reaches
                // zero or below.
                var zoom = MathF.Max(EffectiveZoom, 1.0e-4f);
                var minimum = MinimumLabelGap / zoom;

                // 1–2–5 steps keep the count of marks per screen roughly constant.
                var decade = MathF.Pow(10.0f, MathF.Floor(MathF.Log10(MathF.Max(minimum, 1.0f))));
                // Example at zoom 1: the minimum is 56, so the decade is 10; 10, 20 and 50 all
                // fall short, and the stride is 100. At zoom 2 the minimum is 28 and the stride is
                // 50. At zoom 100 the minimum is 0.56; the floor at 1 holds the decade at 1, and
                // the stride is 1.
                if (decade >= minimum)
                {
                    return decade;
                }

                if (decade * 2 >= minimum)
                {
                    return decade * 2;
                }

                if (decade * 5 >= minimum)
                {
                    return decade * 5;
                }

                return decade * 10;
            }
        }

        /// <summary>The length of the whole page, in document units.</summary>
        public float PageExtent
        {
            get => _pageExtent;
            set { if (_pageExtent.Equals(value)) { return; } _pageExtent = value; InvalidateVisual(); }
        }

        /// <summary>Where the content area starts, in document units.</summary>
        public float ContentStart
        {
            get => _contentStart;
            set { if (_contentStart.Equals(value)) { return; } _contentStart = value; InvalidateVisual(); }
        }

        /// <summary>Where the content area ends, in document units.</summary>
        public float ContentEnd
        {
            get => _contentEnd;
            set { if (_contentEnd.Equals(value)) { return; } _contentEnd = value; InvalidateVisual(); }
        }

        /// <summary>Show the first-line / left / right indent markers.</summary>
        public bool ShowIndentMarkers { get; set; } = true;

        /// <summary>Show the tab stops.</summary>
        public bool ShowTabStops { get; set; } = true;

        /// <summary>Draws the cell at the ruler's leading end that picks the kind of new
        /// tab stops. Exposed to accessibility as <c>Tab stop kind</c>.</summary>
        public bool ShowTabKindSelector { get; set; } = true;

        /// <summary>A fixed snapping step in document units; NaN to derive it from the unit.</summary>
        public float SnapTo { get; set; } = float.NaN;

        /// <summary>Whether the margins may be dragged.</summary>
        public bool AllowMarginDrag { get; set; }

        public event Action<RulerMarker, float>? MarkerMoved;
        public event Action<RulerMarker, float>? MarkerCommitted;
        public event Action<int, float>? TabStopMoved;
        public event Action<float>? TabStopAdded;
        public event Action<int>? TabStopRemoved;
        public event Action<int, RulerTabKind>? TabStopKindChanged;
        public event Action<RulerTabKind>? DefaultTabKindChanged;
        public event Action<RulerUnit>? UnitChanged;

        /// <summary>The kind inserted when a new tab stop is dropped on the ruler.</summary>
        public RulerTabKind DefaultTabKind
        {
            get => _defaultTabKind;
            set
            {
                if (_defaultTabKind == value)
                {
                    return;
                }

                _defaultTabKind = value;
                DefaultTabKindChanged?.Invoke(value);
                InvalidateVisual();
            }
        }

        /// <summary>The kind that follows in the cycle of tab kinds.</summary>
        public static RulerTabKind NextTabKind(RulerTabKind kind) => kind switch
        {
            RulerTabKind.Left => RulerTabKind.Right,
            RulerTabKind.Right => RulerTabKind.Centre,
            RulerTabKind.Centre => RulerTabKind.Decimal,
            _ => RulerTabKind.Left,
        };

        /// <summary>Advances the kind new tabs are inserted with to the next one.
        /// <see cref="SetTabKind"/> changes an existing stop instead.</summary>
        public void CycleDefaultTabKind() => DefaultTabKind = NextTabKind(DefaultTabKind);

        /// <summary>The kind of the tab stop at an index, changed. Reported through
        /// <see cref="TabStopKindChanged"/>; the caller applies it to its own stop.</summary>
        public bool SetTabKind(int index, RulerTabKind kind)
        {
            if (index < 0 || index >= _tabStops.Count)
            {
                return false;
            }

            var stop = _tabStops[index];
            if (stop.Kind == kind)
            {
                return false;
            }

            stop = stop with { Kind = kind };
            _tabStops[index] = stop;

            TabStopKindChanged?.Invoke(index, kind);
            InvalidateVisual();
            return true;
        }

        /// <summary>Removes the tab stop at an index. Reported through
        /// <see cref="TabStopRemoved"/>.</summary>
        public bool RemoveTabStop(int index)
        {
            if (index < 0 || index >= _tabStops.Count)
            {
                return false;
            }

            _tabStops.RemoveAt(index);
            TabStopRemoved?.Invoke(index);
            InvalidateVisual();
            return true;
        }

        /// <summary>Redraws the ruler.</summary>
        public void Refresh() => InvalidateVisual();

        /// <summary>
        /// The thickness, in design units. A horizontal ruler is that tall and a vertical
        /// one that wide, so the strip lines up with the document view it serves.
        /// </summary>
        public float ThicknessInUnits { get; set; } = 26.0f;

        /// <summary>Redraws the ruler after one of the properties it depends on changed.</summary>
        /// <remarks>
        /// Held off while a marker is being dragged: the drag repaints only the span the
        /// marker crossed, and a full invalidation would repaint the whole ruler on every move.
        /// </remarks>
        private void Redraw()
        {
            if (!_confining)
            {
                InvalidateVisual();
            }
        }

        /// <summary>The leading indent, as a document distance from the start indent.</summary>
        public float FirstLineIndent
        {
            get => _firstLineIndent;
            set { if (_firstLineIndent.Equals(value)) { return; } _firstLineIndent = value; Redraw(); }
        }

        /// <summary>The indent of every line but the first, as a document distance.</summary>
        public float StartIndent
        {
            get => _startIndent;
            set { if (_startIndent.Equals(value)) { return; } _startIndent = value; Redraw(); }
        }

        /// <summary>The indent at the trailing edge: how far each line's text stops short
        /// of the content's edge.</summary>
        public float EndIndent
        {
            get => _endIndent;
            set { if (_endIndent.Equals(value)) { return; } _endIndent = value; Redraw(); }
        }

        /// <summary>Where the first-line indent's value comes from. See <see cref="RulerValueOrigin"/>.</summary>
        /// <remarks>
        /// A directly set indent is drawn filled; one that comes from a style or a list is
        /// drawn as an outline, and a list's additionally carries a dot.
        /// </remarks>
        public RulerValueOrigin FirstLineIndentOrigin
        {
            get => _firstLineOrigin;
            set { if (_firstLineOrigin == value) { return; } _firstLineOrigin = value; InvalidateVisual(); }
        }

        /// <summary>Where the start indent's value comes from. See <see cref="FirstLineIndentOrigin"/>.</summary>
        public RulerValueOrigin StartIndentOrigin
        {
            get => _startOrigin;
            set { if (_startOrigin == value) { return; } _startOrigin = value; InvalidateVisual(); }
        }

        /// <summary>Where the end indent's value comes from. See <see cref="FirstLineIndentOrigin"/>.</summary>
        public RulerValueOrigin EndIndentOrigin
        {
            get => _endOrigin;
            set { if (_endOrigin == value) { return; } _endOrigin = value; InvalidateVisual(); }
        }

        /// <summary>The origin of an indent marker; direct for anything that owns no value.</summary>
        public RulerValueOrigin OriginOf(RulerMarker marker) => marker switch
        {
            RulerMarker.FirstLineIndent => FirstLineIndentOrigin,
            RulerMarker.StartIndent => StartIndentOrigin,
            RulerMarker.EndIndent => EndIndentOrigin,
            _ => RulerValueOrigin.Direct,
        };

        /// <summary>
        /// The tab stops. A stop inserted from the ruler is sorted into place by position.
        /// </summary>
        public IList<RulerTabStop> TabStops => _tabStops;

        private readonly List<RulerTabStop> _tabStops = new();
        private int _draggingTab = -1;

        /// <summary>What a step is: <see cref="SnapTo"/> when set; otherwise, in a real
        /// <see cref="Unit"/>, one subdivision of it, and in pixels, a pixel.</summary>
        private float EffectiveSnap
        {
            get
            {
                if (!float.IsNaN(SnapTo))
                {
                    return SnapTo;
                }

                // Example at 96 units per inch: inches snap to 12 units (an eighth), centimetres
                // to about 3.78 (a millimetre), and pixels to 1.
                return Unit != RulerUnit.Pixels ? UnitLength / Divisions : 1;
            }
        }

        /// <summary>Along the ruler, the local coordinate of a document position.</summary>
        public float DocumentToLocal(float document)
        {
            if (_canvas != null)
            {
                var surface = _canvas.DocumentToSurface(Orientation == Orientation.Horizontal
                    ? new Vector2(document, 0)
                    : new Vector2(0, document));
                var local = PointFromSurface(surface);
                return Orientation == Orientation.Horizontal ? local.X : local.Y;
            }

            // Without a canvas: with Origin 0, zoom 2 and the bounds starting at 10, document
            // position 96 maps to 10 + 96 × 2 = 202.
            return (Orientation == Orientation.Horizontal ? Bounds.Left : Bounds.Top) + (document - _origin) * _zoom;
        }

        /// <summary>The document position of a local coordinate along the ruler.</summary>
        public float LocalToDocument(float local)
        {
            if (_canvas != null)
            {
                // Only the coordinate along the ruler matters. The other one is pinned to the
                // ruler's edge so that it converts to some point on the ruler.
                var point = Orientation == Orientation.Horizontal
                    ? new Vector2(local, Bounds.Top)
                    : new Vector2(Bounds.Left, local);
                var document = _canvas.SurfaceToDocument(RectToSurface(RectF.FromXYWH(point.X, point.Y, 0, 0)).TopLeft);
                return Orientation == Orientation.Horizontal ? document.X : document.Y;
            }

            var start = Orientation == Orientation.Horizontal ? Bounds.Left : Bounds.Top;
            // This is the exact inverse of the canvas-less branch of DocumentToLocal: 202 maps
            // back to 96.
            return _origin + (local - start) / _zoom;
        }

        protected override SizeF MeasureCore(SizeF available)
        {
            var thickness = MathF.Round(ThicknessInUnits * Metrics.Scale);
            // An unbounded length falls back to 320 device pixels, so the ruler still measures
            // finite. Across the ruler it is always its scaled thickness.
            return Orientation == Orientation.Horizontal
                ? new SizeF(float.IsFinite(available.Width) ? available.Width : 320.0f, thickness)
                : new SizeF(thickness, float.IsFinite(available.Height) ? available.Height : 320.0f);
        }

        /// <summary>Where the tab-kind selector cell sits: at the leading end of the ruler,
        /// inset from its edges.</summary>
        /// <remarks>Empty when the selector is not shown.</remarks>
        public RectF TabKindSelectorRect()
        {
            var size = SelectorExtent();
            if (size <= 0 || Bounds.IsEmpty)
            {
                return RectF.Empty;
            }

            // The cell is a square of the strip's thickness along the ruler, shrunk by 3 scaled
            // pixels on every side.
            var inset = (float)Math.Round(3.0f * Metrics.Scale);
            return Orientation == Orientation.Horizontal
                ? RectF.FromLTRB(Bounds.Left + inset, Bounds.Top + inset, Bounds.Left + size - inset, Bounds.Bottom - inset)
                : RectF.FromLTRB(Bounds.Left + inset, Bounds.Top + inset, Bounds.Right - inset, Bounds.Top + size - inset);
        }

        /// <summary>How far the selector reserves along the leading end of the ruler: the
        /// strip's thickness when it is drawn, and nothing when it is not, so the marks
        /// keep their full room on a ruler that has none.</summary>
        private float SelectorExtent() => ShowTabStops && ShowTabKindSelector ? MathF.Round(ThicknessInUnits * Metrics.Scale) : 0.0f;

        /// <summary>The strip proper: the ruler past the selector, with a gap on both
        /// sides across it.</summary>
        private RectF Strip()
        {
            // The strip starts after the selector's reserved length and is inset 4 scaled pixels
            // on both long sides.
            var gap = (float)Math.Round(4.0f * Metrics.Scale);
            var selector = SelectorExtent();

            return Orientation == Orientation.Horizontal
                ? RectF.FromLTRB(Bounds.Left + selector, Bounds.Top + gap, Bounds.Right, Bounds.Bottom - gap)
                : RectF.FromLTRB(Bounds.Left + gap, Bounds.Top + selector, Bounds.Right - gap, Bounds.Bottom);
        }

        /// <summary>Mark size in device pixels: an indent wedge's half-width across the ruler, and a tab's both ways.</summary>
        private float MarkerSize => (float)Math.Round(5.0f * Metrics.Scale);

        protected override void OnStateBlendChanged() { }

        /// <summary>Damages the ruler between two coordinates along it, so a dragged
        /// marker erases where it was and draws where it is without a full repaint per
        /// move. Without an application the whole ruler is invalidated.</summary>
        private void DamageBetween(float fromLocal, float toLocal)
        {
            var app = App;
            if (app is null || Bounds.IsEmpty)
            {
                InvalidateVisual();
                return;
            }

            // Four marker sizes of padding cover a wedge's half-width of one size and a tab
            // glyph's leg of 1.2 sizes. It also covers the decimal dot beside that leg, on both
            // the old and the new position.
            var pad = MarkerSize * 4;
            var from = MathF.Min(fromLocal, toLocal) - pad;
            var to = MathF.Max(fromLocal, toLocal) + pad;
            var rect = Orientation == Orientation.Horizontal
                ? RectF.FromLTRB(from, Bounds.Top, to, Bounds.Bottom)
                : RectF.FromLTRB(Bounds.Left, from, Bounds.Right, to);

            var clipped = rect.Intersect(Bounds);
            // A span that lies wholly off the ruler damages nothing.
            if (!clipped.IsRenderable())
            {
                return;
            }

            app.Damage(RectToSurface(clipped));
        }

        /// <summary>Along the ruler, the local coordinate of a marker, from the document
        /// space around it — so the same arithmetic decides where a marker is drawn and
        /// which one is under the pointer.</summary>
        private float PositionOf(RulerMarker marker) => marker switch
        {
            RulerMarker.FirstLineIndent => DocumentToLocal(ContentStart + StartIndent + FirstLineIndent),
            RulerMarker.StartIndent => DocumentToLocal(ContentStart + StartIndent),
            RulerMarker.EndIndent => DocumentToLocal(ContentEnd - EndIndent),
            RulerMarker.ContentStart => DocumentToLocal(ContentStart),
            RulerMarker.ContentEnd => DocumentToLocal(ContentEnd),
            _ => float.NaN,
        };

        /// <summary>The marker's own rectangle in local coordinates: a few pixels wide along
        /// the ruler and half the strip across it — the leading half for the first-line
        /// indent and the content start, the trailing half for the others.</summary>
        public RectF MarkerRect(RulerMarker marker)
        {
            var at = PositionOf(marker);
            if (float.IsNaN(at))
            {
                return RectF.Empty;
            }

            var strip = Strip();
            var size = MarkerSize;
            // The first-line indent and the content start take the leading half of the strip.
            // Everything else takes the trailing half, matching where DrawIndentMarkers puts the
            // wedges.
            var leading = marker == RulerMarker.FirstLineIndent || marker == RulerMarker.ContentStart;

            return Orientation == Orientation.Horizontal
                ? RectF.FromXYWH(at - size, leading ? strip.Top : strip.MidY, size * 2, strip.Height * 0.5f)
                : RectF.FromXYWH(leading ? strip.Left : strip.MidX, at - size, strip.Width * 0.5f, size * 2);
        }

        /// <summary>A tab stop's rectangle at the strip's trailing edge, where a hit
        /// picks it up. Empty for an index the stops no longer have.</summary>
        public RectF TabRect(int index)
        {
            if (index < 0 || index >= _tabStops.Count)
            {
                return RectF.Empty;
            }

            var at = DocumentToLocal(ContentStart + _tabStops[index].Position);
            var strip = Strip();
            var size = MarkerSize;

            // The rectangle is 1.6 sizes tall, flush with the strip's trailing edge, and two sizes
            // wide, centred on the stop.
            return Orientation == Orientation.Horizontal
                ? RectF.FromXYWH(at - size, strip.Bottom - size * 1.6f, size * 2, size * 1.6f)
                : RectF.FromXYWH(strip.Right - size * 1.6f, at - size, size * 1.6f, size * 2);
        }

        public override bool IsInteractive => true;

        protected override void DrawCore(ShadowPainter painter)
        {
            var colors = painter.Colors;

            // The bar itself, then the paper down it.
            painter.FillRect(Bounds, colors.SurfaceMuted);
            if (Orientation == Orientation.Horizontal)
            {
                painter.HorizontalRule(Bounds.Left, Bounds.Right, Bounds.Bottom - 0.5f, colors.Divider, painter.Hairline);
            }
            else
            {
                painter.VerticalRule(Bounds.Right - 0.5f, Bounds.Top, Bounds.Bottom, colors.Divider, painter.Hairline);
            }

            // The bar and its divider are drawn even when nothing else can be placed.
            if (EffectiveZoom <= 0)
            {
                return;
            }

            var strip = Strip();
            var horizontal = Orientation == Orientation.Horizontal;
            var stripFrom = horizontal ? strip.Left : strip.Top;
            var stripTo = horizontal ? strip.Right : strip.Bottom;

            var sheetFrom = DocumentToLocal(0);
            var sheetTo = DocumentToLocal(PageExtent);
            var marginFrom = DocumentToLocal(ContentStart);
            var marginTo = DocumentToLocal(ContentEnd);

            var radius = new CornerRadius((float)Math.Round(2.0f * painter.Metrics.Scale));

            // Across the strip: the whole sheet, with the margin area brighter.
            var paper = Band(MathF.Max(sheetFrom, stripFrom), MathF.Min(sheetTo, stripTo), strip, horizontal);
            // When the sheet is wholly off the strip, no scale, tabs, indents or selector are
            // drawn either.
            if (!paper.IsRenderable())
            {
                return;
            }

            painter.FillRoundRect(paper, radius, colors.SurfaceSunken);
            var margin = Band(MathF.Max(marginFrom, stripFrom), MathF.Min(marginTo, stripTo), strip, horizontal);
            if (margin.IsRenderable())
            {
                painter.FillRoundRect(margin, radius,
                    painter.Theme.IsDark ? colors.SurfaceRaised : colors.Surface);
            }
            painter.StrokeRoundRect(paper, radius, colors.Border, painter.Hairline);

            // The clip spans the full thickness but only the sheet's length, so ticks and labels
            // never run past the paper.
            var inStrip = horizontal
                ? RectF.FromLTRB(paper.Left, Bounds.Top, paper.Right, Bounds.Bottom)
                : RectF.FromLTRB(Bounds.Left, paper.Top, Bounds.Right, paper.Bottom);
            painter.PushClip(inStrip, antialias: false);
            DrawScale(painter, strip, paper, horizontal);
            painter.PopClip();

            if (ShowTabStops)
            {
                DrawTabStops(painter, strip, horizontal);
            }

            if (ShowIndentMarkers)
            {
                DrawIndentMarkers(painter, strip, horizontal);
            }

            // The selector is drawn last so that it covers any mark scrolled under the ruler's
            // leading end.
            DrawTabKindSelector(painter);
        }

        /// <summary>The tab-kind selector: a cell with the glyph of the kind new stops get.</summary>
        private void DrawTabKindSelector(ShadowPainter painter)
        {
            var cell = TabKindSelectorRect();
            if (!cell.IsRenderable())
            {
                return;
            }

            var radius = new CornerRadius((float)Math.Round(2.0f * painter.Metrics.Scale));
            painter.FillRoundRect(cell, radius,
                painter.Theme.IsDark ? painter.Colors.SurfaceRaised : painter.Colors.Surface);
            painter.StrokeRoundRect(cell, radius, painter.Colors.Border, painter.Hairline);

            var size = MathF.Max(3.0f, MarkerSize * 0.8f);
            DrawTabGlyph(painter, cell.MidX, cell.MidY + size * 0.7f, size, DefaultTabKind,
                horizontal: true, painter.Colors.Primary, painter.Hairline);
        }

        private static RectF Band(float from, float to, RectF strip, bool horizontal) =>
            horizontal ? RectF.FromLTRB(from, strip.Top, to, strip.Bottom) : RectF.FromLTRB(strip.Left, from, strip.Right, to);

        /// <summary>Numbered marks on the strip, counted from the content start in both
        /// directions, with the subdivisions between them.</summary>
        /// <remarks>
        /// Labels stride by <see cref="LabelStride"/>. Subdivisions are halved until they
        /// are at least four device pixels apart.
        /// </remarks>
        private void DrawScale(ShadowPainter painter, RectF strip, RectF paper, bool horizontal)
        {
            var scale = painter.Metrics.Scale;
            var font = painter.Fonts.Get((float)Math.Round(9.0f * scale));
            var faint = painter.Colors.TextFaint;
            var muted = painter.Colors.TextMuted;
            var number = Unit == RulerUnit.Pixels ? "0" : "0.##";
            var stride = LabelStride;
            var from = horizontal ? paper.Left : paper.Top;
            var to = horizontal ? paper.Right : paper.Bottom;
            var hairline = painter.Hairline;

            // Where the sheet is along the strip, to keep a label inside it.
            var sheetFrom = DocumentToLocal(0);
            var sheetTo = DocumentToLocal(PageExtent);
            // A canvas may map the page in reverse; ordering the ends keeps the clamp below valid.
            if (sheetTo < sheetFrom)
            {
                (sheetFrom, sheetTo) = (sheetTo, sheetFrom);
            }

            for (int side = -1; side <= 1; side += 2)
            {
                // The trailing pass starts at step 0 and the leading pass at step 1, so the
                // content-start mark is drawn once. The page's length in strides bounds the loop.
                var steps = (int)MathF.Ceiling((MathF.Abs(PageExtent) + MathF.Abs(ContentStart)) / stride) + 2;
                for (int step = side < 0 ? 1 : 0; step < steps; step++)
                {
                    var at = ContentStart + side * step * stride;
                    // Marks stop one stride beyond either end of the page. That leaves room for
                    // subdivisions reaching back onto it.
                    if (at < -stride || at > PageExtent + stride)
                    {
                        break;
                    }

                    var local = DocumentToLocal(at);
                    // A mark up to a stride off screen is still visited, because its subdivisions
                    // may reach onto the paper.
                    if (local < from - stride * EffectiveZoom || local > to + stride * EffectiveZoom)
                    {
                        continue;
                    }

                    // Step 0 is the content start. It gets a full-height tick instead of a label.
                    if (step == 0)
                    {
                        Tick(painter, strip, local, horizontal ? strip.Height : strip.Width, horizontal, faint, hairline);
                    }
                    else
                    {
                        // The label is centred on its mark.
                        var span = (float)Math.Round((Unit == RulerUnit.Pixels ? 36 : 24) * scale);
                        var labelAt = local - span * 0.5f;

                        // A mark on the sheet keeps its label within the sheet, where the
                        // sheet is wide enough to hold it.
                        if (local >= sheetFrom && local <= sheetTo && sheetTo - sheetFrom >= span)
                        {
                            labelAt = Math.Clamp(labelAt, sheetFrom, sheetTo - span);
                        }

                        var label = horizontal
                            ? RectF.FromXYWH(labelAt, strip.Top, span, strip.Height)
                            : RectF.FromXYWH(Bounds.Left, labelAt, Bounds.Width, span);
                        // The number is the distance from the content start in units. In
                        // centimetres the labels read 1, 2, 3; in pixels at zoom 1 they read 100,
                        // 200.
                        painter.DrawText((step * stride / UnitLength)
                            .ToString(number, System.Globalization.CultureInfo.InvariantCulture),
                            label, font, muted, HorizontalAlignment.Center, VerticalAlignment.Middle,
                            0, ellipsize: true);
                    }

                    // Subdivisions between this mark and the next, longer at the middle.
                    // The division is halved until a gap is at least 4 device pixels.
                    var divisions = Divisions;
                    // Example in inches at zoom 1: the gap is 96 pixels, and 96 / 8 = 12 keeps 8
                    // divisions. At zoom 0.25 the gap is 24, so 24 / 8 = 3 halves to 4 divisions,
                    // 6 pixels apart.
                    for (var gap = MathF.Abs(DocumentToLocal(at + stride) - local);
                         divisions > 1 && gap / divisions < 4 * scale;
                         divisions /= 2)
                    {
                    }

                    for (int subdivision = 1; subdivision < divisions; subdivision++)
                    {
                        var subAt = at + subdivision * stride / divisions;
                        var subLocal = DocumentToLocal(subAt);
                        if (subLocal < from || subLocal > to)
                        {
                            continue;
                        }

                        // The middle subdivision exists only when the count is even, as it is for
                        // 8, 10 and 12 and their halves.
                        var length = subdivision * 2 == divisions ? 5.0f * scale : 3.0f * scale;
                        Tick(painter, strip, subLocal, length, horizontal, faint, hairline);
                    }
                }
            }
        }

        private static void Tick(ShadowPainter painter, RectF strip, float at, float length, bool horizontal, ColorElement colour, float width)
        {
            if (horizontal)
            {
                painter.VerticalRule(at, strip.MidY - length * 0.5f, strip.MidY + length * 0.5f, colour, width);
            }
            else
            {
                painter.HorizontalRule(strip.MidX - length * 0.5f, strip.MidX + length * 0.5f, at, colour, width);
            }
        }

        /// <summary>The tab stops, on the strip's trailing edge. The one being dragged is
        /// drawn in the primary colour, and stops that are not set directly are drawn faint.</summary>
        private void DrawTabStops(ShadowPainter painter, RectF strip, bool horizontal)
        {
            var mid = painter.Colors.TextMuted;
            var size = MarkerSize;

            for (int index = 0; index < _tabStops.Count; index++)
            {
                var stop = _tabStops[index];
                var at = DocumentToLocal(ContentStart + stop.Position);
                // Stops beyond the ruler's ends, give or take a glyph's half-width, are skipped.
                if (at < (horizontal ? Bounds.Left : Bounds.Top) - size || at > (horizontal ? Bounds.Right : Bounds.Bottom) + size)
                {
                    continue;
                }

                var baseLine = horizontal ? strip.Bottom - size * 0.4f : strip.Right - size * 0.4f;
                // The dragged stop's highlight outranks its origin colour.
                var colour = _dragging == RulerMarker.TabStop && _draggingTab == index
                    ? painter.Colors.Primary
                    : stop.Origin == RulerValueOrigin.Direct ? mid : painter.Colors.TextFaint;
                DrawTabGlyph(painter, at, baseLine, size, stop.Kind, horizontal, colour, painter.Hairline);
            }
        }

        /// <summary>A tab stop's glyph: a stem across the ruler, with a leg or bar along
        /// it that tells one kind from another.</summary>
        private static void DrawTabGlyph(ShadowPainter painter, float at, float baseLine, float size, RulerTabKind kind, bool horizontal, ColorElement colour, float width)
        {
            // Swapping the axes here lets one set of drawing steps serve both orientations.
            Vector2 Point(float along, float across) => horizontal ? new Vector2(along, across) : new Vector2(across, along);

            var leg = size * 1.2f;
            var height = size * 1.4f;

            switch (kind)
            {
                case RulerTabKind.Left:
                    painter.StrokeLine(Point(at, baseLine), Point(at, baseLine - height), colour, width);
                    painter.StrokeLine(Point(at, baseLine), Point(at + leg, baseLine), colour, width);
                    break;
                case RulerTabKind.Right:
                    painter.StrokeLine(Point(at, baseLine), Point(at, baseLine - height), colour, width);
                    painter.StrokeLine(Point(at - leg, baseLine), Point(at, baseLine), colour, width);
                    break;
                case RulerTabKind.Centre:
                    painter.StrokeLine(Point(at, baseLine), Point(at, baseLine - height), colour, width);
                    painter.StrokeLine(Point(at - leg * 0.7f, baseLine), Point(at + leg * 0.7f, baseLine), colour, width);
                    break;
                // Any kind that is not Left, Right or Centre is drawn as decimal.
                default: // Decimal: the centred bar, with a dot beside it
                    painter.StrokeLine(Point(at, baseLine), Point(at, baseLine - height), colour, width);
                    painter.StrokeLine(Point(at - leg * 0.7f, baseLine), Point(at + leg * 0.7f, baseLine), colour, width);
                    painter.FillCircle(Point(at + leg * 0.9f, baseLine - width), MathF.Max(1.0f, width), colour);
                    break;
            }
        }

        /// <summary>The three wedges, at the markers' positions. The first-line wedge
        /// hangs from the strip's leading edge and the other two stand at its trailing edge.</summary>
        private void DrawIndentMarkers(ShadowPainter painter, RectF strip, bool horizontal)
        {
            var size = MarkerSize;
            var fill = painter.Colors.Primary;

            void Wedge(RulerMarker marker, bool leading)
            {
                var at = PositionOf(marker);
                if (float.IsNaN(at))
                {
                    return;
                }

                // A wedge off the ruler is not drawn.
                var sheetFrom = horizontal ? Bounds.Left : Bounds.Top;
                var sheetTo = horizontal ? Bounds.Right : Bounds.Bottom;
                if (at < sheetFrom || at > sheetTo)
                {
                    return;
                }

                // The wedge's base sits one hairline inside the strip, so it does not overlap the
                // paper's outline.
                var across = leading
                    ? (horizontal ? strip.Top : strip.Left) + painter.Hairline
                    : (horizontal ? strip.Bottom : strip.Right) - painter.Hairline;
                // The tip points 1.5 sizes into the strip, on the side away from the base.
                var point = leading ? across + size * 1.5f : across - size * 1.5f;

                Span<Vector2> points = stackalloc Vector2[3];
                points[0] = horizontal ? new Vector2(at - size, across) : new Vector2(across, at - size);
                points[1] = horizontal ? new Vector2(at + size, across) : new Vector2(across, at + size);
                points[2] = horizontal ? new Vector2(at, point) : new Vector2(point, at);

                var colour = _dragging == marker ? painter.Colors.PrimaryActive : fill;

                // A directly set indent is filled.
                var origin = OriginOf(marker);
                if (origin == RulerValueOrigin.Direct)
                {
                    painter.FillPolygon(points, colour);
                    return;
                }

                var edge = MathF.Max(painter.Hairline, (float)Math.Round(painter.Metrics.Scale));

                // An inherited indent is outlined.
                painter.StrokeLine(points[0], points[1], colour, edge);
                painter.StrokeLine(points[1], points[2], colour, edge);
                painter.StrokeLine(points[2], points[0], colour, edge);

                // A list's wedge additionally carries a dot at its centre.
                if (origin == RulerValueOrigin.List)
                {
                    // The dot sits at the triangle's centroid, the average of its three corners.
                    var centre = new Vector2(
                        (points[0].X + points[1].X + points[2].X) / 3,
                        (points[0].Y + points[1].Y + points[2].Y) / 3);
                    painter.FillCircle(centre, MathF.Max(1.0f, edge), colour);
                }
            }

            Wedge(RulerMarker.FirstLineIndent, leading: true);
            Wedge(RulerMarker.StartIndent, leading: false);
            Wedge(RulerMarker.EndIndent, leading: false);
        }

        public override CursorSpec CursorAt(Vector2 point)
        {
            // A resize cursor stays for the whole drag, even after the pointer leaves the marker.
            return _dragging != RulerMarker.None || HitMarker(point) != RulerMarker.None
                ? (Orientation == Orientation.Horizontal ? CursorKind.SizeHorizontal : CursorKind.SizeVertical)
                : CursorKind.Arrow;
        }

        public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
        {
            if (button != PointerButton.Left)
            {
                return;
            }

            // The selector cell cycles what a new tab stop is inserted with.
            if (TabKindSelectorRect().Contains(point))
            {
                CycleDefaultTabKind();
                return;
            }

            var hit = HitMarker(point);
            if (hit != RulerMarker.None)
            {
                _dragging = hit;
                _dragLeft = false;
                InvalidateVisual();
                return;
            }

            // Away from every marker, a press on the strip inserts a tab stop.
            if (!ShowTabStops || !Strip().Contains(point))
            {
                return;
            }

            // The new stop goes where the ruler was clicked, of the kind the selector shows.
            var inserted = Snap(LocalToDocument(Orientation == Orientation.Horizontal ? point.X : point.Y) - ContentStart, context);
            _tabStops.Add(new RulerTabStop(inserted, DefaultTabKind));
            // Sorting after the append keeps the stops ordered, so the new stop's index may differ
            // from the last one. The event therefore reports its position, not an index.
            _tabStops.Sort((a, b) => a.Position.CompareTo(b.Position));
            TabStopAdded?.Invoke(inserted);
            InvalidateVisual();
        }

        public override void OnPointerMove(Vector2 point, ShadowContext context)
        {
            if (_dragging == RulerMarker.None)
            {
                return;
            }

            var along = Orientation == Orientation.Horizontal ? point.X : point.Y;
            var across = Orientation == Orientation.Horizontal ? point.Y : point.X;
            var document = LocalToDocument(along);

            if (_dragging == RulerMarker.TabStop)
            {
                // Far enough off the ruler, the stop is being dragged away: it is left
                // where it was and removed when the pointer lets go.
                var reach = (Orientation == Orientation.Horizontal ? Bounds.Height : Bounds.Width) * 0.5f
                    + MarkerSize * 3;
                var centre = Orientation == Orientation.Horizontal ? Bounds.MidY : Bounds.MidX;
                _dragLeft = MathF.Abs(across - centre) > reach;

                if (_draggingTab >= 0 && _draggingTab < _tabStops.Count)
                {
                    // Damaged where it was and where it is, rather than the whole strip.
                    var was = DocumentToLocal(ContentStart + _tabStops[_draggingTab].Position);

                    // While dragged off, the stop keeps its last position and raises no move, so
                    // it is restored if the pointer comes back.
                    if (!_dragLeft)
                    {
                        var position = Snap(document - ContentStart, context);
                        var stop = _tabStops[_draggingTab];
                        stop = stop with { Position = position };
                        _tabStops[_draggingTab] = stop;
                        TabStopMoved?.Invoke(_draggingTab, position);
                    }

                    // The new position is read back from the list. When the stop was not moved,
                    // this damages just its own span.
                    DamageBetween(was, DocumentToLocal(ContentStart + _tabStops[_draggingTab].Position));
                }
                else
                {
                    // An index no longer in the list leaves nothing to damage precisely, so the
                    // whole ruler is redrawn.
                    InvalidateVisual();
                }

                return;
            }

            // The new value in document space, relative to what the marker measures from.
            var raw = _dragging switch
            {
                RulerMarker.FirstLineIndent => document - ContentStart - StartIndent,
                RulerMarker.StartIndent => document - ContentStart,
                RulerMarker.EndIndent => ContentEnd - document,
                RulerMarker.ContentStart => document,
                _ => document,
            };
            var value = Snap(raw, context);
            var before = PositionOf(_dragging);
            // This is captured before the change because moving the start indent also moves the
            // first-line wedge.
            var hangingBefore = PositionOf(RulerMarker.FirstLineIndent);
            // Only the indent setters go through Redraw. The content-start and content-end setters
            // always invalidate everything, so they take the full-repaint path below.
            var damageOnMove = _dragging is RulerMarker.FirstLineIndent or RulerMarker.StartIndent
                or RulerMarker.EndIndent;

            // While an indent is set, its own redraw is held off; the moved span is
            // damaged below instead.
            var confining = damageOnMove;
            _confining = confining;
            // The finally clears the flag even if a setter throws, so later property changes are
            // not left without a redraw.
            try
            {
                switch (_dragging)
                {
                    case RulerMarker.FirstLineIndent: FirstLineIndent = value; break;
                    case RulerMarker.StartIndent: StartIndent = value; break;
                    case RulerMarker.EndIndent: EndIndent = value; break;
                    case RulerMarker.ContentStart: ContentStart = value; break;
                    case RulerMarker.ContentEnd: ContentEnd = value; break;
                }
            }
            finally
            {
                _confining = false;
            }
            // The event is raised for every move with the snapped value, even when a setter saw no
            // change.
            MarkerMoved?.Invoke(_dragging, value);

            // Only the span between where the marker was and where it is gets repainted.
            if (confining && !float.IsNaN(before))
            {
                var from = MathF.Min(before, PositionOf(_dragging));
                var to = MathF.Max(before, PositionOf(_dragging));

                // The first-line wedge sits relative to the start indent, so it may have
                // moved as well.
                if (!float.IsNaN(hangingBefore))
                {
                    var hangingAfter = PositionOf(RulerMarker.FirstLineIndent);
                    from = MathF.Min(from, MathF.Min(hangingBefore, hangingAfter));
                    to = MathF.Max(to, MathF.Max(hangingBefore, hangingAfter));
                }

                DamageBetween(from, to);
            }
            else
            {
                InvalidateVisual();
            }
        }

        public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
        {
            if (_dragging == RulerMarker.None)
            {
                return;
            }

            // The marker is cleared before the events, so handlers and the next cursor query see
            // no drag in progress.
            var dragged = _dragging;
            _dragging = RulerMarker.None;

            if (dragged == RulerMarker.TabStop)
            {
                // A stop dragged off the ruler is removed; otherwise its final position
                // is committed.
                if (_dragLeft && _draggingTab >= 0 && _draggingTab < _tabStops.Count)
                {
                    var index = _draggingTab;
                    _tabStops.RemoveAt(index);
                    TabStopRemoved?.Invoke(index);
                }
                else if (_draggingTab >= 0 && _draggingTab < _tabStops.Count)
                {
                    MarkerCommitted?.Invoke(RulerMarker.TabStop, _tabStops[_draggingTab].Position);
                }

                _draggingTab = -1;
                _dragLeft = false;
                InvalidateVisual();
                return;
            }

            // ContentEnd is also the value committed for any marker other than the four named.
            MarkerCommitted?.Invoke(dragged, dragged switch
            {
                RulerMarker.FirstLineIndent => FirstLineIndent,
                RulerMarker.StartIndent => StartIndent,
                RulerMarker.EndIndent => EndIndent,
                RulerMarker.ContentStart => ContentStart,
                _ => ContentEnd,
            });
            InvalidateVisual();
        }

        /// <summary>The context menu. On a tab stop it offers the four kinds, with the
        /// current one checked, and removal; elsewhere it offers the units.</summary>
        public override bool OnContextMenuRequested(Vector2 point, ShadowContext context)
        {
            if (base.OnContextMenuRequested(point, context))
            {
                return true;
            }

            // A derived handler may have consumed the request without a context; only this menu
            // needs one.
            ArgumentNullException.ThrowIfNull(context);

            var items = new List<MenuItem>();

            // The menu actions capture the index as it is now. Clearing _draggingTab afterwards
            // leaves no tab marked as dragged while the menu is open.
            if (HitMarker(point) == RulerMarker.TabStop && _draggingTab >= 0 && _draggingTab < _tabStops.Count)
            {
                var index = _draggingTab;
                _draggingTab = -1;

                foreach (var kind in new[] { RulerTabKind.Left, RulerTabKind.Right, RulerTabKind.Centre, RulerTabKind.Decimal })
                {
                    var captured = kind;
                    // Each item captures its own copy of the kind, so every action sets the kind
                    // it shows.
                    items.Add(new MenuItem(Describe(kind), () => SetTabKind(index, captured))
                    {
                        IsChecked = _tabStops[index].Kind == kind,
                    });
                }

                items.Add(MenuItem.Separator());
                items.Add(new MenuItem("Remove Tab Stop", () => RemoveTabStop(index)) { IsDestructive = true });
            }
            else
            {
                _draggingTab = -1;

                // Pixels are not offered; they can only be chosen through Unit.
                foreach (var unit in new[] { RulerUnit.Millimetres, RulerUnit.Centimetres, RulerUnit.Inches, RulerUnit.Points, RulerUnit.Picas })
                {
                    var captured = unit;
                    items.Add(new MenuItem(Describe(unit), () =>
                    {
                        // Choosing the current unit raises no UnitChanged.
                        if (Unit == captured)
                        {
                            return;
                        }

                        Unit = captured;
                        UnitChanged?.Invoke(captured);
                    })
                    {
                        IsChecked = Unit == unit,
                    });
                }
            }

            ContextMenu.Show(context, RectToSurface(RectF.FromXYWH(point.X, point.Y, 0, 0)).TopLeft, items);
            return true;
        }

        /// <summary>Rounds a position to the nearest whole step, or leaves it alone while
        /// Alt is held — so the exact value a close fit wants can still be had.</summary>
        private float Snap(float document, ShadowContext context)
        {
            var snap = EffectiveSnap;
            // A zero or negative step, which only a fixed SnapTo can give, turns snapping off
            // instead of dividing by it.
            if (snap <= 0 || context.Input.Alt)
            {
                return document;
            }

            // Example: 50 with a step of 12 becomes 48, and 54 becomes 60. Halves round to even,
            // so 18 becomes 24.
            return MathF.Round(document / snap) * snap;
        }

        /// <summary>The words appended to a marker's accessible value to say where its
        /// value comes from; nothing for a direct value.</summary>
        internal static string AccessibleOrigin(RulerValueOrigin origin) => origin switch
        {
            RulerValueOrigin.Style => " (from style)",
            RulerValueOrigin.List => " (from list)",
            _ => string.Empty,
        };

        /// <summary>
        /// Values not listed, including RulerUnit.Pixels, fall back to their ToString text.
        /// </summary>
        internal static string Describe(object what) => what switch
        {
            RulerUnit.Inches => "Inch",
            RulerUnit.Centimetres => "Centimeter",
            RulerUnit.Millimetres => "Millimeter",
            RulerUnit.Points => "Point",
            RulerUnit.Picas => "Pica",
            RulerTabKind.Left => "Left Tab",
            RulerTabKind.Right => "Right Tab",
            RulerTabKind.Centre => "Centred Tab",
            RulerTabKind.Decimal => "Decimal Tab",
            _ => what.ToString() ?? string.Empty,
        };

        /// <summary>A document length in the ruler's unit, with its abbreviation.</summary>
        public string Describe(float documentLength)
        {
            // Pixels print whole numbers. Other units print up to two decimals in the invariant
            // culture, so the text does not change with the locale.
            var value = documentLength / UnitLength;
            var suffix = Unit switch
            {
                RulerUnit.Centimetres => " cm",
                RulerUnit.Millimetres => " mm",
                RulerUnit.Picas => " pc",
                RulerUnit.Points => " pt",
                RulerUnit.Pixels => " px",
                _ => " in",
            };
            var number = Unit == RulerUnit.Pixels ? "0" : "0.##";
            return value.ToString(number, System.Globalization.CultureInfo.InvariantCulture) + suffix;
        }

        protected override AccessibleRole DefaultRole => AccessibleRole.Group;
        protected override string DefaultAccessibleName => Orientation == Orientation.Horizontal ? "Horizontal ruler" : "Vertical ruler";
        /// <summary>
        /// The ruler's own value is the content width, for example "6.5 in content" for 96 to 720
        /// at 96 units per inch.
        /// </summary>
        protected override string DefaultAccessibleValue => Describe(ContentEnd - ContentStart) + " content";

        /// <remarks>
        /// Each indent marker is reported as a slider with its value and origin, followed
        /// by the tab-kind selector and each tab stop.
        /// </remarks>
        protected internal override void DescribeContent(IList<AccessibleNode> into)
        {
            void AddMarker(RulerMarker marker, string name, float value)
            {
                into.Add(new AccessibleNode(AccessibleRole.Slider, name,
                    Describe(value) + AccessibleOrigin(OriginOf(marker)),
                    _dragging == marker ? AccessibleState.Focused : AccessibleState.None,
                    RectToSurface(MarkerRect(marker)), "Ruler"));
            }

            if (ShowIndentMarkers)
            {
                // The first-line marker reports its total distance from the content start, not its
                // offset from the start indent.
                AddMarker(RulerMarker.FirstLineIndent, "First line indent", StartIndent + FirstLineIndent);
                AddMarker(RulerMarker.StartIndent, "Indent before text", StartIndent);
                AddMarker(RulerMarker.EndIndent, "Indent after text", EndIndent);
            }

            if (!ShowTabStops)
            {
                return;
            }

            var selector = TabKindSelectorRect();
            // The selector is announced only when it is drawn. TabKindSelectorRect is empty when
            // it is hidden or the ruler has no bounds.
            if (!selector.IsEmpty)
            {
                into.Add(new AccessibleNode(AccessibleRole.Button, "Tab stop kind", DefaultTabKind.ToString() + " tab",
                    AccessibleState.None, RectToSurface(selector), "RulerTabKind"));
            }

            for (int index = 0; index < _tabStops.Count; index++)
            {
                var stop = _tabStops[index];
                into.Add(new AccessibleNode(AccessibleRole.Slider, stop.Kind.ToString() + " tab",
                    Describe(stop.Position) + AccessibleOrigin(stop.Origin),
                    AccessibleState.None, RectToSurface(TabRect(index)), "RulerTabStop"));
            }
        }
    }
}
