using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// One frame's worth of input, published to buttons as the single source.
    /// </summary>
    public sealed class InputState
    {
        /// <summary>
        /// The button arrays are indexed by PointerButton values 0–4; values outside this range are
        /// ignored wherever they are used.
        /// </summary>
        private const int ButtonCount = 5;

        private readonly bool[] _down = new bool[ButtonCount];
        private readonly bool[] _pressedEdge = new bool[ButtonCount];
        private readonly bool[] _releasedEdge = new bool[ButtonCount];
        private readonly HashSet<ShadowKey> _keysDown = new();
        private readonly List<KeyStroke> _pressed = new();
        private readonly List<KeyStroke> _released = new();
        private readonly StringBuilder _text = new();
        private readonly List<string> _droppedFiles = new();
        private readonly List<string> _dragOverFiles = new();
        private readonly HashSet<ShadowKey> _consumedKeys = new();
        private readonly List<TouchContact> _touches = new();
        private readonly List<PointerContact> _contactsView = new();
        private readonly List<int> _resumeOffer = new();
        
        internal float LayoutScale { get; set; } = 1f;
        
        private readonly List<Vector2> _pendingTrail = new();
        private readonly List<StylusState?> _pendingTrailStylus = new();
        private Vector2[] _trail = Array.Empty<Vector2>();
        private StylusState?[] _trailStylus = Array.Empty<StylusState?>();
        private int _trailCount;
        private const int MaxTrailSamples = 512;
        private Vector2 _pendingDropPosition;
        private float _pendingScrollX;
        private float _pendingScrollY;
        private double _lastClickTime = double.NegativeInfinity;
        private Vector2 _lastClickPosition;
        private int _clickRun;
        private float _scrollX;
        private float _scrollY;
        private const float DefaultGamepadDeadzone = 0.15f;
        public const int MaxGamepads = 8;
        private readonly GamepadState[] _gamepads;
        private bool _gamepadActivity;
        private bool _consumedText;
        private bool _consumedPointer;
        private bool _consumedScroll;
        private bool _consumedDrop;
        private bool _keyboardCaptured;
        private bool _consumedPreedit;
        private bool _preeditPending;
        private string _preeditText;
        private int? _preeditCursorPosition;
        private bool _compositionCommitted;
        private bool _dragOverChanged;
        private Vector2 _dragOverPosition;
        private bool _dragOverActive;
        private Vector2 _pendingPointer;

        private TouchContact _primary;
        private Chord _chord;
        private WaitingPress _waiting;
        private int _mouseButtons;
        private const double WindowSlack = 1e-06;
        private bool _handoverRelease;
        private bool _cancelledEdge;
        private bool _touchExitPending;
        private bool _pendingPointerIsTouch;
        private bool _twoFingerTapEdge;
        private Vector2 _twoFingerTapPosition;
        private bool _tapConfirmedEdge;
        private Vector2 _tapConfirmedPosition;
        private bool _confirmPending;
        private double _confirmDeadline;
        private Vector2 _confirmPosition;
        private bool _consumedGesture;
        private int _pendingContactId;
        private bool _resumedPress;
        public bool WindowFocused { get; private set; } = true;

        /// <summary>
        /// Whether the pointer is over the window. A touch pointer counts as inside while its contact is held and leaves a frame after it lifts.
        /// </summary>
        public bool PointerInside { get; private set; } = true;

        /// <summary>This pointer press's consecutive-click count, capped at three; resets after a pause or when the press lands away from the last click.</summary>
        public int ClickCount { get; private set; } = 1;

        /// <summary>
        /// The gesture thresholds — multi-click timing and radius, touch slop and the tap windows. Touch distances are scaled by <see cref="LayoutScale"/>.
        /// </summary>
        public GestureSettings Gestures { get; } = new();

        /// <summary>The shape the host should show; reset to the arrow every frame.</summary>
        public CursorSpec DesiredCursor { get; private set; } = CursorSpec.Arrow;

        private float _gamepadDeadzone = DefaultGamepadDeadzone;

        public InputState()
        {
            _gamepads = new GamepadState[MaxGamepads];
            for (var i = 0; i < MaxGamepads; i++)
                _gamepads[i] = new GamepadState { Deadzone = _gamepadDeadzone };
        }

        /// <summary>Seconds since the previous frame.</summary>
        public float DeltaTime { get; internal set; }

        /// <summary>Seconds since the host began.</summary>
        public double Time { get; internal set; }

        /// <summary>The drawing surface's size, in drawing units.</summary>
        public Vector2 SurfaceSize { get; internal set; }

        /// <summary>Whether a close was requested.</summary>
        public bool CloseRequested { get; internal set; }

        /// <summary>The pointer's position, in drawing units.</summary>
        public Vector2 PointerPosition { get; private set; }

        /// <summary>The pointer's position at the start of the frame.</summary>
        public Vector2 PointerPrevious { get; private set; }

        /// <summary>How far the pointer moved this frame.</summary>
        public Vector2 PointerDelta => PointerPosition - PointerPrevious;

        /// <summary>The positions recorded since the previous frame, oldest first. Engines that want every position read this rather than only the end.</summary>
        public ReadOnlySpan<Vector2> PointerTrail => _trail.AsSpan(0, _trailCount);

        /// <summary>
        /// The stylus behind each trail sample, parallel to <see cref="PointerTrail"/>; null where the pointer wasn't one.
        /// </summary>
        public ReadOnlySpan<StylusState?> PointerTrailStylus => _trailStylus.AsSpan(0, _trailCount);

        /// <summary>The stylus behind the pointer this frame, or null when the pointer wasn't one.</summary>
        public StylusState? Stylus { get; private set; }

        /// <summary>
        /// The touch contacts currently held: the pointer's contact first, then the others in the order they landed.
        /// </summary>
        public IReadOnlyList<PointerContact> Contacts => _contactsView;

        /// <summary>The pointer contact this frame's pointer is carried by, or 0 for a mouse.</summary>
        public int PointerContactId { get; private set; }

        /// <summary>True while the pointer is a held contact handed back after an interruption; it starts at the contact's position with no motion.</summary>
        public bool PointerIsResumed => _resumedPress;

        /// <summary>Finds the contact with the given id among <see cref="Contacts"/>; the pointer is the one with <see cref="PointerContactId"/>.</summary>
        public bool TryGetContact(int id, out PointerContact contact)
        {
            for (var i = 0; i < _contactsView.Count; i++)
            {
                if (_contactsView[i].Id == id)
                {
                    contact = _contactsView[i];
                    return true;
                }
            }
            contact = default;
            return false;
        }

        /// <summary>
        /// True on a frame where the pointer's press ended without completing — focus left, the platform cancelled it, or another contact interrupted it. Release consumers treat it as no action.
        /// </summary>
        public bool PointerWasCancelled => _cancelledEdge;

        /// <summary>True when the pointer belongs to a touch contact rather than a mouse.</summary>
        public bool PointerIsTouch { get; private set; }

        /// <summary>True on the frame two contacts that landed together lifted as a tap; hidden after <see cref="ConsumeGesture"/>.</summary>
        public bool TwoFingerTapped => _twoFingerTapEdge && !_consumedGesture;

        /// <summary>The pair's centroid on the <see cref="TwoFingerTapped"/> frame.</summary>
        public Vector2 TwoFingerTapPosition => _twoFingerTapPosition;

        /// <summary>
        /// True on the frame a single touch tap's multi-tap window ran out without a further tap, when
        /// <see cref="Gestures"/> ask for confirmed taps; hidden after <see cref="ConsumeGesture"/>.
        /// </summary>
        public bool TapConfirmed => _tapConfirmedEdge && !_consumedGesture;

        /// <summary>The confirmed tap's position, for buttons whose action is placed by a point.</summary>
        public Vector2 TapConfirmedPosition => _tapConfirmedPosition;

        /// <summary>
        /// Hides this frame's <see cref="TwoFingerTapped"/> and <see cref="TapConfirmed"/> from later readers,
        /// so one gesture doesn't fire through two buttons at once.
        /// </summary>
        public void ConsumeGesture() => _consumedGesture = true;

        /// <summary>The modifiers held this frame.</summary>
        public KeyModifiers Modifiers { get; private set; }

        /// <summary>Whether shift is held.</summary>
        public bool Shift => (Modifiers & KeyModifiers.Shift) != 0;

        /// <summary>Whether control is held.</summary>
        public bool Control => (Modifiers & KeyModifiers.Control) != 0;

        /// <summary>Whether alt is held.</summary>
        public bool Alt => (Modifiers & KeyModifiers.Alt) != 0;

        /// <summary>Whether the platform super key is held.</summary>
        public bool Super => (Modifiers & KeyModifiers.Super) != 0;

        /// <summary>
        /// Whether the platform's command modifier is held — command on macOS, control elsewhere.
        /// </summary>
        public bool CommandModifier => Platform.UsesCommandKey ? Super : Control;

        /// <summary>
        /// Vertical scroll this frame, in wheel notches; zero once consumed.
        /// </summary>
        public float ScrollDelta => _consumedScroll ? 0 : _scrollY;

        /// <summary>The horizontal counterpart of <see cref="ScrollDelta"/>.</summary>
        public float ScrollDeltaHorizontal => _consumedScroll ? 0 : _scrollX;

        /// <summary>True when either component registered this frame.</summary>
        public bool HasScroll => !_consumedScroll && (_scrollY != 0 || _scrollX != 0);

        /// <summary>Text typed this frame.</summary>
        public string Text => _consumedText || _keyboardCaptured ? string.Empty : _text.ToString();

        /// <summary>
        /// Text typed this frame, ignoring consumption and keyboard capture.
        /// </summary>
        public string RawText => _text.ToString();

        /// <summary>True when text was typed this frame.</summary>
        public bool HasText => !_consumedText && !_keyboardCaptured && _text.Length > 0;

        /// <summary>
        /// True while a composition was set this frame and not consumed.
        /// </summary>
        public bool HasPreedit => _preeditPending && !_consumedPreedit;

        /// <summary>
        /// The in-progress composition text.
        /// </summary>
        public string PreeditText => _preeditText;

        /// <summary>
        /// The composition's caret within <see cref="PreeditText"/>, or null.
        /// </summary>
        public int? PreeditCursorPosition => _preeditCursorPosition;

        /// <summary>
        /// True on the single frame a composition committed; its text also arrived through <see cref="Text"/>.
        /// </summary>
        public bool CompositionCommitted => _compositionCommitted;

        /// <summary>Keys pressed this frame.</summary>
        public IReadOnlyList<KeyStroke> KeyStrokes => _pressed;

        /// <summary>
        /// Keys released this frame.
        /// </summary>
        public IReadOnlyList<KeyStroke> ReleasedStrokes => _released;

        /// <summary>
        /// File paths dropped this frame, ordered as the host reported them.
        /// </summary>
        public IReadOnlyList<string> DroppedFiles => _droppedFiles;

        /// <summary>The drop's position, in drawing units — every path in one gesture shares it.</summary>
        public Vector2 DropPosition => _pendingDropPosition;

        /// <summary>
        /// True once <see cref="ConsumeDroppedFiles"/> was called this frame.
        /// </summary>
        public bool DroppedFilesHandled => _consumedDrop;

        /// <summary>
        /// File paths riding the drag now in progress, ordered as reported — empty when none is.
        /// </summary>
        public IReadOnlyList<string> DragOverFiles => _dragOverFiles;

        /// <summary>Where the drag above currently hovers, in drawing units; meaningful only while the drag lasts.</summary>
        public Vector2 DragOverPosition => _dragOverPosition;

        /// <summary>
        /// True while a file drag hovers; false once it has left or dropped.
        /// </summary>
        public bool IsFileDragOver => _dragOverActive;

        /// <summary>Whether the pointer button is held.</summary>
        public bool PointerDown(PointerButton button = PointerButton.Left) => !_consumedPointer && _down[(int)button];

        /// <summary>Whether the pointer button landed this frame.</summary>
        public bool PointerPressed(PointerButton button = PointerButton.Left) => !_consumedPointer && _pressedEdge[(int)button];

        /// <summary>
        /// Whether the pointer button lifted this frame.
        /// </summary>
        public bool PointerReleased(PointerButton button = PointerButton.Left) => !_consumedPointer && _releasedEdge[(int)button];

        /// <summary>
        /// Whether the pointer button is held, ignoring input consumed by overlay surfaces.
        /// </summary>
        public bool PointerDownRaw(PointerButton button = PointerButton.Left) => _down[(int)button];

        /// <summary>
        /// Whether the pointer button lifted this frame, ignoring input consumed by surfaces.
        /// </summary>
        public bool PointerReleasedRaw(PointerButton button = PointerButton.Left) => _releasedEdge[(int)button];

        /// <summary>
        /// Whether any pointer button is held, ignoring input consumed by overlay surfaces.
        /// </summary>
        public bool AnyPointerDown()
        {
            for (var i = 0; i < ButtonCount; i++)
                if (_down[i]) return true;
            return false;
        }

        /// <summary>Whether the key is held.</summary>
        public bool KeyDown(ShadowKey key) => !IsConsumed(key) && _keysDown.Contains(key);

        /// <summary>
        /// Whether the key is held, ignoring keyboard capture.
        /// </summary>
        public bool KeyDownRaw(ShadowKey key) => _keysDown.Contains(key);

        /// <summary>Whether a keystroke of the key arrived this frame.</summary>
        public bool KeyPressed(ShadowKey key)
        {
            if (IsConsumed(key)) return false;
            for (var i = 0; i < _pressed.Count; i++)
                if (_pressed[i].Key == key) return true;
            return false;
        }

        /// <summary>
        /// Whether the key lifted this frame, ignoring any consumption or capture on it.
        /// </summary>
        public bool KeyReleased(ShadowKey key)
        {
            for (var i = 0; i < _released.Count; i++)
                if (_released[i].Key == key) return true;
            return false;
        }

        /// <summary>A command shortcut: the key pressed with the platform's command modifier and the given shift state.</summary>
        public bool Shortcut(ShadowKey key, bool shift = false)
        {
            if (IsConsumed(key) || !CommandModifier) return false;
            for (var i = 0; i < _pressed.Count; i++)
                if (_pressed[i].Key == key && _pressed[i].Shift == shift) return true;
            return false;
        }

        /// <summary>
        /// Stick travel inside this radius reads as centred. Gamepads drift by different amounts, so
        /// this is adjustable for applications.
        /// </summary>
        public float GamepadDeadzone
        {
            get => _gamepadDeadzone;
            set
            {
                // The deadzone is clamped to between 0 and 0.9 and copied to every pad slot,
                // including disconnected ones.
                _gamepadDeadzone = Math.Clamp(value, 0f, 0.9f);
                for (var i = 0; i < _gamepads.Length; i++)
                    _gamepads[i].Deadzone = _gamepadDeadzone;
            }
        }

        /// <summary>One gamepad's published state; slots beyond the platform's reports read disconnected.</summary>
        public GamepadState Gamepad(int index) => unchecked((uint)index >= (uint)MaxGamepads) ? GamepadState.Disconnected : _gamepads[index];

        /// <summary>Whether any gamepad is connected.</summary>
        public bool AnyGamepadConnected()
        {
            for (var i = 0; i < _gamepads.Length; i++)
                if (_gamepads[i].Connected) return true;
            return false;
        }

        /// <summary>How many gamepads are connected.</summary>
        public int ConnectedGamepadCount
        {
            get
            {
                var count = 0;
                for (var i = 0; i < _gamepads.Length; i++)
                    if (_gamepads[i].Connected) count++;
                return count;
            }
        }

        /// <summary>
        /// Marks the key as handled, hiding its strokes and held state from the rest of the frame.
        /// </summary>
        public void Consume(ShadowKey key) => _consumedKeys.Add(key);

        /// <summary>
        /// Marks the entire keyboard handled this frame — held keys, strokes and text read as empty.
        /// </summary>
        public void ConsumeKeyboard()
        {
            _keyboardCaptured = true;
            _consumedText = true;
        }

        /// <summary>
        /// Marks this frame's typed text as handled.
        /// </summary>
        public void ConsumeText() => _consumedText = true;

        /// <summary>
        /// Marks this frame's composition as handled, so <see cref="HasPreedit"/> reads false.
        /// </summary>
        public void ConsumePreedit() => _consumedPreedit = true;

        /// <summary>
        /// Marks this frame's pointer events handled, so pointer buttons read as unpressed until the
        /// next frame begins.
        /// </summary>
        public void ConsumePointer() => _consumedPointer = true;

        /// <summary>
        /// Marks this frame's scroll input handled, reading as no scroll until the next frame begins.
        /// </summary>
        public void ConsumeScroll() => _consumedScroll = true;

        /// <summary>
        /// Marks this frame's dropped files handled; see <see cref="DroppedFilesHandled"/>.
        /// </summary>
        public void ConsumeDroppedFiles() => _consumedDrop = true;

        /// <summary>
        /// Whether the key was handled this frame or the keyboard was captured.
        /// </summary>
        public bool IsConsumed(ShadowKey key) => _keyboardCaptured || _consumedKeys.Contains(key);
        public bool PointerConsumed => _consumedPointer;

        /// <summary>
        /// Whether the keyboard was captured this frame, ignoring per-key consumption.
        /// </summary>
        public bool KeyboardCaptured => _keyboardCaptured;

        /// <summary>Declares the shape the cursor should show; the last request of the frame wins.</summary>
        public void RequestCursor(CursorSpec cursor) => DesiredCursor = cursor;

        private void RecordTrailSample(Vector2 position, StylusState? stylus)
        {
            // The trail keeps at most 512 pending samples and drops the oldest when full, so a
            // long stall keeps the most recent motion.
            if (_pendingTrail.Count >= MaxTrailSamples)
            {
                _pendingTrail.RemoveAt(0);
                _pendingTrailStylus.RemoveAt(0);
            }
            _pendingTrail.Add(position);
            _pendingTrailStylus.Add(stylus);
        }

        private void PublishTrail()
        {
            _trailCount = _pendingTrail.Count;
            if (_trailCount > 0)
            {
                // The buffers only grow, with a minimum of 64, and are reused between frames.
                // Trail samples and stylus entries are always copied together, so the two spans
                // stay parallel.
                if (_trail.Length < _trailCount)
                {
                    _trail = new Vector2[Math.Max(_trailCount, 64)];
                    _trailStylus = new StylusState?[_trail.Length];
                }
                _pendingTrail.CopyTo(_trail);
                _pendingTrailStylus.CopyTo(_trailStylus);
                _pendingTrail.Clear();
                _pendingTrailStylus.Clear();
            }
        }

        internal void Apply(InputEvent e)
        {
            switch (e)
            {
                case InputEvent.PointerMoved move:
                    // Moves from a contact (positive id) update that contact only. Mouse moves
                    // take the pointer only while a mouse button is held or no touch owns it, so
                    // hover from a mouse cannot pull the pointer away from a finger.
                    if (move.PointerId > 0) MoveContact(move);
                    else if (_mouseButtons != 0 || !TouchHoldsPointer())
                    {
                        _pendingPointer = move.Position;
                        RecordTrailSample(move.Position, move.Stylus);
                        Modifiers = move.Modifiers;
                        Stylus = move.Stylus;
                        PointerInside = true;
                        _pendingPointerIsTouch = false;
                        _pendingContactId = 0;
                        _touchExitPending = false;
                    }
                    break;
                case InputEvent.PointerPressed press:
                    if (press.PointerId > 0) LandContact(press);
                    else PressMouse(press);
                    break;
                case InputEvent.PointerReleased release:
                    if (release.PointerId > 0) LiftContact(release);
                    else ReleaseMouse(release);
                    break;
                case InputEvent.PointerCancelled cancelled:
                    if (cancelled.PointerId > 0) CancelContact(cancelled.PointerId);
                    else CancelMouse();
                    break;
                case InputEvent.PointerExited:
                    PointerInside = false;
                    break;
                case InputEvent.Scrolled scroll:
                    // While a touch is primary, scrolling leaves the pointer where the finger is.
                    if (_primary == null) _pendingPointer = scroll.Position;
                    Modifiers = scroll.Modifiers;
                    _pendingScrollX += scroll.DeltaX;
                    _pendingScrollY += scroll.DeltaY;
                    break;
                case InputEvent.KeyPressed press:
                    // Unknown keys are dropped, so they never appear in the held set or in
                    // strokes.
                    if (press.Key == ShadowKey.Unknown) break;
                    Modifiers = press.Modifiers;
                    _keysDown.Add(press.Key);
                    // Lock keys are removed from the stroke's modifiers, so shortcut comparisons
                    // are not affected by caps or num lock.
                    _pressed.Add(new KeyStroke(press.Key, LockKeys.Without(press.Modifiers), press.IsRepeat));
                    break;
                case InputEvent.KeyReleased release:
                    if (release.Key == ShadowKey.Unknown) break;
                    Modifiers = release.Modifiers;
                    _keysDown.Remove(release.Key);
                    _released.Add(new KeyStroke(release.Key, LockKeys.Without(release.Modifiers), false));
                    break;
                case InputEvent.TextEntered entered:
                    AppendTyped(entered.Text);
                    break;
                case InputEvent.PreeditSet preedit:
                    _preeditPending = true;
                    _preeditText = preedit.Text;
                    _preeditCursorPosition = preedit.CursorPosition;
                    break;
                case InputEvent.CompositionCommitted committed:
                    _compositionCommitted = true;
                    AppendTyped(committed.Text);
                    break;
                case InputEvent.WindowFocusChanged focus:
                    WindowFocused = focus.Focused;
                    if (focus.Focused) break;
                    // Nothing may stay held across a frame the window couldn't hear: releasing is what keeps
                    // the two-frame click edge, where a bare reset would lose the press frame for the whole
                    // of a hold begun at the focus boundary.
                    EndAllTouch();
                    ReleaseEverything();
                    break;
                case InputEvent.CloseRequested:
                    CloseRequested = true;
                    break;
                case InputEvent.FilesDropped dropped:
                    _pendingPointer = dropped.Position;
                    _pendingDropPosition = dropped.Position;
                    _droppedFiles.AddRange(dropped.Paths);
                    ClearDragOver();
                    break;
                case InputEvent.FilesDragOver dragOver:
                    _dragOverFiles.Clear();
                    _dragOverFiles.AddRange(dragOver.Paths);
                    _dragOverPosition = dragOver.Position;
                    _dragOverActive = true;
                    _dragOverChanged = true;
                    break;
                case InputEvent.FilesDragLeave:
                    ClearDragOver();
                    break;
                // Connect and disconnect events for out-of-range indices fall through the switch
                // and are ignored.
                case InputEvent.GamepadConnected connected when (uint)connected.Index < (uint)MaxGamepads:
                    _gamepads[connected.Index].Connect(connected.Name, connected.ButtonCount, connected.AxisCount);
                    _gamepadActivity = true;
                    break;
                case InputEvent.GamepadDisconnected disconnected when (uint)disconnected.Index < (uint)MaxGamepads:
                    _gamepads[disconnected.Index].Disconnect();
                    _gamepadActivity = true;
                    break;
                // Button and axis events count only for announced pads, and only when SetButton or
                // SetAxis report a change, so repeated identical values do not register as
                // activity.
                case InputEvent.GamepadButtonPressed pressed when IsAnnounced(pressed.Index) && _gamepads[pressed.Index].SetButton(pressed.Button, true):
                    _gamepadActivity = true;
                    break;
                case InputEvent.GamepadButtonReleased released when IsAnnounced(released.Index) && _gamepads[released.Index].SetButton(released.Button, false):
                    _gamepadActivity = true;
                    break;
                case InputEvent.GamepadAxisMoved moved when IsAnnounced(moved.Index) && _gamepads[moved.Index].SetAxis((int)moved.Axis, moved.Position):
                    _gamepadActivity = true;
                    break;
            }
        }

        private void PressMouse(InputEvent.PointerPressed press)
        {
            // A mouse press while touch owns the pointer cancels the touch and waits one frame, so
            // widgets never see the touch end and the mouse begin on the same frame.
            if (_primary != null || _waiting?.Contact != null)
            {
                if (_primary != null) EndPrimaryAsCancel();
                _waiting = new WaitingPress(null, press);
                return;
            }
            // A left press just after a handover release is also deferred a frame, keeping the
            // release edge and the new press edge on separate frames.
            if (_waiting != null || (_handoverRelease && press.Button == PointerButton.Left))
            {
                _waiting = new WaitingPress(null, press);
                return;
            }
            ApplyMousePress(press);
        }

        private void ApplyMousePress(InputEvent.PointerPressed press)
        {
            _pendingPointer = press.Position;
            Modifiers = press.Modifiers;
            Stylus = press.Stylus;
            PointerInside = true;
            _pendingPointerIsTouch = false;
            _pendingContactId = 0;
            _resumedPress = false;
            _touchExitPending = false;
            SettleConfirmation(press.Position, false);
            if ((uint)press.Button < ButtonCount) _mouseButtons |= 1 << (int)press.Button;
            SetButton(press.Button, true);
        }

        private void ReleaseMouse(InputEvent.PointerReleased release)
        {
            var waiting = _waiting;
            // A release for a deferred press is stored with it, so the press and its release
            // replay in order once the press is applied.
            if (waiting != null && waiting.Contact == null && waiting.MousePress.Button == release.Button)
            {
                waiting.MouseRelease = release;
                return;
            }
            var bit = (uint)release.Button < ButtonCount ? 1 << (int)release.Button : 0;
            // A release for a button this mouse never pressed is ignored while touch holds the
            // pointer, so it cannot clear the touch's left button.
            if ((_mouseButtons & bit) == 0 && _primary != null) return;
            _mouseButtons &= ~bit;
            _pendingPointer = release.Position;
            Modifiers = release.Modifiers;
            Stylus = release.Stylus;
            SetButton(release.Button, false);
        }

        private void CancelMouse()
        {
            var waiting = _waiting;
            if (waiting != null && waiting.Contact == null)
            {
                _waiting = null;
                return;
            }
            if (_mouseButtons == 0) return;
            for (var i = 0; i < ButtonCount; i++)
            {
                if ((_mouseButtons & (1 << i)) != 0 && _down[i])
                {
                    _down[i] = false;
                    _releasedEdge[i] = true;
                }
            }
            _mouseButtons = 0;
            MarkCancelled();
        }

        private bool TouchHoldsPointer() => _primary != null || _waiting?.Contact != null || IsChordOpen(Time);

        private TouchContact FindContact(int id)
        {
            for (var i = 0; i < _touches.Count; i++)
                if (_touches[i].Id == id) return _touches[i];
            return null;
        }

        private float SlopSquared()
        {
            var slop = Gestures.TouchSlop * LayoutScale;
            return slop * slop;
        }

        /// <summary>Whether the two-finger chord is still within its tap window; drops it once the window has passed.</summary>
        private bool IsChordOpen(double now)
        {
            if (_chord == null) return false;
            if (now - _chord.LastLanding <= Gestures.TwoFingerTapSeconds + WindowSlack) return true;
            _chord = null;
            return false;
        }

        private void LandContact(InputEvent.PointerPressed press)
        {
            var now = Time;
            // If the same id lands again, the old contact is cancelled first, so each id appears
            // at most once in _touches.
            if (FindContact(press.PointerId) != null) CancelContact(press.PointerId);
            SettleConfirmation(press.Position, true);
            var contact = new TouchContact(press.PointerId, press.Position, now, press.Stylus, press.Modifiers);
            _touches.Add(contact);
            // A held mouse button or a waiting mouse press keeps the pointer; the contact is only tracked.
            if (_mouseButtons != 0 || (_waiting != null && _waiting.Contact == null)) return;
            // A contact that lands while a chord's tap window is open joins the chord, which
            // spoils it as a two-finger tap.
            if (IsChordOpen(now))
            {
                _chord.Join(contact);
                return;
            }
            var holder = _primary ?? _waiting?.Contact;
            if (holder != null)
            {
                var stagger = Gestures.TwoFingerStaggerSeconds;
                // A second finger within the stagger window of the holder forms a chord instead of
                // a handover. The WindowSlack term absorbs floating-point error when the times
                // fall exactly on the boundary.
                if (stagger > 0 && now - holder.StartTime <= stagger + WindowSlack)
                {
                    FormChord(holder, contact);
                    return;
                }
                HandOver(holder, contact);
                return;
            }
            // Right after a release edge, a new contact waits a frame so its press edge does not
            // share a frame with the release.
            if (_handoverRelease)
            {
                _waiting = new WaitingPress(contact, null);
                return;
            }
            MakePrimary(contact);
        }

        private void FormChord(TouchContact holder, TouchContact contact)
        {
            if (holder == _primary)
            {
                // If the holder's press has not been published yet, it is withdrawn as if it never
                // happened. Otherwise the holder is interrupted and reported as cancelled.
                if (holder.PressUnpublished) WithdrawPrimaryPress();
                else Interrupt(holder);
            }
            else _waiting = null;
            _chord = new Chord(holder, contact);
        }

        private void HandOver(TouchContact holder, TouchContact contact)
        {
            if (holder == _primary)
            {
                // With chords disabled, a still, short, fresh hold ends as a normal release, so a
                // quick tap followed by another finger still clicks.
                if (Gestures.TwoFingerStaggerSeconds <= 0 && !_resumedPress && !holder.MovedPastSlop
                    && Time - holder.StartTime <= Gestures.TapMaxSeconds)
                    ReleasePrimary(holder.Position, holder.Modifiers, holder.Stylus);
                else if (holder.PressUnpublished) WithdrawPrimaryPress();
                else Interrupt(holder);
            }
            // The incoming contact waits a frame, so the holder's release or cancel edge and the
            // new press never share a frame.
            _waiting = new WaitingPress(contact, null);
        }

        private void MakePrimary(TouchContact contact)
        {
            _primary = contact;
            // The contact is marked unpublished until the next BeginFrame, so a chord forming this
            // frame can still take the press back.
            contact.PressUnpublished = true;
            contact.Interrupted = false;
            _resumedPress = false;
            _pendingContactId = contact.Id;
            _pendingPointer = contact.Start;
            Modifiers = contact.Modifiers;
            Stylus = contact.Stylus;
            PointerInside = true;
            _pendingPointerIsTouch = true;
            _touchExitPending = false;
            SettleConfirmation(contact.Start, true);
            SetButton(PointerButton.Left, true, true);
        }

        private void ReleasePrimary(Vector2 position, KeyModifiers modifiers, StylusState? stylus)
        {
            _primary = null;
            _pendingPointer = position;
            Modifiers = modifiers;
            Stylus = stylus;
            SetButton(PointerButton.Left, false);
            _handoverRelease = true;
            _touchExitPending = true;
        }

        private void EndPrimaryAsCancel()
        {
            _primary = null;
            // Only the left button is ended, and only if it is held, so no stray release edge
            // appears.
            if (_down[0])
            {
                _down[0] = false;
                _releasedEdge[0] = true;
            }
            // A resumed press keeps the click run, because the resume never counted as a click of
            // its own.
            MarkCancelled(_resumedPress);
            _touchExitPending = true;
        }

        private void Interrupt(TouchContact holder)
        {
            EndPrimaryAsCancel();
            holder.Interrupted = true;
            // Clearing Offered makes the interrupted contact eligible to be offered the pointer
            // again later.
            holder.Offered = false;
        }

        /// <summary>Takes back a press that was never published, as if it had not landed.</summary>
        private void WithdrawPrimaryPress()
        {
            _primary = null;
            // Both edges and the click run are reset, so widgets see nothing from the withdrawn
            // press.
            _down[0] = false;
            _pressedEdge[0] = false;
            _clickRun = 0;
            _lastClickTime = double.NegativeInfinity;
            // The withdrawn press is the only thing that moved the pointer inside, so the pointer
            // is set back outside.
            PointerInside = false;
        }

        private void MarkCancelled(bool keepClickRun = false)
        {
            _cancelledEdge = true;
            _handoverRelease = true;
            if (keepClickRun) return;
            _clickRun = 0;
            _lastClickTime = double.NegativeInfinity;
        }

        private void MoveContact(InputEvent.PointerMoved move)
        {
            var contact = FindContact(move.PointerId);
            if (contact == null) return;
            contact.Position = move.Position;
            if (move.Stylus.HasValue) contact.Stylus = move.Stylus;
            contact.Modifiers = move.Modifiers;
            // Slop is tracked only one way: once a contact has moved past it, coming back does not
            // restore tap eligibility.
            if (!contact.MovedPastSlop && Vector2.DistanceSquared(contact.Position, contact.Start) > SlopSquared())
                contact.MovedPastSlop = true;
            // Only the primary contact drives the pointer and the trail; other contacts just
            // update their own positions.
            if (contact != _primary) return;
            _pendingPointer = move.Position;
            RecordTrailSample(move.Position, move.Stylus);
            Modifiers = move.Modifiers;
            Stylus = move.Stylus;
            PointerInside = true;
            _pendingPointerIsTouch = true;
        }

        private void LiftContact(InputEvent.PointerReleased release)
        {
            var contact = FindContact(release.PointerId);
            if (contact == null) return;
            var now = Time;
            contact.Position = release.Position;
            if (!contact.MovedPastSlop && Vector2.DistanceSquared(contact.Position, contact.Start) > SlopSquared())
                contact.MovedPastSlop = true;
            _touches.Remove(contact);
            if (contact == _primary)
            {
                // A resumed press began mid-gesture, so its lift is reported as cancelled rather
                // than as a release that could trigger a click.
                if (_resumedPress)
                {
                    _pendingPointer = release.Position;
                    Modifiers = release.Modifiers;
                    EndPrimaryAsCancel();
                    return;
                }
                // A lift counts as a tap only if the contact never left the slop radius and stayed
                // down no longer than TapMaxSeconds. A resumed press was handled above and never
                // becomes a tap.
                var tap = !contact.MovedPastSlop && now - contact.StartTime <= Gestures.TapMaxSeconds;
                ReleasePrimary(release.Position, release.Modifiers, release.Stylus);
                // Confirmation is only armed for a first tap. The deadline is measured from the
                // press time, not the lift, so for example a press at 2.0 s with a 0.4 s click
                // window confirms at 2.4 s.
                if (tap && Gestures.ConfirmTaps && _clickRun == 1)
                {
                    _confirmPending = true;
                    _confirmDeadline = _lastClickTime + Gestures.MultiClickSeconds;
                    _confirmPosition = release.Position;
                }
                return;
            }
            var waiting = _waiting;
            // A waiting contact's lift is recorded and replayed after its press, in
            // ApplyWaitingPress.
            if (waiting != null && waiting.Contact == contact)
            {
                waiting.Lifted = true;
                waiting.ReleasePosition = release.Position;
                return;
            }
            if (IsChordOpen(now) && _chord.Contains(contact))
            {
                // The tap is decided only when the last member lifts. It fires if there were
                // exactly two members, neither spoiled nor moved past slop, and the lift comes
                // inside the window.
                if (!_chord.Lift()) return;
                var chord = _chord;
                _chord = null;
                if (chord.IsTap(now, Gestures.TwoFingerTapSeconds + WindowSlack))
                {
                    _twoFingerTapEdge = true;
                    _twoFingerTapPosition = chord.Centroid;
                }
            }
        }

        private void CancelContact(int id)
        {
            var contact = FindContact(id);
            if (contact == null) return;
            _touches.Remove(contact);
            if (contact == _primary)
            {
                EndPrimaryAsCancel();
                return;
            }
            var waiting = _waiting;
            if (waiting != null && waiting.Contact == contact)
            {
                _waiting = null;
                return;
            }
            if (IsChordOpen(Time) && _chord.Contains(contact))
            {
                // A cancelled member spoils the chord; the chord is dropped once every member has
                // been counted off.
                _chord.Spoiled = true;
                if (_chord.Lift()) _chord = null;
            }
        }

        private void EndAllTouch()
        {
            if (_primary != null) EndPrimaryAsCancel();
            _touches.Clear();
            _chord = null;
            if (_waiting?.Contact != null) _waiting = null;
            // Losing focus drops any waiting confirmation without firing it.
            _confirmPending = false;
            _resumeOffer.Clear();
        }

        /// <summary>Ends every touch, press and held key, reporting any held pointer button as cancelled.</summary>
        internal void CancelEverything()
        {
            EndAllTouch();
            _waiting = null;
            var released = false;
            for (var i = 0; i < ButtonCount; i++)
            {
                if (_down[i])
                {
                    _down[i] = false;
                    _releasedEdge[i] = true;
                    released = true;
                }
            }
            // MarkCancelled runs only if a button was actually held, so an idle cancel leaves the
            // click run intact.
            if (released) MarkCancelled();
            ReleaseEverything();
        }

        private void ApplyWaitingPress()
        {
            var waiting = _waiting;
            _waiting = null;
            if (waiting == null) return;
            var contact = waiting.Contact;
            if (contact != null)
            {
                MakePrimary(contact);
                // A contact that already lifted while waiting is pressed and released within the
                // same deferred frame, so its tap still registers.
                if (waiting.Lifted) ReleasePrimary(waiting.ReleasePosition, contact.Modifiers, contact.Stylus);
                return;
            }
            ApplyMousePress(waiting.MousePress);
            if (waiting.MouseRelease is { } release) ReleaseMouse(release);
        }

        private void PublishContacts()
        {
            _contactsView.Clear();
            if (_primary != null) _contactsView.Add(_primary.Snapshot(true));
            for (var i = 0; i < _touches.Count; i++)
                if (_touches[i] != _primary) _contactsView.Add(_touches[i].Snapshot(false));
        }

        /// <summary>Whether a later frame has work to do even without new events.</summary>
        internal bool HasPendingWork => _waiting != null || _touchExitPending || HandBackDue(true);

        /// <summary>
        /// The hand-back check passes only when nothing holds or waits for the pointer and every
        /// remaining contact was interrupted; at least one of them must still be unoffered. When
        /// checking this frame, it also waits out a frame with handover or left-button edges.
        /// </summary>
        private bool HandBackDue(bool afterThisFrame)
        {
            if (_primary != null || _waiting != null || _mouseButtons != 0) return false;
            if (!afterThisFrame && (_handoverRelease || _pressedEdge[0] || _releasedEdge[0])) return false;
            if (IsChordOpen(Time)) return false;
            var due = false;
            for (var i = 0; i < _touches.Count; i++)
            {
                if (!_touches[i].Interrupted) return false;
                if (!_touches[i].Offered) due = true;
            }
            return due;
        }

        private void OfferHandBack()
        {
            _resumeOffer.Clear();
            if (!HandBackDue(false)) return;
            for (var i = 0; i < _touches.Count; i++)
            {
                var contact = _touches[i];
                if (contact.Interrupted && !contact.Offered)
                {
                    contact.Offered = true;
                    _resumeOffer.Add(contact.Id);
                }
            }
        }

        /// <summary>The interrupted contacts offered this frame for taking the pointer back.</summary>
        internal IReadOnlyList<int> ResumeOffer => _resumeOffer;

        /// <summary>Makes an offered contact the pressed pointer again, starting where it now is.</summary>
        internal bool ResumeContact(int id)
        {
            // The pointer can only be taken back by an id offered this frame, and only while no
            // mouse button, touch or waiting press holds it.
            if (!_resumeOffer.Contains(id) || _primary != null || _waiting != null || _mouseButtons != 0) return false;
            var contact = FindContact(id);
            if (contact == null) return false;
            _resumeOffer.Clear();
            _primary = contact;
            contact.Interrupted = false;
            contact.PressUnpublished = false;
            _resumedPress = true;
            _down[0] = true;
            _pendingPointer = contact.Position;
            // Previous and current positions are set the same, so the resumed press starts with
            // zero delta and no jump.
            PointerPrevious = contact.Position;
            PointerPosition = contact.Position;
            Modifiers = contact.Modifiers;
            Stylus = contact.Stylus;
            PointerInside = true;
            PointerIsTouch = true;
            _pendingPointerIsTouch = true;
            _touchExitPending = false;
            PointerContactId = id;
            _pendingContactId = id;
            PublishContacts();
            return true;
        }

        /// <summary>When an interrupted chord member becomes eligible for hand-back, or null when none waits.</summary>
        internal double? HandBackDeadline
        {
            get
            {
                if (_chord == null) return null;
                for (var i = 0; i < _touches.Count; i++)
                {
                    var contact = _touches[i];
                    if (contact.Interrupted && !contact.Offered && _chord.Contains(contact))
                        return _chord.LastLanding + Gestures.TwoFingerTapSeconds + 2 * WindowSlack;
                }
                return null;
            }
        }

        /// <summary>When the waiting tap confirms, or null when none waits.</summary>
        internal double? ConfirmationDeadline => _confirmPending ? _confirmDeadline : null;

        private void ReleaseEverything()
        {
            _keysDown.Clear();
            for (var i = 0; i < ButtonCount; i++)
            {
                if (_down[i]) _releasedEdge[i] = true;
                _down[i] = false;
            }
            _mouseButtons = 0;
            Modifiers = KeyModifiers.None;
        }

        internal void BeginFrame(float deltaSeconds)
        {
            DeltaTime = deltaSeconds;
            // The order matters: the pointer is published before the chord and confirmation
            // checks, and the click run is read last, after the edges set in the previous
            // EndFrame.
            PointerPrevious = PointerPosition;
            PointerPosition = _pendingPointer;
            PointerIsTouch = _pendingPointerIsTouch;
            PointerContactId = _pendingContactId;
            // After this point, presses landed earlier can no longer be withdrawn; they have
            // become visible.
            for (var i = 0; i < _touches.Count; i++) _touches[i].PressUnpublished = false;
            // This call is made only to drop an expired chord.
            IsChordOpen(Time);
            if (_confirmPending && Time >= _confirmDeadline)
            {
                _confirmPending = false;
                _tapConfirmedEdge = true;
                _tapConfirmedPosition = _confirmPosition;
            }
            _consumedGesture = false;
            PublishContacts();
            OfferHandBack();
            PublishTrail();
            _scrollX = _pendingScrollX;
            _scrollY = _pendingScrollY;
            _pendingScrollX = 0f;
            _pendingScrollY = 0f;
            ClickCount = Math.Max(1, _clickRun);
            _consumedKeys.Clear();
            _consumedText = false;
            _consumedPointer = false;
            _consumedScroll = false;
            _consumedDrop = false;
            _keyboardCaptured = false;
            _consumedPreedit = false;
            DesiredCursor = CursorSpec.Arrow;
        }

        internal void EndFrame()
        {
            Array.Clear(_pressedEdge);
            Array.Clear(_releasedEdge);
            _pressed.Clear();
            _released.Clear();
            _text.Clear();
            _droppedFiles.Clear();
            _preeditPending = false;
            _compositionCommitted = false;
            _dragOverChanged = false;
            for (var i = 0; i < _gamepads.Length; i++) _gamepads[i].EndFrame();
            _gamepadActivity = false;
            _cancelledEdge = false;
            _handoverRelease = false;
            _twoFingerTapEdge = false;
            _tapConfirmedEdge = false;
            _resumeOffer.Clear();
            // The resumed flag lasts for the whole hold and clears on the first frame the left
            // button is up.
            if (!_down[0]) _resumedPress = false;
            if (_touchExitPending)
            {
                // A lifted touch leaves no hover behind; it goes a frame after the release, unless a new contact took the pointer.
                _touchExitPending = false;
                if (_primary == null) PointerInside = false;
            }
            // Deferred presses are applied after this frame's edges are cleared, so they appear at
            // the start of the next frame.
            ApplyWaitingPress();
        }

        internal bool HasActivity()
        {
            if (_pressed.Count > 0 || _released.Count > 0 || _text.Length > 0 || _droppedFiles.Count > 0)
                return true;
            if (_dragOverChanged || _preeditPending) return true;
            if (_cancelledEdge || _twoFingerTapEdge || _tapConfirmedEdge) return true;
            if (_scrollX != 0 || _scrollY != 0) return true;
            if (PointerPosition != PointerPrevious) return true;
            for (var i = 0; i < ButtonCount; i++)
                if (_down[i] || _pressedEdge[i] || _releasedEdge[i]) return true;
            if (_gamepadActivity) return true;
            for (var i = 0; i < _gamepads.Length; i++)
                if (_gamepads[i].AnyButtonDown()) return true;
            return false;
        }

        private bool IsAnnounced(int index) => (uint)index < (uint)MaxGamepads && _gamepads[index].Connected;

        private void AppendTyped(string run)
        {
            // Control characters below space and DEL are dropped, so only printable characters
            // reach Text.
            foreach (var c in run.AsSpan())
                if (c >= ' ' && c != '\x7f') _text.Append(c);
        }

        private void ClearDragOver()
        {
            // Clearing does nothing when no drag is active, so a repeated leave does not mark a
            // change.
            if (!_dragOverActive && _dragOverFiles.Count == 0) return;
            _dragOverFiles.Clear();
            _dragOverActive = false;
            _dragOverChanged = true;
        }

        /// <summary>
        /// Sets both the held state and the edge, so a press and release inside one frame still
        /// show as pressed and released that frame. Indices outside the five tracked buttons are
        /// dropped without effect.
        /// </summary>
        private void SetButton(PointerButton button, bool down, bool touch = false)
        {
            var index = (int)button;
            if (index is < 0 or >= ButtonCount) return;
            _down[index] = down;
            // Frame-held snapshots, so reset chatter and a mid-frame dialog open can't erase a press that
            // happened.
            if (down)
            {
                _pressedEdge[index] = true;
                if (button == PointerButton.Left)
                {
                    // Touch contacts are far larger than the pointer this radius was set against, so they widen
                    // by the same embodied length as every other threshold — taps two contacts apart are two
                    // taps, not one toggled twice.
                    var radius = touch ? Gestures.TouchMultiTapRadius * LayoutScale : Gestures.MultiClickRadius;
                    // Multi-click nearness is tested against the pending pointer, so every caller
                    // must set _pendingPointer before calling SetButton. MakePrimary and
                    // ApplyMousePress both do this first.
                    var near = Vector2.DistanceSquared(_pendingPointer, _lastClickPosition) < radius * radius;
                    // The click run climbs only while presses stay near and come within
                    // MultiClickSeconds, and it is capped at three. For example, four quick clicks
                    // in one spot give runs 1, 2, 3, 3; a pause or a far press restarts at 1.
                    _clickRun = near && Time - _lastClickTime < Gestures.MultiClickSeconds
                        ? Math.Min(3, _clickRun + 1) : 1;
                    _lastClickTime = Time;
                    _lastClickPosition = _pendingPointer;
                }
            }
            else _releasedEdge[index] = true;
        }

        /// <summary>
        /// Runs when a press lands while a tap waits for confirmation: a press that continues the
        /// multi-click drops the confirmation, any other press confirms the waiting tap at once.
        /// </summary>
        private void SettleConfirmation(Vector2 position, bool touch)
        {
            // The pending flag is cleared first, so a waiting tap is settled exactly once, by
            // whichever press lands first.
            if (!_confirmPending) return;
            _confirmPending = false;
            var radius = touch ? Gestures.TouchMultiTapRadius * LayoutScale : Gestures.MultiClickRadius;
            // A press that continues the multi-click (before the deadline, near the last click and
            // within the click window) cancels the confirmation silently. Any other press confirms
            // the earlier tap on this frame.
            if (Time < _confirmDeadline
                && Vector2.DistanceSquared(position, _lastClickPosition) < radius * radius
                && Time - _lastClickTime < Gestures.MultiClickSeconds)
                return;
            _tapConfirmedEdge = true;
            _tapConfirmedPosition = _confirmPosition;
        }

        private sealed class TouchContact
        {
            public TouchContact(int id, Vector2 start, double startTime, StylusState? stylus, KeyModifiers modifiers)
            {
                Id = id;
                Start = start;
                StartTime = startTime;
                Position = start;
                Stylus = stylus;
                Modifiers = modifiers;
            }

            public int Id { get; }
            public Vector2 Start { get; }
            public double StartTime { get; }
            public Vector2 Position { get; set; }
            public StylusState? Stylus { get; set; }
            public KeyModifiers Modifiers { get; set; }
            public bool MovedPastSlop { get; set; }
            public bool PressUnpublished { get; set; }
            public bool Interrupted { get; set; }
            public bool Offered { get; set; }

            public PointerContact Snapshot(bool primary) => new(Id, Position, Start, StartTime, primary, Stylus);
        }

        private sealed class Chord
        {
            private readonly List<TouchContact> _members;
            private int _remaining;

            public Chord(TouchContact first, TouchContact second)
            {
                // LastLanding takes the later landing time and Centroid uses the two start points.
                // For example, starts at (0,0) and (10,4) give a centroid of (5,2).
                _members = [first, second];
                _remaining = 2;
                LastLanding = Math.Max(first.StartTime, second.StartTime);
                Centroid = (first.Start + second.Start) * 0.5f;
            }

            public double LastLanding { get; private set; }
            public Vector2 Centroid { get; }
            public bool Spoiled { get; set; }

            public bool Contains(TouchContact contact) => _members.Contains(contact);

            public void Join(TouchContact contact)
            {
                _members.Add(contact);
                _remaining++;
                // Any third finger spoils the tap, but it is still counted so the chord only
                // closes when all fingers lift.
                Spoiled = true;
                LastLanding = Math.Max(LastLanding, contact.StartTime);
            }

            /// <summary>Counts one member off; true once none remain.</summary>
            public bool Lift() => --_remaining <= 0;

            public bool IsTap(double now, double window)
            {
                if (Spoiled || _members.Count != 2 || now - LastLanding > window) return false;
                for (var i = 0; i < _members.Count; i++)
                    if (_members[i].MovedPastSlop) return false;
                return true;
            }
        }

        private sealed class WaitingPress
        {
            public WaitingPress(TouchContact contact, InputEvent.PointerPressed mousePress)
            {
                Contact = contact;
                MousePress = mousePress;
            }

            public TouchContact Contact { get; }
            public InputEvent.PointerPressed MousePress { get; }
            public InputEvent.PointerReleased MouseRelease { get; set; }
            public bool Lifted { get; set; }
            public Vector2 ReleasePosition { get; set; }
        }
    }
}
