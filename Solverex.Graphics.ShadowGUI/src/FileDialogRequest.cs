namespace Solverex.Graphics.ShadowGUI;

using System;

using System.IO;

/// <summary>
/// A recognized document type for the native open and save dialogs.
/// </summary>
/// <param name="Name">A readable label.</param>
/// <param name="Extensions">Recognized extensions without the leading dot; an empty value matches every file.</param>
/// <param name="NameKey">Localization key for the label; may be null.</param>
public readonly record struct FileTypeFilter( string Name, string[] Extensions, string ? NameKey = null ) {
    /// <summary>
    /// Matches every file.
    /// </summary>
	public static readonly FileTypeFilter All = new( "All files", Array.Empty<string >( ) , "shadow.file.filterAll" );

    /// <summary>
    /// Common image documents.
    /// </summary>
	public static FileTypeFilter Images {
		get {
			// Each read builds a fresh array, so a caller changing the list cannot alter what
			// later callers see.
			return new( "Images", new[]{"png", "jpg", "jpeg", "bmp", "gif", "tga", "webp", "tif", "tiff"}, "shadow.file.filterImages" );
		}
	}

    /// <summary>
    /// Common audio documents.
    /// </summary>
	public static FileTypeFilter Audio {
		get {
			return new( "Audio", new[]{"wav", "mp3", "flac", "ogg", "m4a", "aac"}, "shadow.file.filterAudio" );
		}
	}

    /// <summary>
    /// Common video documents.
    /// </summary>
	public static FileTypeFilter Video {
		get {
			return new( "Video", new[]{"mp4", "mov", "avi", "mkv", "webm"}, "shadow.file.filterVideo" );
		}
	}

    /// <summary>
    /// Plain text documents.
    /// </summary>
	public static FileTypeFilter Text {
		get {
			return new( "Text", new[]{"txt", "md", "log", "json", "xml", "csv"}, "shadow.file.filterText" );
		}
	}

    /// <summary>
    /// Whether a path's extension is recognized; an empty extension list matches every path.
    /// </summary>
    public bool Matches( string path ) {
        // An empty list means "all files", so it must be checked before the extension, which would
        // otherwise reject extensionless paths.
        if( Extensions.Length == 0 )
            return true;
        var ext = Path.GetExtension( path );
        // Path.GetExtension returns an empty string when there is no extension and just "." for a
        // trailing dot, so both fall through as unmatched.
        if( ext.Length <= 1 )
            return false;
        // Skipping the dot lets "photo.PNG" match the stored "png", since extensions are kept
        // without it.
        var extension = ext.AsSpan( 1 );
        foreach( var candidate in Extensions ) {
            // Comparison is ordinal and case-insensitive, so "JPEG" and "jpeg" are the same type
            // regardless of culture.
            if( extension.Equals( candidate.AsSpan( ) , StringComparison.OrdinalIgnoreCase ) )
                return true;
        }
        return false;
    }
}

/// <summary>
/// A parameterized native file dialog.
/// </summary>
public sealed record FileDialogRequest {
    /// <summary>
    /// A message heading the dialog; null keeps the platform default.
    /// </summary>
	public string ? Title { get; init; }

    /// <summary>
    /// A directory the dialog opens in; null keeps the platform default.
    /// </summary>
	public string ? InitialDirectory { get; init; }

    /// <summary>
    /// A suggested name for a save destination; null keeps the platform default.
    /// </summary>
	public string ? InitialFileName { get; init; }

    /// <summary>
    /// The selectable document types.
    /// </summary>
	public FileTypeFilter[] Filters { get; init; } = new[]{ FileTypeFilter.All };

    /// <summary>
    /// Whether an open dialog selects several files.
    /// </summary>
	public bool AllowMultiple { get; init; }

    /// <summary>
    /// The extension a save destination takes when none is typed, without the leading dot.
    /// </summary>
	public string ? DefaultExtension { get; init; }
}
