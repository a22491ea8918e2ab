// Stand-in catalog app (stubs/): a tally counter that the stand-in catalog server lists for Android only.
using System.Globalization;
using Solverex.GUIApplication;

namespace Counter;

public sealed class CounterApp : GUIApplication
{
    private int count;

    protected override void Build()
    {
        BeginColumn();
        AddLabel("0", "count", LabelRole.Title);
        AddButton("Add one", "add", ButtonKind.Primary);
        End();
    }

    protected override void Clicked(string intent) => SetText("count", (++count).ToString(CultureInfo.InvariantCulture));
}
