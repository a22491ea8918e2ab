namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The kind of a control as a screen reader sees it: the role of the platform's
/// accessibility tree.
///
/// The roles mirror the ARIA roles the web renderer writes, so a blind reader's description
/// of a document agrees with what a sighted one sees.
///
/// One role change: a switch measures as a checkbox under ARIA, but a screen reader announces a
/// checkbox and a switch differently, and a switch is not checked — it is on or off. So the
/// switch keeps its own role and the backend hands UIA <c>ToggleToggleState</c>, which speaks
/// "on"/"off" instead of "checked"/"not checked".
/// </summary>
public enum AccessibleRole
{
    /// <summary>
    /// None is the zero value, so a control that sets no role reports None.
    /// </summary>
    None,

    // Structure.
    Window,
    Dialog,
    Group,
    Label,
    Heading,
    Link,
    Image,
    Icon,
    Separator,

    // Controls.
    Button,
    SplitButton,
    ToggleButton,
    CheckBox,
    RadioButton,
    /// <summary>
    /// Switch stays separate from CheckBox so that it is announced as on or off rather than
    /// checked.
    /// </summary>
    Switch,
    ComboBox,
    TextBox,
    PasswordBox,
    SearchBox,
    SpinBox,
    Slider,
    ProgressBar,
    BusyIndicator,

    // Containers and collections.
    ScrollView,
    List,
    ListItem,
    Tree,
    TreeItem,
    Table,
    Row,
    Cell,
    ColumnHeader,
    TabList,
    Tab,
    MenuBar,
    Menu,
    MenuItem,
    ToolBar,
    StatusBar,

    // Media.
    Gallery,
    GalleryItem,
    ColorSwatch,
    ColorPicker,
    Calendar,
    Chart,
    Canvas,
    Document,

    // Alerts.
    Tooltip,
    Toast,
}
