/*
 * Lists the built-in icons as a single enum whose members take implicit values, counting up from
 * zero in declaration order. Each source line gathers related icons, running from navigation and
 * common commands through files, media and status to text, table, drawing and image-editing tools.
 */
namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>The built-in icons.</summary>
    public enum Icon
    {
        /// <summary>
        /// None is declared first, so its value is 0 and it is what a default or unassigned Icon
        /// holds.
        /// </summary>
        None,
        /// <summary>
        /// Values count on from None without gaps: ChevronLeft is 1 and ChevronsRight is 6, so
        /// ArrowLeft on the next line is 7.
        /// </summary>
        ChevronLeft, ChevronRight, ChevronUp, ChevronDown, ChevronsLeft, ChevronsRight,
        ArrowLeft, ArrowRight, ArrowUp, ArrowDown, CaretRight, CaretDown,
        /// <summary>
        /// Close is 13, after the twelve chevron, arrow and caret members; inserting a member above
        /// it renumbers it and every member after it.
        /// </summary>
        Close, Check, Plus, Minus, More, MoreVertical, Search, Settings, Filter,
        SortAscending, SortDescending, Refresh, Undo, Redo, Copy, Cut, Paste, Edit, Trash,
        Save, Download, Upload, Share, Link, ExternalLink, Print, ZoomIn, ZoomOut,
        Maximize, Minimize, Fullscreen, Pin,
        Folder, FolderOpen, File, FileText, FileImage, FileCode, FileArchive,
        Home, Desktop, Documents, Downloads, Drive, Database, Cloud, Server,
        Play, Pause, Stop, SkipBack, SkipForward, Rewind, FastForward, Repeat, Shuffle,
        VolumeHigh, VolumeLow, VolumeMute, Image, Music, Video, Camera,
        Info, Warning, Error, Success, Question, Bell, Bookmark, Star, Heart, User, Users,
        Calendar, Clock, Tag, Layers, Palette, Grid, List, Columns, Eye, EyeOff, Lock, Unlock,
        Menu, Terminal, Code, Globe, Wifi, Sun, Moon, Sliders, Move, Crosshair, Command,
        Keyboard, Monitor, Wrench,
        /// <summary>
        /// Document editing icons start here: text formatting, then tables and spreadsheet cells,
        /// then page elements, slides and shapes.
        /// </summary>
        Bold, Italic, Underline, Strikethrough, Superscript, Subscript, TextColor, HighlightColor,
        ClearFormatting, AlignLeft, AlignCenter, AlignRight, AlignJustify, AlignTop, AlignMiddle,
        AlignBottom, LineSpacing, AlignObjectLeft, AlignObjectCentre, AlignObjectRight,
        AlignObjectTop, AlignObjectMiddle, AlignObjectBottom, BulletList, NumberedList,
        IndentIncrease, IndentDecrease, Pilcrow, ParagraphSpacingIncrease, ParagraphSpacingDecrease,
        Table, MergeCells, SplitCells, InsertRow, InsertColumn, DeleteRow, DeleteColumn,
        BorderAll, BorderOuter, BorderNone, BorderBottom, WrapText, FreezePanes, Currency, Percent,
        DecimalIncrease, DecimalDecrease, Sum, Function, PageBreak, Comment, SpellCheck, Chart,
        HeaderFooter, Footnote, Endnote, SectionBreak, ColumnBreak, PageNumber, Hyperlink,
        SpecialCharacter, TextBox, Slideshow, SlideLayout, Presentation, Shapes, Line, Arrow,
        Rectangle, Ellipse, Polygon, Freeform, Connector, FillColor, LineColor, LineWidth,
        Group, Ungroup, BringForward, SendBackward, FlipHorizontal, FlipVertical, RotateLeft,
        RotateRight, Distribute, Crop, FindReplace, PageSetup, Paragraph, Character, ClearContents,
        AutoFilter,
        /// <summary>
        /// Painting, selection, layer and adjustment tools take up the rest; adding new members
        /// after Channels leaves every existing value unchanged.
        /// </summary>
        Brush, Pencil, Eraser, PaintBucket, Gradient, CloneStamp, Heal, Smudge, Dodge, Burn,
        Sponge, BlurTool, SharpenTool, Eyedropper, Hand, MagicWand, Lasso, LassoPolygon,
        MarqueeRect, MarqueeEllipse, Measure, SelectAll, SelectNone, SelectInvert, SelectGrow,
        SelectShrink, Feather, QuickMask, LayerAdd, LayerDelete, LayerDuplicate, LayerGroup,
        LayerMergeDown, LayerFlatten, LayerMask, AdjustmentLayer, Transparency, ImageSize,
        CanvasSize, Straighten, TrimEdges, Transform, Perspective, Histogram, Curves, Levels,
        Brightness, Contrast, Saturation, Temperature, Exposure, Invert, Threshold, Posterize,
        WhiteBalance, Vignette, NoiseGrain, Emboss, Distort, Stylize, Sepia, Dice, Reset, Preset,
        BeforeAfter, SwapColors, DefaultColors, Magnet, Guides, FitScreen, ActualPixels, Anchor,
        /// <summary>
        /// The trailing comma after Channels lets a new member be appended without editing this
        /// line.
        /// </summary>
        Scanner, Batch, Record, Macro, Channels,
    }
}
