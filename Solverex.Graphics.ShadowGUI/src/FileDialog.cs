/*
 * Shows a modal dialog for opening files, saving a file or choosing a folder, drawn with the
 * toolkit's own widgets, and resolves a task with the chosen paths. OnOpen builds the widget tree
 * once and then navigates to the start folder. Navigate reads every entry of a folder into
 * _entries through ReadDirectory, and RefreshList filters that cache by hidden state, the filter
 * box and the type filter before handing the rows to the table. Back and forward keep two stacks
 * of folders that Navigate, GoBack and GoForward move between. Accept, Cancel and OnClose all end
 * in one completion source, which is guarded so it resolves once per opening. The nested PathBar
 * draws the current folder as clickable segments and is swapped for a text field when the user
 * wants to type a path.
 */
using System.IO;
using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Folder/file pickers for applications, rendered by the widget toolkit itself.
/// </summary>
public sealed class FileDialog : WidgetOverlay {
    /// <summary>
    /// Sizes here are in layout units and are multiplied by the context's scale before use, so at
    /// scale 1.5 the 880-unit width becomes 1320 unless the surface is smaller.
    /// </summary>
    public const float WidthUnits = 880f;
    public const float HeightUnits = 600f;
    public const float SurfaceMarginUnits = 40f;
    public const float PaddingUnits = 16f;

    /// <summary>
    /// Widths of the fixed columns and the places pane, and the places row height; BuildContent and
    /// BuildTable round them after scaling.
    /// </summary>
    public const float NameLabelWidthUnits = 70f;
    public const float TypeFilterWidthUnits = 200f;
    public const float FilterWidthUnits = 180f;
    public const float PlacesWidthUnits = 170f;
    public const float PlacesRowHeightUnits = 30f;
    public const float MinimumPaneUnits = 120f;
    public const float SizeColumnUnits = 80f;
    public const float KindColumnUnits = 96f;
    public const float ModifiedColumnUnits = 132f;
    public const float AttributesColumnUnits = 84f;

    /// <summary>
    /// Mount points of system and pseudo volumes. Drives below them are not offered as places.
    /// </summary>
    static readonly string[] SystemMountPrefixes = [ "/proc", "/sys", "/dev", "/run", "/boot", "/snap",
                                                     "/var/lib/docker", "/var/snap" ];
    /// <summary>
    /// Drive formats that IsRealVolume rejects outside Windows; the lookup ignores case, so "TMPFS"
    /// matches as well as "tmpfs".
    /// </summary>
    static readonly HashSet<string> PseudoFileSystems = new(StringComparer.OrdinalIgnoreCase) {
        "proc", "sysfs", "devtmpfs", "devpts", "tmpfs", "cgroup", "cgroup2", "securityfs", "pstore", "bpf",
        "debugfs", "tracefs", "configfs", "fusectl", "mqueue", "hugetlbfs", "binfmt_misc", "autofs", "ramfs",
        "squashfs", "overlay", "nsfs"
    };

    /// <summary>
    /// The mode decides the title and accept text, whether files are read at all, and how Accept
    /// builds its result.
    /// </summary>
    readonly FileDialogMode _mode;
    readonly FileDialogRequest _request;
    /// <summary>
    /// Every entry of the current folder, hidden ones included; RefreshList filters this cache
    /// instead of reading the disk again.
    /// </summary>
    readonly List<FileEntry> _entries = new();
    /// <summary>
    /// Back stack of folders left by recorded navigation, newest last. _forward holds the folders
    /// left by GoBack, newest last, and is cleared whenever a new recorded navigation happens.
    /// </summary>
    readonly List<string> _history = new();
    readonly List<string> _forward = new();
    /// <summary>
    /// Maps each FileColumn to its table column object, so visibility and sorting can be addressed
    /// by enum rather than by position.
    /// </summary>
    readonly Dictionary<FileColumn, TableColumn<FileEntry>> _columns = new();

    /// <summary>
    /// Assigned in BuildContent, which OnOpen runs before anything else reads them.
    /// </summary>
    ListView<PlaceEntry> _places = null!;
    TextBox _nameField = null!;
    PathBar _pathBar = null!;
    TextBox _addressField = null!;
    SearchBox _filter = null!;
    Dropdown _typeFilter = null!;
    Button _acceptButton = null!;
    Label _statusLabel = null!;
    /// <summary>
    /// Theme colors captured in BuildContent; ReportStatus and ReportError switch the status label
    /// between them.
    /// </summary>
    ColorElement _statusNormal;
    ColorElement _statusError;
    DataTable<FileEntry> _table = null!;

    /// <summary>
    /// Stays empty until the first successful Navigate, which uses the empty value to skip
    /// recording history for the first folder.
    /// </summary>
    string _directory = string.Empty;
    string _query = string.Empty;
    bool _showHidden;
    /// <summary>
    /// Set by Complete so that one opening yields one result; OnOpen resets it along with a new
    /// completion source once the previous one has finished.
    /// </summary>
    bool _completed;
    TaskCompletionSource<string[]> _completion = new();

    /// <summary>
    /// A missing request falls back to default settings. Clicks outside do not close the dialog, so
    /// only keys, buttons or an accept path end it.
    /// </summary>
    public FileDialog(FileDialogMode mode, FileDialogRequest? request = null) {
        _mode = mode;
        _request = request ?? new FileDialogRequest();
        Placement = PopupPlacement.Center;
        CloseOnEscape = true;
        CloseOnClickOutside = false;
    }

    public override bool IsModal => true;

    /// <summary>Resolves with the chosen paths, or are empty if the user cancels</summary>
    public Task<string[]> Completion => _completion.Task;

    public string CurrentDirectory => _directory;
    public bool IsEditingAddress => _addressField.Visible;

    /// <summary>
    /// The text of the address field. It is shown while the <see cref="PathBar"/> is not visible.
    /// </summary>
    public string AddressText {
        get => _addressField.Text;
        set => _addressField.Text = value;
    }

    public string StatusText => _statusLabel.Text;

    public FileColumn SortColumn { get; private set; }
    public bool SortDescending => _table.SortDescending;
    public IReadOnlyList<FileEntry> VisibleEntries => _table.Rows.AsReadOnly();

    /// <summary>
    /// Changing the flag only refilters the cached entries; the folder is not read again.
    /// </summary>
    public bool ShowHiddenFiles {
        get => _showHidden;
        set {
            if (_showHidden != value) {
                _showHidden = value;
                RefreshList();
            }
        }
    }

