using System.Numerics;
using Solverex.DvkView.Rendering;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.DvkView.Viewing;

/// <summary>
/// One graph drawn into an image of its own, for a host to show: the host gives it its size,
/// the pointer and the zoom asked for, and takes the image from <see cref="Render"/>, which
/// draws again only when something changed since the last time.
/// </summary>
public sealed class GraphViewSurface : IDisposable
{
    private const float MinimumZoom = 0.05f, MaximumZoom = 8f;

    /// <summary>Room left around the graph when it is fitted, in device pixels.</summary>
    private const float FitMargin = 24f;

    private readonly GraphPainter _painter;
    private readonly GraphTheme _theme;
    private int _width = 1, _height = 1;
    private PixelImage? _image;
    private PixelSurface? _surface;
    private float _zoom = 1f;
    private Vector2 _pan;
    /// <summary>Where the primary button last was while it is held down; null when it is up.</summary>
    private Vector2? _drag;
    private bool _showBanner = true;
    private bool _dirty = true;

    public GraphViewSurface(GraphRenderModel model, GraphTheme theme)
    {
        _painter = new GraphPainter(model, theme);
        _theme = theme;
    }

    /// <summary>Whether the title banner is drawn across the top, with the graph below it.</summary>
    public bool ShowBanner
    {
        get => _showBanner;
        set
        {
            if (_showBanner == value)
                return;
            _showBanner = value;
            _dirty = true;
        }
    }

    /// <summary>The image's size from now on; the pan and zoom stay as they are.</summary>
    public void Resize(int width, int height)
    {
        if (width == _width && height == _height)
            return;
        _width = width;
        _height = height;
        _dirty = true;
    }

    /// <summary>
    /// Zooms and pans so the whole graph sits centred in the area below the banner, scaled down
    /// where it does not fit, never up.
    /// </summary>
    public void FitToContent()
    {
        var area = GraphArea;
        var content = _painter.ContentBounds;
        var zoom = MathF.Min((area.Width - 2f * FitMargin) / content.Width, (area.Height - 2f * FitMargin) / content.Height);
        _zoom = Math.Clamp(zoom, MinimumZoom, 1f);
        _pan = area.Center - content.Center * _zoom;
        _dirty = true;
    }

    /// <summary>Zooms by this factor about the middle of the graph area, within the zoom's limits.</summary>
    public void ZoomBy(float factor)
    {
        var zoom = Math.Clamp(_zoom * factor, MinimumZoom, MaximumZoom);
        var centre = GraphArea.Center;
        // The graph point under the centre stays under it.
        _pan = centre - (centre - _pan) * (zoom / _zoom);
        _zoom = zoom;
        _dirty = true;
    }

    /// <summary>A button went down at this point of the image; the primary one starts a drag.</summary>
    public void PointerDown(float x, float y, PointerButton button)
    {
        if (button == PointerButton.Primary)
            _drag = new Vector2(x, y);
    }

    /// <summary>The pointer moved to this point of the image; while dragging, the graph moves with it.</summary>
    public void PointerMove(float x, float y)
    {
        if (_drag is not { } from)
            return;
        var to = new Vector2(x, y);
        _pan += to - from;
        _drag = to;
        _dirty = true;
    }

    /// <summary>A button came up at this point of the image; the primary one ends the drag there.</summary>
    public void PointerUp(float x, float y, PointerButton button)
    {
        if (button != PointerButton.Primary)
            return;
        PointerMove(x, y);
        _drag = null;
    }

    /// <summary>The graph as it now looks; the same image each time until the size changes.</summary>
    public PixelImage Render()
    {
        if (_image is null || _surface is null || _image.Columns != _width || _image.Rows != _height)
        {
            _surface?.Dispose();
            _image = new PixelImage(_width, _height);
            _surface = PixelSurface.ForImage(_image);
            _dirty = true;
        }
        if (!_dirty)
            return _image;
        var canvas = _surface.Canvas;
        canvas.Clear(_theme.Background);
        _painter.DrawGraph(canvas, new Viewport(_zoom, _pan), GraphArea, grid: true);
        if (_showBanner)
            _painter.DrawBanner(canvas, 1f, _width, graphScale: _zoom);
        _surface.Flush();
        _dirty = false;
        return _image;
    }

    public void Dispose() => _surface?.Dispose();

    /// <summary>The part of the image the graph is drawn in: below the banner when it is shown.</summary>
    private RectF GraphArea => RectF.FromLTRB(0f, _showBanner ? _painter.BannerBand : 0f, _width, _height);
}
