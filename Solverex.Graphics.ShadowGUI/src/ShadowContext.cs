using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Everything a widget draws and measures with, plus the current input and interaction state.
/// Passed into Measure, Paint, and Input. Exposes only library-owned types.
/// </summary>
public sealed class ShadowContext
{
	internal ShadowContext(ShadowApplication application)
	{
		App = application;
	}

	public ShadowApplication App { get; }

	/// <summary>
	/// These members read through the application on every access, so they reflect a theme or scale
	/// change right away.
	/// </summary>
	public Theme Theme => App.Theme;

	public Palette Colors => App.Theme.Colors;

	public Metrics Metrics => App.Theme.Metrics;

	public FontStack Fonts => App.Fonts;

	/// <summary>The live input state for the current frame.</summary>
	public InputState Input { get; internal set; } = null!;

	/// <summary>Seconds since the previous frame, for animations.</summary>
	public float DeltaTime { get; internal set; }

	/// <summary>
	/// The application's monotonically accumulated frame time, suitable for startup,
	/// status, and dismissal deadlines.
	/// </summary>
	public double Time => Input.Time;

	public IShadowHost? Host => App.Host;

	public ScreenManager Screens => App.Screens;

	/// <summary>The application language catalog API.</summary>
	public Localization Strings => App.Localization;

	public ToastHost Toasts => App.Toasts;

	/// <summary>The widget hovered at the start of the frame, or <see langword="null"/>.</summary>
	public Widget? Hovered { get; internal set; }

	/// <summary>The widget being pressed, or <see langword="null"/>.</summary>
	public Widget? Pressed { get; internal set; }

	/// <summary>The widget that owns keyboard input, or <see langword="null"/>.</summary>
	public Widget? Focused { get; internal set; }

	/// <summary>True while a modal overlay blocks the layers beneath it.</summary>
	public bool ModalActive { get; internal set; }

	/// <summary>
	/// Requests keyboard focus for a widget on the current screen, through the screen's focus
	/// model.
	/// </summary>
	public void Focus(Widget widget)
		=> App.Screens.Current?.Focus(widget, this);

	/// <summary>
	/// Without an attached host, reads return null and writes are ignored.
	/// </summary>
	public string? GetClipboardText() => Host?.GetClipboardText();

	public void SetClipboardText(string? text) => Host?.SetClipboardText(text);

	/// <summary>Requests a cursor style; the resolved cursor reaches the host at the end of the frame.</summary>
	public void RequestCursor(CursorSpec cursor) => Input.RequestCursor(cursor);

	public CursorLayer Cursors => App.Cursors;

	/// <summary>Shows a transient notification on the application's toast layer.</summary>
	public void Toast(string message, ToastKind kind = ToastKind.Info)
		=> Toasts.Show(message, kind);

	/// <summary>Opens a detached overlay owned by the current screen.</summary>
	public void OpenOverlay(Overlay overlay)
		=> App.Screens.Current?.OpenOverlay(overlay);

	// MARK: - Drag and drop

	/// <summary>
	/// Begins a drag initiated by a widget on the current screen.
	/// </summary>
	public DragSession BeginDrag(Widget source, DragData data,
		DragEffects allowed = DragEffects.All, DragImage? image = null)
		=> App.Screens.Current?.BeginDrag(source, data, allowed, image)!;

	/// <summary>The drag session in progress, or <see langword="null"/>.</summary>
	public DragSession? Drag => App.Screens.Current?.Drag;

	/// <summary>
	/// Whether the pointer has moved past the drag threshold from a press position: false
	/// mid-gesture, true once a press becomes a drag.
	/// </summary>
	public bool DragThresholdPassed(Vector2 pressedAt)
		=> Vector2.DistanceSquared(Input.PointerPosition, pressedAt)
			> MathF.Pow(Input.PointerIsTouch ? Input.Gestures.TouchSlop
				* MathF.Max(1, Metrics.Scale) : 4f * MathF.Max(1, Metrics.Scale), 2);

	/// <summary>Damages a region of the surface for the next frame.</summary>
	public void Damage(RectF rect) => App.Damage(rect);

	/// <summary>The full surface bounds.</summary>
	public RectF SurfaceBounds => App.SurfaceBounds;

	/// <summary>The live native safe-area insets; zero on desktop.</summary>
	public Thickness SafeAreaInsets => App.SafeAreaInsets;

	/// <summary>Posts an action that runs on the UI thread before the next frame.</summary>
	public void Post(Action action) => App.Post(action);
}

/// <summary>Extension conveniences for reading the current pointer state.</summary>
public static class PointerContextExtensions
{
	/// <summary>True for the second press of a multi-click sequence.</summary>
	public static bool IsDoubleClick(this ShadowContext context) => context.Input.ClickCount == 2;

	/// <summary>True for the third press of a multi-click sequence.</summary>
	public static bool IsTripleClick(this ShadowContext context) => context.Input.ClickCount >= 3;

	/// <summary>The pointer position in surface coordinates.</summary>
	public static Vector2 Pointer(this ShadowContext context) => context.Input.PointerPosition;
}