    public override void OnOpen(ShadowContext context) {
        // Should only build the first time this dialog is opened - followupe calls will just reuse the value
        Content ??= BuildContent(context);

        // A reopened dialog starts a fresh result
        _completed = false;
        // A finished TaskCompletionSource cannot be set again, so a reopened dialog needs a new
        // one, and callers must read Completion after each opening to get the current task.
        if (_completion.Task.IsCompleted)
            _completion = new();

        // Caps the dialog at the same scaled size that the root panel was built with.
        MaximumSize = OuterSize(context);
        base.OnOpen(context);

        // record is false so the start folder does not enter the back history.
        Navigate(ResolveInitialDirectory(), false);
        if (_mode == FileDialogMode.Save && !string.IsNullOrEmpty(_request.InitialFileName))
            _nameField.Text = _request.InitialFileName;

        // Saving starts in the name field; the other modes start in the listing
        FocusControl(_mode == FileDialogMode.Save ? _nameField : _table, context);
    }

    // The directory the dialog first shows
    string ResolveInitialDirectory() {
        // The requested folder is used only when it exists; otherwise the working directory is
        // used, and the user profile if reading that throws.
        if (!string.IsNullOrEmpty(_request.InitialDirectory)
            && System.IO.Directory.Exists(_request.InitialDirectory))
            return _request.InitialDirectory;

        // If no directory was given then use the directory from where its run from
        try {
            return System.IO.Directory.GetCurrentDirectory();
        } catch (System.Exception) {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        }
    }

    /// <summary>
    /// The scale is clamped to at least 0.1 so a zero or negative scale cannot collapse the dialog.
    /// Each side is the smaller of the scaled design size and the surface minus the margin: at
    /// scale 1, a surface 700 high gives min(600, 660) = 600, while one 620 high gives 580.
    /// </summary>
    static SizeF OuterSize(ShadowContext context) {
        float scale = Math.Max(0.1f, context.Metrics.Scale);
        return new SizeF (
            MathF.Min(WidthUnits * scale, context.SurfaceBounds.Width - SurfaceMarginUnits * scale),
            MathF.Min(HeightUnits * scale, context.SurfaceBounds.Height - SurfaceMarginUnits * scale));
    }

    /// <summary>
    /// Builds the whole tree: a docked header with the title, the navigation row, the path bar, the
    /// address field and the filter; a footer with the name row and the buttons; and a split view
    /// of places and listing filling the rest. Visible texts are set through Strings.Bind callbacks
    /// rather than assigned directly.
    /// </summary>
    Widget BuildContent(ShadowContext context) {
        float scale = Math.Max(0.1f, context.Metrics.Scale);
        SizeF outer = OuterSize(context);

        DockPanel root = new() { Width = outer.Width, Height = outer.Height, PaddingInUnits = new Thickness(PaddingUnits) };
        _statusNormal = context.Colors.TextMuted;
        _statusError = context.Colors.Danger;

        StackPanel header = new(Orientation.Vertical) { SpacingInUnits = 10f, Dock = Dock.Top };
        Label title = new(string.Empty, TextScale.Subtitle, FontWeight.SemiBold);
        context.Strings.Bind(title, l => l.Text = TitleText());
        header.Items.Add(title);

        // row: bounceback, forward, parent and path aar
        StackPanel navigation = new(Orientation.Horizontal) { SpacingInUnits = 6f };
        navigation.Items.Add(Tip(context, new IconButton(Icon.ArrowLeft, GoBack) { Name = "back" },
                                                         "shadow.file.back"));
        navigation.Items.Add(Tip(context, new IconButton(Icon.ArrowRight, GoForward) { Name = "forward" },
                                                         "shadow.file.forward"));
        navigation.Items.Add(Tip(context, new IconButton(Icon.ArrowUp, GoUp), "shadow.file.parent"));
        // Refresh re-reads the current folder with record false, so it adds no history entry.
        navigation.Items.Add(Tip(context,
            new IconButton(Icon.Refresh, () => Navigate(_directory, false)), "shadow.file.refresh"));
        _pathBar = new PathBar { Weight = 1f, Name = "path" };
        // Segment clicks are recorded navigations; a click elsewhere on the bar switches to the
        // address field.
        _pathBar.SegmentActivated += path => Navigate(path);
        _pathBar.EditRequested += BeginEditAddress;
        navigation.Items.Add(_pathBar);
        // Hidden until BeginEditAddress swaps it in for the path bar; submitting it commits the
        // typed text.
        _addressField = new TextBox(string.Empty) { Weight = 1f, Visible = false, Name = "address" };
        context.Strings.Bind(_addressField,
            f => f.Placeholder = context.Strings["shadow.file.typePath"]);
        _addressField.Submitted += _ => CommitAddress(_addressField.Text);
        navigation.Items.Add(_addressField);
        _filter = new  SearchBox(null) { WidthInUnits = FilterWidthUnits, Name = "filter" };
        context.Strings.Bind(_filter, f => f.Placeholder = context.Strings["shadow.file.filter"]);
        // Each change stores the query and refilters the cached entries.
        _filter.TextChanged += query => { _query = query; RefreshList(); };
        navigation.Items.Add(_filter);
        header.Items.Add(navigation);
        root.Items.Add(header);

        // Footer ==================================================
        StackPanel footer = new(Orientation.Vertical) {
            SpacingInUnits = 8f, Dock = Dock.Bottom, MarginInUnits = new Thickness(0f, 12f, 0f, 0f)
        };

        StackPanel nameRow = new(Orientation.Horizontal) { SpacingInUnits = 8f };

        // Only the open and save modes show a name field and a type filter.
        if (_mode != FileDialogMode.PickFolder) {
            Label nameLabel = new(string.Empty) {
                WidthInUnits = NameLabelWidthUnits, IsMuted = true, Name = "name-caption"
            };
            context.Strings.Bind(nameLabel,
                l => l.Text = context.Strings[_mode == FileDialogMode.Save
                    ? "shadow.file.saveAs" : "shadow.file.name"]);
            nameRow.Items.Add(nameLabel);
            _nameField = new TextBox(string.Empty) { Weight = 1f, Name = "name" };
            context.Strings.Bind(_nameField, f => f.AccessibleName = context.Strings[_mode == FileDialogMode.Save
                ? "shadow.file.saveAs" : "shadow.file.name"]);
            if (_mode == FileDialogMode.Save)
                context.Strings.Bind(_nameField, f => f.Placeholder = context.Strings["shadow.file.untitled"]);
            _nameField.Submitted += _ => Accept();
            nameRow.Items.Add(_nameField);
            // One dropdown item per request filter, in the same order, so SelectedFilter can map
            // the selected index straight back into _request.Filters.
            _typeFilter = new Dropdown(_request.Filters.Select(FilterLabel).ToArray())
                          { WidthInUnits = TypeFilterWidthUnits };
            _typeFilter.SelectionChanged += _ => RefreshList();
            // When the binding runs, the labels are rewritten in place; the loop stops at the
            // shorter of the filter list and the item list.
            context.Strings.Bind(_typeFilter, d => {
                for (int i = 0; i < _request.Filters.Length && i < d.Items.Count; i++)
                    d.Items[i] = FilterLabel(_request.Filters[i]);
            });
            nameRow.Items.Add(_typeFilter);
        } else {
            // always need a valid reference
            _nameField = new TextBox(string.Empty);
            _typeFilter = new Dropdown([]);
            nameRow.Items.Add(new Spacer());
        }

        footer.Items.Add(nameRow);

        StackPanel buttons = new(Orientation.Horizontal) { SpacingInUnits = 8f };
        _statusLabel = new Label(string.Empty) {
            Color = _statusNormal,
            Weight = 1f,
            Scale = TextScale.Caption,
            Name = "status"
        };
        buttons.Items.Add(_statusLabel);
        // The button starts with an empty action, and the click handler is attached afterwards
        // because the menu needs the button itself as its anchor.
        IconButton columns = new(Icon.Columns, () => { }) { Name = "columns"};
        columns.Click += () => ShowColumnMenu(columns);
        buttons.Items.Add(Tip(context, columns, "shadow.file.columnsTooltip"));
        // The checkbox writes through ShowHiddenFiles, so toggling it refilters the listing.
        var show = new CheckBox(string.Empty, _showHidden, value => ShowHiddenFiles = value)
            { MarginInUnits = new Thickness(0f, 0f, 12f, 0f) };
        context.Strings.Bind(show,c => c.Text = context.Strings["shadow.file.hiddenFiles"]);
        buttons.Items.Add(show);
        var cancel = new Button(string.Empty, Cancel);
        context.Strings.Bind(cancel, b => b.Text = context.Strings["shadow.dialog.cancel"]);
        buttons.Items.Add(cancel);

        // The primary button; OnSelectionChanged enables or disables it as the selection changes.
        _acceptButton = new Button(string.Empty, Accept) { Variant = ButtonVariant.Primary };
        context.Strings.Bind(_acceptButton, b => b.Text = AcceptText());
        buttons.Items.Add(_acceptButton);
        footer.Items.Add(buttons);
        root.Items.Add(footer);

        // Places that have a LabelKey are shown translated; drives carry no key and show their own
        // label.
        _places = new ListView<PlaceEntry> {
            Name = "places",
            WidthInUnits = PlacesWidthUnits,
            TextSelector = place => place.LabelKey == null ? place.Label : Strings[place.LabelKey],
            IconSelector = place => place.Icon,
            RowHeight = MathF.Round(PlacesRowHeightUnits * scale),
            PaddingInUnits = new Thickness(2f)
        };
        _places.SetItems(DiscoverPlaces());
        // A place is opened only while its folder still exists, because it could have been removed
        // after the places were discovered.
        _places.SelectionChanged += _ => {
            if (_places.SelectedItem is { } place && System.IO.Directory.Exists(place.Path))
                Navigate(place.Path);
        };

        _table = BuildTable(context);
        // The places pane takes about a quarter of the width, and neither pane can shrink below
        // the scaled minimum.
        Widget content = new SplitView(new Card(_places) { PaddingInUnits = new Thickness(4f), Flat = true },
            new Card(_table) { PaddingInUnits = new Thickness(2f), Flat = true }) {
            Ratio = 0.24f,
            MinimumPaneSize = MathF.Round(MinimumPaneUnits * scale),
            Dock = Dock.Fill
        };
        root.Items.Add(content);

        return root;
    }

