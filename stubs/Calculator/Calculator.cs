// Stand-in catalog app (stubs/): the Calculator that the stand-in catalog server packages and serves.
using System.Globalization;
using Solverex.GUIApplication;

namespace Calculator;

/// <summary>Digits, the four operators, equals and clear, with the result in a label; keys work too.</summary>
public sealed class CalculatorApp : GUIApplication
{
    private double accumulator;
    private string entry = "0";
    private string? pending;
    private bool fresh = true;

    protected override void Start() => SetWindowTitle("Calculator");

    protected override void Build()
    {
        BeginColumn();
        AddLabel(entry, "result", LabelRole.Title, TextAlignment.Right);
        BeginGrid(4);
        foreach (var key in new[] { "7", "8", "9", "/", "4", "5", "6", "*", "1", "2", "3", "-", "C", "0", "=", "+" })
            AddButton(key, key, key is "=" ? ButtonKind.Primary : ButtonKind.Secondary);
        End();
        End();
    }

    protected override void Clicked(string intent) => Enter(intent);

    protected override void KeyPressed(string key) => Enter(key switch { "Enter" => "=", "Escape" or "c" => "C", _ => key });

    private void Enter(string key)
    {
        if (key.Length == 1 && char.IsAsciiDigit(key[0]))
        {
            entry = fresh || entry == "0" ? key : entry + key;
            fresh = false;
        }
        else if (key is "+" or "-" or "*" or "/" or "=")
        {
            var value = double.Parse(entry, CultureInfo.InvariantCulture);
            accumulator = pending switch
            {
                "+" => accumulator + value,
                "-" => accumulator - value,
                "*" => accumulator * value,
                "/" => accumulator / value,
                _ => value,
            };
            pending = key == "=" ? null : key;
            entry = accumulator.ToString(CultureInfo.InvariantCulture);
            fresh = true;
        }
        else if (key == "C")
        {
            (accumulator, entry, pending, fresh) = (0, "0", null, true);
        }
        else return;
        SetText("result", entry);
    }
}
