using System.Numerics;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Hands one frame of <see cref="InputState"/> to a widget tree: hover, press capture, focus and
/// Tab cycling, keys and text, scroll and context-menu bubbling, file drops and the cursor.
/// A <see cref="Screen"/> and every <see cref="WidgetOverlay"/> own one.
///
/// <para>Points given to widgets are in surface space, as the input reports them.</para>
/// </summary>
internal sealed class WidgetInputRouter
{
    private Widget? _dropTarget;
    private PointerButton _captureButton;

    /// <summary>The tree input goes to.</summary>
    public Widget? Root { get; set; }

    /// <summary>The widget holding keyboard focus.</summary>
    public Widget? Focused { get; private set; }

    /// <summary>The interactive widget under the pointer.</summary>
    public Widget? Hovered { get; private set; }

    /// <summary>The widget that took the press and receives the pointer until release.</summary>
    public Widget? Pressed { get; private set; }

    /// <summary>Raised when <see cref="Hovered"/> changes.</summary>
    public event Action<Widget?>? HoverChanged;

    /// <summary>
    /// Route this frame's pointer. With <paramref name="enabled"/> false (the pointer belongs to
    /// something above the tree) nothing is hovered and no press starts, but a press already
    /// captured still receives its moves and release.
    /// </summary>
    public void RoutePointer(ShadowContext context, bool enabled)
    {
        var input = context.Input;
        var point = input.PointerPosition;

        if (enabled && Pressed is null)
            ResumeOfferedContact(context);

        var hit = enabled && input.PointerInside && Root is not null ? Root.Pick(point) : null;
        SetHovered(hit, context);

        if (enabled)
        {
            for (var button = PointerButton.Left; button <= PointerButton.X2; button++)
            {
                if (!input.PointerPressed(button))
                    continue;

                if (button == PointerButton.Right)
                    RequestContextMenu(point, context);

                if (Pressed is null && hit is not null)
                {
                    if (button == PointerButton.Left)
                        FocusFromPress(hit, context);

                    Pressed = hit;
                    _captureButton = button;
                    hit.IsPressed = true;
                    hit.InvalidateVisual();
                }

                (Pressed ?? hit)?.OnPointerDown(point, button, context);
            }

            if (input.TwoFingerTapped)
            {
                input.ConsumeGesture();
                RequestContextMenu(input.TwoFingerTapPosition, context);
            }
        }

        var receiver = Pressed ?? Hovered;
        if (receiver is not null && input.PointerDelta != Vector2.Zero)
            receiver.OnPointerMove(point, context);

        if (Pressed is { } pressed)
        {
            if (input.PointerWasCancelled)
            {
                Release(pressed, point, _captureButton, inside: false, context);
            }
            else
            {
                for (var button = PointerButton.Left; button <= PointerButton.X2; button++)
                {
                    if (input.PointerReleasedRaw(button) && ReferenceEquals(Pressed, pressed))
                        Release(pressed, point, button, pressed.HitTest(pressed.PointFromSurface(point)), context);
                }
            }
        }

        if (enabled && input.HasScroll && Hovered is not null)
        {
            for (var w = Hovered; w is not null; w = w.Parent)
            {
                if (w.IsEffectivelyEnabled && w.OnScroll(input.ScrollDelta, input.ScrollDeltaHorizontal, context))
                {
                    input.ConsumeScroll();
                    break;
                }
            }
        }

        var owner = Pressed ?? Hovered;
        if (owner is not null)
        {
            input.RequestCursor(owner.CursorAt(point));
            if (owner.ConsumesPointer)
                input.ConsumePointer();
        }
    }