    /// <summary>
    /// Creates the listing with five columns and records each of them in _columns. Multi-selection
    /// is offered only when opening with AllowMultiple; the save and folder modes select a single
    /// row.
    /// </summary>
    DataTable<FileEntry> BuildTable(ShadowContext context) {
        float scale = Math.Max(0.1f, context.Metrics.Scale);
        DataTable<FileEntry> table = new() {
            SelectionMode = _request.AllowMultiple && _mode == FileDialogMode.Open
                ? SelectionMode.Extended : SelectionMode.Single,
            AlternatingRows = false,
            Name = "listing",

            // Folders first, whatever the sort
            GroupComparison = (a, b) => (a.IsDirectory ? 0 : 1).CompareTo(b.IsDirectory ? 0 : 1)
        };
        context.Strings.Bind(table, t => t.EmptyMessage = context.Strings["shadow.file.emptyFolder"]);

        // The name column has relative width 2.4 and takes its icon and color per row from IconFor
        // and ColorFor.
        var name = new TableColumn<FileEntry>(string.Empty, entry => entry.Name) {
            Width = 2.4f,
            Icon = IconFor,
            IconColor = ColorFor,

            // Numbers are compared numerically
            Comparison = static (a, b) => NaturalComparer.Instance.Compare(a.Name, b.Name)
        };
        // Each secondary column sorts by its own value and falls back to the name through Then, so
        // rows with equal sizes or dates still keep a name order.
        var size = new TableColumn<FileEntry>(string.Empty, entry => entry.SizeText) {
            WidthMode = ColumnWidthMode.Fixed,
            Width = MathF.Round(SizeColumnUnits * scale),
            Alignment = HorizontalAlignment.Right,
            Comparison = static (a, b) => Then(a.Size.CompareTo(b.Size), a, b)
        };
        var kind = new TableColumn<FileEntry>(string.Empty, KindText) {
            WidthMode = ColumnWidthMode.Fixed,
            Width = MathF.Round(KindColumnUnits * scale),
            Comparison = static (a, b) =>
                Then(string.Compare(a.Extension, b.Extension, StringComparison.OrdinalIgnoreCase), a, b)
        };
        var modified = new TableColumn<FileEntry>(string.Empty, entry => entry.ModifiedText) {
            WidthMode = ColumnWidthMode.Fixed,
            Width = MathF.Round(ModifiedColumnUnits * scale),
            Comparison = static (a, b) => Then(a.Modified.CompareTo(b.Modified), a, b)
        };
        var attributes = new TableColumn<FileEntry>(string.Empty, entry => entry.AttributesText) {
            WidthMode = ColumnWidthMode.Fixed,
            Width = MathF.Round(AttributesColumnUnits * scale),
            Monospace = true,
            Comparison = static (a, b) => Then(string.CompareOrdinal(a.AttributesText, b.AttributesText), a, b)
        };
        // All five headers are set in one binding.
        context.Strings.Bind(table, _ => {
            name.Header = context.Strings["shadow.file.columnName"];
            size.Header = context.Strings["shadow.file.columnSize"];
            kind.Header = context.Strings["shadow.file.columnType"];
            modified.Header = context.Strings["shadow.file.columnModified"];
            attributes.Header = context.Strings["shadow.file.columnAttributes"];
        });

        // Columns are added in enum order, so index 0 is the name column, which the initial
        // SortBy(0) relies on.
        _columns[FileColumn.Name] = table.AddColumn(name);
        _columns[FileColumn.Size] = table.AddColumn(size);
        _columns[FileColumn.Kind] = table.AddColumn(kind);
        _columns[FileColumn.Modified] = table.AddColumn(modified);
        _columns[FileColumn.Attributes] = table.AddColumn(attributes);

        // A folder has no size while only folders are chosoen
        if (_mode == FileDialogMode.PickFolder) {
            size.IsVisible = false;
            kind.IsVisible = false;
        }
        table.RowActivated += OnActivated;
        table.SelectionChanged += _ => OnSelectionChanged();
        // Keeps SortColumn in step when the user sorts by clicking a header.
        table.SortChanged += (index, _) => SortColumn = ColumnAt(table, index);
        table.SortBy(0);
        return table;
    }

