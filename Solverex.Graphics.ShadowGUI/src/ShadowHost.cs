namespace Solverex.Graphics.ShadowGUI;

using System;

using System.Collections.Generic;

/// <summary>
/// Base implementation carrying window state the platform setters share; subclasses overlay what their host applies differently.
/// </summary>
public abstract class ShadowHost : IShadowHost, IDisposable {
    /// <summary>
    /// The window title when the subclass neither applies nor overrides it.
    /// </summary>
	private string _title = string.Empty;

	private bool _disposed;

	private ( int , int ) ? _logicalSize;

	private SurfaceScaleMode _scaleMode;

	private SurfaceScaleFilter _scaleFilter;

	private string ? _clipboardFallback;

    /// <summary>
    /// Seeds the tracked state from the options.
    /// </summary>
	protected ShadowHost( HostOptions options ) {
		Options = options;
		// The position is copied here, so later changes to WindowPosition do not touch Options.
		WindowPosition = options.Position;
		// Seeding the field directly skips the clamp in the LogicalSize setter, so a zero size
		// from the options is kept as given.
		_logicalSize = options.LogicalSize;
		_scaleMode = options.ScaleMode;
		_scaleFilter = options.ScaleFilter;
	}

    /// <summary>
    /// Options applied at construction.
    /// </summary>
	public HostOptions Options { get; }

	/// <summary>
	/// Logical points times this scale gives drawable pixels; 1.0 where the platform reports no scale.
	/// </summary>
	public virtual float DisplayScale => 1f;

	/// <summary>
	/// Insets into the drawable area a notch or navigation bar occupies; zero where no query applies.
	/// </summary>
	public virtual Thickness SafeAreaInsets => Thickness.Zero;

	public virtual string Title {
		get {
			return _title;
		}
		set {
			// Null is stored as an empty string, so the getter never returns null.
			_title = value ?? string.Empty;
		}
	}

    /// <summary>
    /// This host hands the GPU backend no native surface.
    /// </summary>
	public virtual IReadOnlyList<ViewportSurfaceKind> NativeViewportSurfaces => Array.Empty<ViewportSurfaceKind>();

	public virtual void SetCursor( CursorSpec cursor ) { }

	public virtual string ? GetClipboardText( ) {
		// Without a platform clipboard, text stays inside this host and is null until the first
		// set call.
		return _clipboardFallback;
	}

	public virtual void SetClipboardText( string text ) {
		_clipboardFallback = text;
	}

    /// <summary>
    /// Hosts without native dialog support return null.
    /// </summary>
	public virtual INativeDialogs? NativeDialogs => null;

	public virtual void RequestRedraw( ) { }

	public virtual WindowState WindowState { get; set; }
	public virtual ( int X , int Y ) ? WindowPosition { get; set; }

	public virtual ( int Width , int Height ) ? LogicalSize {
		get {
			return _logicalSize;
		}
		set {
			// Each requested dimension is clamped to at least 1, so (0, 600) is stored as (1,
			// 600); null clears the logical size and the surface follows the drawable size.
			_logicalSize = value is var ( w , h ) ? (Math.Max( 1 , w ) , Math.Max( 1 , h )) : null;
		}
	}

	public virtual SurfaceScaleMode ScaleMode {
		get {
			return _scaleMode;
		}
		set {
			_scaleMode = value;
		}
	}

	public virtual SurfaceScaleFilter ScaleFilter {
		get {
			return _scaleFilter;
		}
		set {
			_scaleFilter = value;
		}
	}

    /// <summary>
    /// Hosts with no browser to hand off to decline.
    /// </summary>
    public virtual bool OpenExternal( string target ) {
        return false;
    }

    /// <summary>
    /// Disposes host-managed resources.
    /// </summary>
    protected virtual void Dispose( bool disposing ) { }

    /// <summary>
    /// Disposes once.
    /// </summary>
    public void Dispose( ) {
        // A second call returns early, so Dispose(bool) runs at most once however often Dispose is
        // called.
        if( _disposed )
            return;
        // The flag is set before Dispose(true) runs, so a repeat call made during cleanup or after
        // it throws is also ignored.
        _disposed = true;
        Dispose( true );
        // Finalization is suppressed only after cleanup returns, so if Dispose(true) throws, the
        // finalizer stays registered.
        GC.SuppressFinalize( this );
    }

	public abstract string Name { get; }
	public abstract HostCapabilities Capabilities { get; }
    public abstract ( int Width , int Height ) SurfaceSize { get; }
    /// <summary>
    /// Runs the application's event loop.
    /// </summary>
    public abstract void Run( ShadowApplication application );

    /// <summary>
    /// Requests graceful host shutdown.
    /// </summary>
    public abstract void RequestClose( );
}
