using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A screen backed by a delegate, for when a whole <see cref="Screen"/> subclass
/// is more ceremony than the job needs.
/// </summary>
public sealed class SimpleScreen : Screen
{
	private readonly Func<ShadowContext, Widget> _build;
	private readonly ColorElement? _background;

	public SimpleScreen(Func<ShadowContext, Widget> build, string title = "", ColorElement? background = null)
	{
		// A null builder is rejected at construction rather than at the first build.
		this._build = build ?? throw new ArgumentNullException(nameof(build));
		this.Title = title;
		this._background = background;
	}

	public override ColorElement? Background => this._background;

	/// <summary>
	/// Runs each time the tree is built or rebuilt, so it should return a new tree each time.
	/// </summary>
	protected override Widget Build(ShadowContext context) => this._build(context);
}