    /// <summary>
    /// Secondary comparer to make sure that files are first displayed by their name if the first comparison has equal results
    /// </summary>
    static int Then(int primary, FileEntry a, FileEntry b) =>
        (primary != 0) ? primary : NaturalComparer.Instance.Compare(a.Name, b.Name);

    /// <summary>
    /// Finds a column's current position by reference; returns -1 if it is not in the table.
    /// </summary>
    int IndexOf(TableColumn<FileEntry> column) {
        for (int i = 0; i < _table.Columns.Count; i++)
            if (ReferenceEquals(_table.Columns[i], column))
                return i;
        return -1;
    }

    // The FileColumn for the given column index in the active table.
    FileColumn ColumnAt(DataTable<FileEntry> table, int index) {
        // Out-of-range indices and unknown columns both map to Name.
        if (index < 0 || index >= table.Columns.Count)
            return FileColumn.Name;
        foreach ((FileColumn id, TableColumn<FileEntry> c) in _columns)
            if (ReferenceEquals(c, table.Columns[index]))
                return id;
        return FileColumn.Name;
    }

    /// <summary>
    /// A title given in the request wins over the mode's default text.
    /// </summary>
    string TitleText() =>
        _request.Title ?? Strings[_mode switch {
            FileDialogMode.Save => "shadow.file.saveTitle",
            FileDialogMode.PickFolder => "shadow.file.chooseFolderTitle",
            _ => "shadow.file.openTitle"
        }];

    string AcceptText() =>
        Strings[_mode switch {
            FileDialogMode.Save => "shadow.file.acceptSave",
            FileDialogMode.PickFolder => "shadow.file.acceptChoose",
            _ => "shadow.file.acceptOpen"
        }];

    /// <summary>
    /// Extension keeps its leading dot, so "report.pdf" yields "PDF" from index 1 on; a bare "." or
    /// an empty extension falls back to the generic file text.
    /// </summary>
    string KindText(FileEntry entry) {
        if (entry.IsDirectory)
            return Strings["shadow.file.kindFolder"];
        string extension = entry.Extension;
        return extension.Length > 1
            ? Strings.Format("shadow.file.kindExtension", extension[1..].ToUpperInvariant())
            : Strings["shadow.file.kindFile"];
    }

    /// <summary>
    /// Binds the tooltip to a string key and returns the same button, so it can be added inline.
    /// </summary>
    static IconButton Tip(ShadowContext context, IconButton button, string key) {
        context.Strings.Bind(button, b => b.Tooltip = context.Strings[key]);
        return button;
    }

    /// <summary>
    /// A filter named "Images" with extensions png and jpg becomes "Images (*.png, *.jpg)"; a
    /// filter without extensions shows only its name.
    /// </summary>
    string FilterLabel(FileTypeFilter filter) {
        string name = filter.NameKey == null ? filter.Name : Strings[filter.NameKey];
        return filter.Extensions.Length == 0 ? name :
            name + " (" + string.Join(", ", filter.Extensions.Select(e => "*." + e)) + ")";
    }

    /// <summary>
    /// Returns false for a column that is not in the map.
    /// </summary>
    public bool IsColumnVisible(FileColumn column) =>
        _columns.TryGetValue(column, out TableColumn<FileEntry>? tableColumn) && tableColumn.IsVisible;

    /// <summary>
    /// Toggles a listing column on or off. <see cref="FileColumn.Name"/> always stays on so a row that would otherwise have
    /// no text cell remains.
    /// </summary>
    public void SetColumnVisible(FileColumn column, bool visible) {
        // Requests for Name, for unknown columns, or with no change return without touching the
        // table; otherwise InvalidateColumns makes the table lay its columns out again.
        if (column == FileColumn.Name)
            return;
        if (!_columns.TryGetValue(column, out TableColumn<FileEntry>? tableColumn))
            return;
        if (tableColumn.IsVisible == visible)
            return;
        tableColumn.IsVisible = visible;
        _table.InvalidateColumns();
    }

    /// <summary>
    /// Builds one checkable item per column except Name; each item toggles its column's current
    /// visibility when chosen.
    /// </summary>
    void ShowColumnMenu(Widget anchor) {
        List<MenuItem> items = new();
        foreach ((FileColumn id, TableColumn<FileEntry> tableColumn) in _columns) {
            if (id == FileColumn.Name)
                continue;
            // A per-iteration copy captured by the menu lambda.
            FileColumn captured = id;
            items.Add(new MenuItem(tableColumn.Header, () =>
                SetColumnVisible(captured, !IsColumnVisible(captured))) { IsChecked = tableColumn.IsVisible });
        }
        ContextMenu.ShowBelow(App.Context, anchor, items);
    }

    /// <summary>Sorts by a column. Sorting by it again to toggles direction</summary>
    public void SortBy(FileColumn column, bool? descending = null) {
        // When descending is null the direction toggles: the current sort column, if ascending,
        // becomes descending, and any other case sorts ascending. Example: while sorted by Size
        // ascending, SortBy(Size) gives descending and SortBy(Modified) gives ascending.
        if (!_columns.TryGetValue(column, out TableColumn<FileEntry>? tableColumn))
            return;
        int index = IndexOf(tableColumn);
        if (index < 0)
            return;
        bool direction = descending ?? (SortColumn == column && !_table.SortDescending);
        _table.SortBy(index, direction);
        SortColumn = column;
    }

    // Swaps the path bar for the address field, to edit the path directly.
    public void BeginEditAddress() {
        // Returning early leaves the field's current text untouched.
        if (IsEditingAddress)
            return;
        // The field starts with the current folder fully selected, so typing replaces it at once.
        _addressField.Text = _directory;
        _addressField.Visible = true;
        _pathBar.Visible = false;
        _addressField.SelectAll();
        // Focus needs the application context, which is absent while the dialog is not hosted.
        if (App != null)
            FocusControl(_addressField, App.Context);
    }

