using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;


/// <summary>
/// Base for everything a user can press, toggle or drag: a <see cref="Widget"/> with hit testing,
/// keyboard activation, focus and pressed bookkeeping.
/// </summary>
public abstract class Control : Widget
{
	public override bool IsInteractive => true;
	public override bool IsFocusable => Focusable;

	/// <summary>Command activation. Fires after visual state has been refreshed.</summary>
	public event Action? Click;

	public Control OnClick(Action handler) { Click += handler; return this; }

	/// <summary>Run the click path as if the user had activated it.</summary>
	public void PerformClick()
	{
		// A disabled control ignores every activation path, including programmatic calls and menu
		// entries built from it.
		if (!IsEffectivelyEnabled) return;
		OnActivated();
		Click?.Invoke();
	}

	protected virtual void OnActivated() { }

	/// <summary>Room outside Bounds for the keyboard focus ring drawn around the whole control.</summary>
	public override float VisualOverflow => Metrics.FocusWidth + 4f;

	public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
	{
		if (button != PointerButton.Left || !inside || !IsEffectivelyEnabled) return;
		PerformClick();
	}

	bool _keyboardPressed;

	public override void OnKeyDown(KeyStroke key, ShadowContext context)
	{
		if (!IsEffectivelyEnabled) return;
		switch (key.Key)
		{
			case ShadowKey.Enter:
				context.Input.Consume(ShadowKey.Enter);
				PerformClick();
				break;
			case ShadowKey.Space:
				// Authentic Win32 pressed-button feedback for the platform-standard key.
				_keyboardPressed = true;
				IsPressed = true;
				InvalidateVisual();
				context.Input.Consume(ShadowKey.Space);
				break;
		}
	}

	public override bool Update(float deltaSeconds)
	{
		// Space activates on release: once the key is up, the control is drawn released and clicked.
		if (_keyboardPressed && App is not null && !App.Input.KeyDownRaw(ShadowKey.Space))
		{
			_keyboardPressed = false;
			IsPressed = false;
			PerformClick();
			InvalidateVisual();
		}
		return base.Update(deltaSeconds);
	}

	/// <summary>Control height for the selected size class.</summary>
	protected float HeightFor(ControlSize size) => size switch
	{
		ControlSize.Small => Metrics.ControlHeightSmall,
		ControlSize.Large => Metrics.ControlHeightLarge,
		_ => Metrics.ControlHeight
	};

	protected static TextScale ScaleFor(ControlSize size) => size == ControlSize.Small ? TextScale.Caption : TextScale.Body;

	public bool Focusable { get; set; } = true;
}
