/*
 * A named graph whose constructor creates a main layout and starts Layouts with that same
 * instance, so a change made through either reference shows in both.
 */
namespace Solverex.CoreEngine.Document.AbstractStandard;

using System.Collections.Generic;
using Solverex.CoreEngine.Document.AbstractStandard.NodeDecorators;

[Obsolete]
public sealed class SolverexAbstractStandardGraph
{
    public SolverexAbstractStandardGraph(string name)
    {
        Name = name;
        MainLayout = new CanvasLayout();
        Layouts = [MainLayout];
    }

    public string Name { get; set; }

    [Obsolete("Favoruing attachments/node attributes/decorators over such explicit layouts.")]
    public List<CanvasLayout> Layouts { get; set; }

    public CanvasLayout MainLayout { get; set; }
}