    /// <summary>
    /// Restores the path bar, clears any status the address produced and returns focus to the
    /// listing; the typed text stays in the hidden field.
    /// </summary>
    public void CancelEditAddress() {
        if (!IsEditingAddress)
            return;
        _addressField.Visible = false;
        _pathBar.Visible = true;
        ClearStatus();
        if (App != null)
            FocusControl(_table, App.Context);
    }

    /// <summary>
    /// Commits the possibly typed path: If there is the requested directory will open it and if it is a file it will
    /// open the parent directory and preselect the file.
    /// In other cases will show an error message in the status and not change the current directory.
    /// </summary>
    public bool CommitAddress(string text) {
        // A null text counts as empty.
        string raw = (text ?? string.Empty).Trim();
        if (raw.Length == 0) {
            ReportError(Strings["shadow.file.typePathHint"]);
            return false;
        }
        raw = Environment.ExpandEnvironmentVariables(raw);
        // Only a leading tilde is replaced: "~/notes" becomes the profile folder followed by
        // "/notes".
        if (raw.StartsWith('~'))
            raw = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + raw[1..];

        string full;
        try {
            // GetFullPath resolves relative text against the process working directory, not
            // against the folder the dialog shows.
            full = Path.GetFullPath(raw);
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) {
            ReportError(Strings.Format("shadow.file.badPath", raw));
            return false;
        }

        // A folder wins; a file opens its parent folder and is then selected there.
        if (System.IO.Directory.Exists(full)) {
            CancelEditAddress();
            Navigate(full);
            return true;
        }

        // Select the file in its directory.
        if (File.Exists(full)) {
            string? parent = Path.GetDirectoryName(full);
            if (parent != null && System.IO.Directory.Exists(parent)) {
                CancelEditAddress();
                Navigate(parent);
                // SelectByPath looks only at the visible rows, so a hidden or filtered-out file
                // stays unselected.
                SelectByPath(full);
                return true;
            }
        }

        // Reached for paths that do not exist and for files whose parent could not be opened; the
        // current folder is left unchanged.
        ReportError(Strings.Format("shadow.file.noFolder", full));
        return false;
    }

    /// <summary>
    /// Selects and scrolls to the first visible row whose path matches under PathsEqual; nothing
    /// changes if no row matches.
    /// </summary>
    void SelectByPath(string path) {
        for (int i = 0; i < _table.Rows.Count; i++) {
            if (PathsEqual(_table.Rows[i].Path, path)) {
                _table.SelectedIndex = i;
                _table.ScrollToRow(i);
                return;
            }
        }
    }

    /// <summary>
    /// Error and normal status differ only in color; both replace the text.
    /// </summary>
    void ReportError(string message) {
        _statusLabel.Color = _statusError;
        _statusLabel.Text = message;
    }

    void ReportStatus(string message) {
        _statusLabel.Color = _statusNormal;
        _statusLabel.Text = message;
    }

    void ClearStatus() => ReportStatus(string.Empty);

    // Places

    sealed record PlaceEntry(string Label, string Path, Icon Icon, string? LabelKey = null);

    /// <summary>
    /// Collects the special folders that exist, then a Downloads folder under the profile, then
    /// each ready drive that passes IsRealVolume. Each group sits in its own try, so a failure
    /// drops only that group.
    /// </summary>
    static List<PlaceEntry> DiscoverPlaces() {
        List<PlaceEntry> places = new();

        // Tries to append a path if it exists and is accessable for the user.
        void TryAdd(string labelKey, Environment.SpecialFolder folder, Icon icon) {
            try {
                string path = Environment.GetFolderPath(folder);
                // Empty paths, which GetFolderPath returns for folders with no location, are
                // skipped along with paths that do not exist. The key serves as both label and
                // LabelKey.
                if (!string.IsNullOrEmpty(path) && System.IO.Directory.Exists(path))
                    places.Add(new PlaceEntry(labelKey, path, icon, labelKey));
            } catch (Exception) {
                // Some folders (like Music when none is configured) aren't there. Skipped.
            }
        }
        TryAdd("shadow.file.placeHome", Environment.SpecialFolder.UserProfile, Icon.Home);
        TryAdd("shadow.file.placeDesktop", Environment.SpecialFolder.DesktopDirectory, Icon.Desktop);
        TryAdd("shadow.file.placeDocuments", Environment.SpecialFolder.MyDocuments, Icon.Documents);
        TryAdd("shadow.file.placePictures", Environment.SpecialFolder.MyPictures, Icon.Image);
        TryAdd("shadow.file.placeMusic", Environment.SpecialFolder.MyMusic, Icon.Music);
        TryAdd("shadow.file.placeVideos", Environment.SpecialFolder.MyVideos, Icon.Video);
        try {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Downloads is looked up as a folder named "Downloads" directly under the profile
            // folder.
            string downloads = Path.Combine(home, "Downloads");
            if (System.IO.Directory.Exists(downloads)) {
                places.Add(new PlaceEntry("shadow.file.placeDownloads", downloads, Icon.Downloads,
                    "shadow.file.placeDownloads"));
            }
        } catch (Exception) {
        }

        try {
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                if (!drive.IsReady || !IsRealVolume(drive))
                    continue;
                // A drive without a label shows its name, such as "D:\"; a labelled one reads like
                // "Data (D:\)".
                string label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.Name : drive.VolumeLabel + " (" + drive.Name + ")";
                places.Add(new PlaceEntry(label, drive.RootDirectory.FullName, Icon.Drive));
            }
        } catch (Exception) {
            // Drive enumeration is allowed to fail on a platform that can't supply it
        }