    /// <summary>
    /// Route this frame's keys and text to the focused widget. Tab and Shift+Tab move focus
    /// unless the widget wants Tab; a key the widget leaves unconsumed goes on to its ancestors.
    /// </summary>
    public void RouteKeyboard(ShadowContext context)
    {
        var input = context.Input;

        foreach (var stroke in input.KeyStrokes)
        {
            if (input.IsConsumed(stroke.Key))
                continue;

            if (stroke.Key == ShadowKey.Tab && Focused?.WantsTabKey != true
                && (stroke.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Super)) == 0)
            {
                FocusNext(stroke.Shift, context);
                input.Consume(ShadowKey.Tab);
                continue;
            }

            for (var w = Focused; w is not null && !input.IsConsumed(stroke.Key); w = w.Parent)
            {
                if (w.IsEffectivelyEnabled)
                    w.OnKeyDown(stroke, context);
            }
        }

        if (Focused is not { } focused)
            return;

        if (input.HasPreedit && focused.InputMethodClient is { } client)
        {
            client.SetPreeditText(input.PreeditText, input.PreeditCursorPosition);
            input.ConsumePreedit();
        }

        if (input.HasText)
        {
            focused.OnTextInput(input.Text, context);
            if (focused.ConsumesKeyboard)
                input.ConsumeText();
        }
    }

    /// <summary>
    /// Deliver dropped files to the nearest accepting widget under the drop, and keep the drop
    /// highlight on the widget under a file drag. True when a widget took the files.
    /// </summary>
    public bool RouteFileDrop(ShadowContext context, bool enabled)
    {
        var input = context.Input;

        SetDropTarget(enabled && input.IsFileDragOver ? AcceptingAt(input.DragOverPosition) : null);

        if (!enabled || Root is null || input.DroppedFiles.Count == 0 || input.DroppedFilesHandled)
            return false;

        var paths = input.DroppedFiles.ToArray();
        for (var w = Root.PickForDrop(input.DropPosition); w is not null; w = w.Parent)
        {
            if (w.IsEffectivelyEnabled && w.AcceptsFileDrop && w.OnFilesDropped(paths, input.DropPosition, context))
            {
                input.ConsumeDroppedFiles();
                SetDropTarget(null);
                return true;
            }
        }

        return false;
    }

    /// <summary>Step the tree's animations. True while any is still running.</summary>
    public bool Update(float deltaSeconds) => Root?.Update(deltaSeconds) ?? false;

    /// <summary>Forget hover, press, focus and drop highlight, as when the tree goes away.</summary>
    public void ClearInteraction()
    {
        if (Hovered is { } hovered)
        {
            hovered.IsHovered = false;
            Hovered = null;
            HoverChanged?.Invoke(null);
        }

        if (Pressed is { } pressed)
        {
            pressed.IsPressed = false;
            Pressed = null;
        }

        if (Focused is { } focused)
        {
            Focused = null;
            focused.OnFocusChanged(false);
        }

        SetDropTarget(null);
    }

    /// <summary>Carry focus, hover and press over to the matching widgets of a rebuilt tree.</summary>
    public void Retarget(WidgetReconciler reconciler, ShadowContext context)
    {
        var focused = reconciler.Translate(Focused);
        Focused = null;
        if (focused is not null)
            Focus(focused, context);

        var hovered = reconciler.Translate(Hovered);
        Hovered = hovered;
        if (hovered is not null)
            hovered.IsHovered = true;
        HoverChanged?.Invoke(hovered);

        var pressed = reconciler.Translate(Pressed);
        Pressed = pressed;
        if (pressed is not null)
            pressed.IsPressed = true;

        _dropTarget = null;
    }

    /// <summary>Move keyboard focus to <paramref name="widget"/>.</summary>
    public void Focus(Widget? widget, ShadowContext context)
    {
        if (ReferenceEquals(Focused, widget))
            return;

        var previous = Focused;
        Focused = widget;
        previous?.OnFocusChanged(false);
        widget?.OnFocusChanged(true);
    }

    /// <summary>Focus the first focusable widget of the tree.</summary>
    public void FocusFirst(ShadowContext context)
    {
        var first = FocusOrder().FirstOrDefault();
        if (first is not null)
            Focus(first, context);
    }

    /// <summary>Move focus to the next (or previous) focusable widget, wrapping round.</summary>
    public void FocusNext(bool backwards, ShadowContext context)
    {
        var order = FocusOrder().ToList();
        if (order.Count == 0)
            return;

        var at = Focused is null ? -1 : order.IndexOf(Focused);
        var next = at < 0
            ? (backwards ? order.Count - 1 : 0)
            : (at + (backwards ? order.Count - 1 : 1)) % order.Count;

        Focus(order[next], context);
        Screen.BringIntoView(order[next]);
    }

    private IEnumerable<Widget> FocusOrder() =>
        Root is null
            ? []
            : Root.SelfAndDescendants().Where(w => w.IsFocusable && w.IsEffectivelyEnabled && w.IsEffectivelyVisible && !w.IsFoldedAway);

    private void FocusFromPress(Widget hit, ShadowContext context)
    {
        // The nearest focusable widget from the one pressed outwards takes focus; a press on
        // nothing focusable clears it.
        Widget? target = null;
        for (var w = hit; w is not null && target is null; w = w.Parent)
        {
            if (w.IsFocusable && w.IsEffectivelyEnabled)
                target = w;
        }

        Focus(target, context);
    }

    private void SetHovered(Widget? hit, ShadowContext context)
    {
        if (ReferenceEquals(Hovered, hit))
            return;

        var previous = Hovered;
        Hovered = hit;

        if (previous is not null)
        {
            previous.IsHovered = false;
            previous.OnPointerLeave(context);
            previous.InvalidateVisual();
        }

        if (hit is not null)
        {
            hit.IsHovered = true;
            hit.OnPointerEnter(context);
            hit.InvalidateVisual();
        }

        HoverChanged?.Invoke(hit);
    }

    private void Release(Widget pressed, Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
        // The capture ends with the button that started it; other buttons released meanwhile
        // are still reported to it.
        if (button == _captureButton || context.Input.PointerWasCancelled)
        {
            Pressed = null;
            pressed.IsPressed = false;
            pressed.InvalidateVisual();
        }

        pressed.OnPointerUp(point, button, inside, context);
    }

    private void RequestContextMenu(Vector2 point, ShadowContext context)
    {
        if (Root is null)
            return;

        for (var w = Root.PickForDrop(point); w is not null; w = w.Parent)
        {
            if (w.IsEffectivelyEnabled && w.OnContextMenuRequested(point, context))
                return;
        }
    }

    private void ResumeOfferedContact(ShadowContext context)
    {
        var input = context.Input;
        if (Root is null)
            return;

        foreach (var id in input.ResumeOffer.ToArray())
        {
            if (!input.TryGetContact(id, out var contact))
                continue;

            for (var w = Root.Pick(contact.Position); w is not null; w = w.Parent)
            {
                if (w.IsEffectivelyEnabled && w.OnPointerResumed(contact.Position, id, context) && input.ResumeContact(id))
                {
                    Pressed = w;
                    _captureButton = PointerButton.Left;
                    w.IsPressed = true;
                    w.InvalidateVisual();
                    return;
                }
            }
        }
    }

    private Widget? AcceptingAt(Vector2 point)
    {
        for (var w = Root?.PickForDrop(point); w is not null; w = w.Parent)
        {
            if (w.IsEffectivelyEnabled && w.AcceptsFileDrop)
                return w;
        }

        return null;
    }

    private void SetDropTarget(Widget? target)
    {
        if (ReferenceEquals(_dropTarget, target))
            return;

        if (_dropTarget is { } previous)
        {
            previous.IsDropTarget = false;
            previous.InvalidateVisual();
        }

        _dropTarget = target;

        if (target is not null)
        {
            target.IsDropTarget = true;
            target.InvalidateVisual();
        }
    }
}