        return places;
    }

    /// <summary>
    /// Lists may return many disks. This method filters out the dangling and pointless ones.
    /// </summary>
    static bool IsRealVolume(DriveInfo drive) {
        // Only fixed, removable and network drives qualify. On Windows that is enough; elsewhere
        // the mount root must not start with a system prefix and the format must not be a pseudo
        // file system, so a tmpfs mounted under /mnt is still rejected by its format.
        if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network))
            return false;
        if (OperatingSystem.IsWindows())
            return true;
        string root = drive.RootDirectory.FullName;
        foreach (string prefix in SystemMountPrefixes)
            if (root.StartsWith(prefix, StringComparison.Ordinal))
                return false;
        string format = drive.DriveFormat;
        return !PseudoFileSystems.Contains(format);
    }

    // Navigation

    public void Navigate(string path, bool record = true) {
        // Empty paths, paths GetFullPath rejects and folders that do not exist return quietly and
        // leave all state as it was.
        if (string.IsNullOrEmpty(path))
            return;
        string full;
        try {
            full = Path.GetFullPath(path);
        } catch (Exception) {
            return;
        }
        if (!System.IO.Directory.Exists(full))
            return;

        // Only a recorded move to a different folder pushes the old folder and clears the forward
        // stack; refreshes and back or forward moves pass record false.
        if (record && _directory.Length > 0 && !PathsEqual(full, _directory)) {
            _history.Add(_directory);
            _forward.Clear();
        }
        _directory = full;
        _pathBar.SetPath(full);
        // While the user is editing, the address field keeps their text.
        if (!IsEditingAddress)
            _addressField.Text = full;
        // Reading comes first because RefreshList works only on the cache that ReadDirectory
        // fills.
        ReadDirectory();
        RefreshList();
    }

    /// <summary>
    /// The cache is cleared before reading, so after an exception the listing holds whatever was
    /// read before it, possibly nothing. Folders come first, and files are skipped entirely in
    /// folder mode.
    /// </summary>
    void ReadDirectory() {
        _entries.Clear();
        try {
            DirectoryInfo directory = new(_directory);
            // Read everything, even hidden ones first, so the hidden toggle is instant and need no reload
            foreach (DirectoryInfo child in directory.EnumerateDirectories()) {
                _entries.Add(new FileEntry {
                    Path = child.FullName,
                    Name = child.Name,
                    IsDirectory = true,
                    Attributes = SafeAttributes(child),
                    Modified = SafeTime(() => child.LastWriteTime)
                });
            }
            if (_mode != FileDialogMode.PickFolder) {
                foreach (FileInfo file in directory.EnumerateFiles()) {
                    _entries.Add(new FileEntry {
                        Path = file.FullName,
                        Name = file.Name,
                        IsDirectory = false,
                        Size = SafeSize(file),
                        Attributes = SafeAttributes(file),
                        Modified = SafeTime(() => file.LastWriteTime)
                    });
                }
            }
            // A successful read clears any earlier error.
            ClearStatus();
        } catch (UnauthorizedAccessException) {
            ReportError(Strings["shadow.file.permissionDenied"]);
        } catch (IOException ex) {
            ReportError(ex.Message);
        }
    }

    /// <summary>
    /// These per-entry readers return 0, None or DateTime.MinValue when the exception they catch
    /// occurs, so such an entry is still listed with a blank value.
    /// </summary>
    static long SafeSize(FileInfo file) {
        try { return file.Length; } catch (IOException) { return 0; }
    }

    static FileAttributes SafeAttributes(FileSystemInfo info) {
        try { return info.Attributes; } catch (Exception) { return FileAttributes.None; }
    }

    static DateTime SafeTime(Func<DateTime> read) {
        try { return read(); } catch (Exception) { return DateTime.MinValue; }
    }

    /// <summary>Rebuilds the filtered listing from the read entries.</summary>
    void RefreshList() {
        // Filters apply in order: hidden entries, then the text query as a case-insensitive
        // substring, then, in open mode, the type filter, which keeps every folder so navigation
        // stays possible.
        IEnumerable<FileEntry> shown = _entries;
        if (!_showHidden)
            shown = shown.Where(e => !e.IsHidden);
        if (_query.Length > 0)
            shown = shown.Where(e => e.Name.Contains(_query, StringComparison.OrdinalIgnoreCase));
        if (_mode == FileDialogMode.Open) {
            FileTypeFilter? filter = SelectedFilter();
            if (filter is { Extensions.Length: > 0 })
                shown = shown.Where(e => e.IsDirectory || filter.Value.Matches(e.Name));
        }
        _table.SetRows(shown);

        // maintain data
        OnSelectionChanged();
    }

    /// <summary>
    /// Null when nothing is selected or the index is past the filter list, as in folder mode, where
    /// the dropdown is empty.
    /// </summary>
    FileTypeFilter? SelectedFilter() {
        int index = _typeFilter.SelectedIndex;
        return index < 0 || index >= _request.Filters.Length ? null : _request.Filters[index];
    }

    /// <summary>
    /// The move is recorded, so Back returns to the child folder.
    /// </summary>
    void GoUp() {
        try {
            DirectoryInfo? parent = System.IO.Directory.GetParent(_directory);
            if (parent != null)
                Navigate(parent.FullName);
        } catch (Exception) {
            // At a root there is no parent
        }
    }

    /// <summary>
    /// Back pops the newest history entry and pushes the current folder onto _forward. The move
    /// itself is not recorded; otherwise it would push onto history again and clear the forward
    /// stack.
    /// </summary>
    void GoBack() {
        if (_history.Count == 0)
            return;
        string previous = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        _forward.Add(_directory);
        Navigate(previous, record: false);
    }

    /// <summary>
    /// Mirrors GoBack: pops the forward stack and pushes the current folder onto history.
    /// </summary>
    void GoForward() {
        if (_forward.Count == 0)
            return;
        string next = _forward[^1];
        _forward.RemoveAt(_forward.Count - 1);
        _history.Add(_directory);
        Navigate(next, record: false);
    }

    /// <summary>
    /// Trailing separators are ignored, and case matters only outside Windows, so "C:\Temp\" equals
    /// "c:\temp" on Windows.
    /// </summary>
    static bool PathsEqual(string a, string b) => string.Equals(
        a.TrimEnd(Path.DirectorySeparatorChar), b.TrimEnd(Path.DirectorySeparatorChar),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // Selection and acceptance

    void OnActivated(FileEntry entry) {
        // Activating a folder opens it; activating a file fills the name field and accepts at
        // once. In folder mode a file does nothing.
        if (entry.IsDirectory) {
            Navigate(entry.Path);
        } else if (_mode != FileDialogMode.PickFolder) {
            _nameField.Text = entry.Name;
            Accept();
        }
    }

    /// <summary>
    /// In folder mode accept depends only on the current folder. In the other modes a selected
    /// file's name is copied into the name field; save can always accept, while open needs a
    /// selected row.
    /// </summary>
    void OnSelectionChanged() {
        switch (_mode) {
            case FileDialogMode.PickFolder:
                // Folder can kbe selelcted elsewhere. Button is just responsible for the current folder
                _acceptButton.Enabled = System.IO.Directory.Exists(_directory);
                break;
            default:
                FileEntry? selected = _table.SelectedRow;
                if (selected is { IsDirectory: false })
                    _nameField.Text = selected.Name;
                _acceptButton.Enabled = _mode == FileDialogMode.Save || selected is not null;
                break;
        }
    }

    /// <summary>
    /// Extensions are compared lowercased with their dot; anything unknown gets the generic file
    /// icon.
    /// </summary>
    static Icon IconFor(FileEntry entry) =>
        entry.IsDirectory ? Icon.Folder : entry.Extension.ToLowerInvariant() switch {
            ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".gif" or ".tif" or ".tiff" or ".tga" =>
                Icon.FileImage,
            ".mp3" or ".wav" or ".ogg" or ".flac" or ".m4a" or ".aac" => Icon.Music,
            ".mp4" or ".mkv" or ".mov" or ".avi" or ".webm" => Icon.Video,
            ".zip" or ".7z" or ".rar" or ".tar" or ".gz" => Icon.FileArchive,
            ".cs" or ".cpp" or ".h" or ".py" or ".js" or ".ts" or ".json" or ".xml" or ".html" or ".css" =>
                Icon.FileCode,
            ".txt" or ".md" or ".log" or ".csv" => Icon.FileText,
            _ => Icon.File
        };

    /// <summary>
    /// Reads App.Theme, so the dialog must be hosted when the table asks for row colors.
    /// </summary>
    ColorElement ColorFor(FileEntry entry)
        => !entry.IsDirectory ? App.Theme.Colors.TextMuted : App.Theme.Colors.Primary;

    /// <summary>
    /// The result depends on the mode, and every successful path ends in Complete.
    /// </summary>
    void Accept() {
        switch (_mode) {
            // Trims the name and ignores an empty one, then appends the default extension, adding
            // a dot if it lacks one, when the name has none: "notes" with "txt" becomes
            // "notes.txt".
            case FileDialogMode.Save: {
                    string name = _nameField.Text.Trim();
                    if (name.Length == 0)
                        return;
                    if (!string.IsNullOrEmpty(_request.DefaultExtension) && !Path.HasExtension(name))
                        name += _request.DefaultExtension.StartsWith('.')
                            ? _request.DefaultExtension : "." + _request.DefaultExtension;
                    // Path.Combine keeps a rooted name as it is, so typing an absolute path saves
                    // there instead of in the current folder.
                    Complete(new[] { Path.Combine(_directory, name) });
                    break;
                }
            // Returns the folder being shown, not a selected row.
            case FileDialogMode.PickFolder:
                Complete(new[] { _directory });
                break;
            default: {
                    IReadOnlyList<FileEntry> selected = _table.SelectedRows;
                    // A selection of exactly one folder is opened instead of returned.
                    if (selected is
                    [
                        { IsDirectory: true }
                    ]) {
                        // A single chosn directory is navigated not returned as the chosen file
                        Navigate(selected[0].Path);
                        return;
                    }

                    // With several rows selected, folders are dropped and only the file paths are
                    // returned.
                    string[] picked = selected.Where(e => !e.IsDirectory).Select(e => e.Path).ToArray();

                    // Panel flow: type a name and/or an absolute path and accept
                    if (picked.Length == 0) {
                        string typed = _nameField.Text.Trim();
                        if (typed.Length == 0)
                            return;
                        // Typed text is resolved against the current folder unless it is rooted. A
                        // folder is opened; anything else is returned as resolved, whether or not
                        // a file exists there.
                        string resolved = Path.IsPathRooted(typed) ? typed : Path.Combine(_directory, typed);
                        if (System.IO.Directory.Exists(resolved)) {
                            Navigate(resolved);
                            return;
                        }
                        picked = new[] { resolved };
                    }
                    Complete(picked);
                    break;
                }
        }
    }

    /// <summary>
    /// Cancelling resolves with an empty array.
    /// </summary>
    void Cancel() => Complete(Array.Empty<string>());

    /// <summary>
    /// Only the first call counts. The flag is set before Close so that OnClose sees a finished
    /// dialog and does not resolve with an empty result first.
    /// </summary>
    void Complete(string[] paths) {
        if (_completed)
            return;
        _completed = true;
        Close();
        _completion.TrySetResult(paths);
    }

    /// <summary>
    /// Covers closes that bypass Complete, resolving them with no paths.
    /// </summary>
    public override void OnClose(ShadowContext context) {
        base.OnClose(context);
        // A dialog dismissed some other way still resolves, with no paths
        if (!_completed)
            _completion.TrySetResult(Array.Empty<string>());
    }

    /// <summary>
    /// Keyboard keys: command+L edits the address, Escape cancels and Backspace goes to the parent folder
    /// </summary>
    public override bool RouteInput(ShadowContext context) {
        // Checked in order: command+L, then Escape, then Backspace. Each consumes its key so it is
        // not handled again; anything else goes to the base routing.
        InputState input = context.Input;
        if (input.KeyPressed(ShadowKey.L) && input.CommandModifier) {
            input.Consume(ShadowKey.L);
            BeginEditAddress();
            return true;
        }

        if (input.KeyPressed(ShadowKey.Escape)) {
            input.Consume(ShadowKey.Escape);
            // The first Escape leaves address editing, and only a second one cancels the dialog.
            if (IsEditingAddress)
                CancelEditAddress();
            else
                Cancel();
            return true;
        }

        // Backspace is left to text boxes while they have focus, so deleting characters does not
        // change the folder.
        if (input.KeyPressed(ShadowKey.Backspace) && context.Focused is not TextBox) {
            input.Consume(ShadowKey.Backspace);
            GoUp();
            return true;
        }
        return base.RouteInput(context);
    }

    // No scrim click-to-cancel: losing a typed name or the selection by a stray click is bad. Escape or the
    // Cancel button cancel it.
    protected override bool CloseOnScrimClick => false;

    /// <summary>
    /// Compares names with digit runs taken as numbers: "file2" sorts before "file10" because,
    /// after leading zeros are stripped, "2" has fewer digits than "10". Runs of equal length
    /// compare digit by digit, other characters compare lowercased, and null sorts first.
    /// </summary>
    sealed class NaturalComparer : IComparer<string?> {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? a, string? b) {
            if (a is null)
                return b is null ? 0 : -1;
            if (b is null)
                return 1;

            int ia = 0;
            int ib = 0;
            while (ia < a.Length && ib < b.Length) {
                if (char.IsDigit(a[ia]) && char.IsDigit(b[ib])) {
                    int startA = ia;
                    int startB = ib;
                    while (ia < a.Length && char.IsDigit(a[ia]))
                        ia++;
                    while (ib < b.Length && char.IsDigit(b[ib]))
                        ib++;
                    // Leading zeros are dropped, so "007" and "7" compare equal and scanning
                    // continues after them.
                    ReadOnlySpan<char> numberA = a.AsSpan(startA, ia - startA).TrimStart('0');
                    ReadOnlySpan<char> numberB = b.AsSpan(startB, ib - startB).TrimStart('0');
                    if (numberA.Length != numberB.Length)
                        return numberA.Length - numberB.Length;
                    int byValue = numberA.SequenceCompareTo(numberB);
                    if (byValue != 0)
                        return byValue;
                } else {
                    int byCharacter = char.ToLowerInvariant(a[ia]).CompareTo(char.ToLowerInvariant(b[ib]));
                    if (byCharacter != 0)
                        return byCharacter;
                    ia++;
                    ib++;
                }
            }
            // When one name runs out first, the one with fewer characters left sorts first: "a"
            // before "ab". Names that differ only in leading zeros return 0.
            return (a.Length - ia) - (b.Length - ib);
        }
    }
    
    /// <summary>
    /// The clickable breadcrumb of <see cref="FileDialog"/>. Editable path or navigatable breadcrum segments.
    /// </summary>
    sealed class PathBar : Widget {
        /// <summary>
        /// Each segment pairs its label with the full path it opens. _rects holds the rectangle of
        /// each segment that fit in the last draw, and hit-testing uses it.
        /// </summary>
        readonly List<(string Label, string Path)> _segments = new();
        readonly List<RectF> _rects = new();
        /// <summary>
        /// Index of the segment under the pointer, or -1 for none.
        /// </summary>
        int _hover = -1;

        /// Raised with the path of a clicked segment
        public event Action<string>? SegmentActivated;
        public event Action? EditRequested;   // Raised when the user asks to type the path directly

        public override bool IsInteractive => true;
        public override bool IsFocusable => true;
        public override CursorSpec CursorAt(Vector2 point) => CursorKind.Hand;

        /// <summary>
        /// Returns a fresh copy of the labels on each read.
        /// </summary>
        public IReadOnlyList<string> Segments => new List<string>(_segments.Select(s => s.Label));

        /// <summary>
        /// Splits the path into a root segment and one segment per folder, each carrying the
        /// combined path up to it. On Unix "/home/user" gives "/", then "home" for "/home" and
        /// "user" for "/home/user"; on Windows "C:\Users" gives "C:" for "C:\" and "Users". The
        /// root keeps its separator only when trimming would leave nothing.
        /// </summary>
        public void SetPath(string full) {
            _segments.Clear();
            if (!string.IsNullOrEmpty(full)) {
                string root = Path.GetPathRoot(full) ?? string.Empty;
                if (root.Length > 0)
                    _segments.Add((root.TrimEnd(Path.DirectorySeparatorChar) is { Length: > 0 } trimmed
                        ? trimmed : root, root));
                string rest = full[root.Length..];
                string built = root;
                // Splitting on both separators and skipping empty parts tolerates doubled or mixed
                // separators.
                foreach (string part in rest.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) {
                    if (part.Length == 0)
                        continue;
                    built = Path.Combine(built, part);
                    _segments.Add((part, built));
                }
            }
            InvalidateVisual();
            InvalidateMeasure();
        }

        /// <summary>
        /// Takes all the available width; without a bound it falls back to the scaled type-filter
        /// width. The height is one control height.
        /// </summary>
        protected override SizeF MeasureCore(SizeF available) => new(
            float.IsFinite(available.Width) ? available.Width : TypeFilterWidthUnits * Metrics.Scale,
            Metrics.ControlHeight);

        /// <summary>
        /// Draws the segments left to right with chevrons between them and records each rectangle.
        /// The last segment, the current folder, uses the full text color and the others are muted.
        /// </summary>
        protected override void DrawCore(ShadowPainter painter) {
            Palette c = painter.Colors;
            Metrics m = painter.Metrics;
            RectF content = ContentBounds;

            painter.FillRoundRect(content, new CornerRadius(m.RadiusSmall), c.SurfaceSunken);
            if (IsFocused)
                painter.DrawFocusRing(content, new CornerRadius(m.RadiusSmall));

            Font font = painter.Fonts.Get(TextScale.Body);
            float pad = m.GapSmall;
            float pill = MathF.Round(2f * m.Scale);
            float x = content.Left + pad;
            _rects.Clear();
            for (int i = 0; i < _segments.Count; i++) {
                string label = _segments[i].Label;
                float width = painter.MeasureText(label, font) + pad * 2f;
                RectF rect = RectF.FromXYWH(x, content.Top + pill, width, content.Height - pill * 2f);
                // Drawing stops at the first segment that would overflow, so the deepest folders
                // are the ones left out, and they cannot be clicked because no rectangle is stored
                // for them.
                if (rect.Right > content.Right - pad)
                    break; // this is the case where the path is too long to fit in the bar

                _rects.Add(rect);
                if (i == _hover)
                    painter.FillRoundRect(rect, new CornerRadius(m.RadiusSmall), c.Hover);
                painter.DrawText(label, rect, font,
                    i == _segments.Count - 1 ? c.Text : c.TextMuted, HorizontalAlignment.Center,
                    VerticalAlignment.Middle);
                x = rect.Right;

                if (i < _segments.Count - 1) {
                    RectF chevron = RectF.FromXYWH(x, content.MidY - m.IconSize * 0.375f,
                        m.IconSize * 0.75f, m.IconSize * 0.75f);
                    painter.DrawIcon(Icon.ChevronRight, chevron, c.TextFaint);
                    x = chevron.Right;
                }
            }

            // The trailing hint says the bar is editable. It disappears when there is no room
            if (x < content.Right - 90f * m.Scale)
                painter.DrawText(Strings["shadow.file.addressHint"],
                    RectF.FromLTRB(x + pad, content.Top, content.Right - pad, content.Bottom),
                    painter.Fonts.Get(TextScale.Caption), c.TextFaint, HorizontalAlignment.Right,
                    VerticalAlignment.Middle);
        }

        /// <summary>
        /// Repaints only when the hovered segment changes.
        /// </summary>
        public override void OnPointerMove(Vector2 point, ShadowContext context) {
            int hover = SegmentAt(point);
            if (hover == _hover)
                return;
            _hover = hover;
            InvalidateVisual();
        }

        public override void OnPointerLeave(ShadowContext context) {
            if (_hover < 0)
                return;
            _hover = -1;
            InvalidateVisual();
        }

        /// <summary>
        /// Only the left button acts. A click on a segment navigates there, and a click anywhere
        /// else on the bar, chevrons and hint included, switches to typing.
        /// </summary>
        public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context) {
            if (button != PointerButton.Left)
                return;
            int segment = SegmentAt(point);
            if (segment >= 0)
                SegmentActivated?.Invoke(_segments[segment].Path);
            else
                EditRequested?.Invoke();
        }

        /// <summary>
        /// Enter, Space or F4 on the focused bar open the address field.
        /// </summary>
        public override void OnKeyDown(KeyStroke key, ShadowContext context) {
            if (key.Key is not (ShadowKey.Enter or ShadowKey.Space or ShadowKey.F4))
                return;
            context.Input.Consume(key.Key);
            EditRequested?.Invoke();
        }

        /// <summary>
        /// A linear scan over the drawn rectangles; before the first draw nothing is hit.
        /// </summary>
        int SegmentAt(Vector2 point) {
            for (int i = 0; i < _rects.Count; i++)
                if (_rects[i].Contains(point))
                    return i;
            return -1;
        }
    }
}
