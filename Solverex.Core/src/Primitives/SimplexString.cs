using System;
using System.Linq;

namespace Solverex.Core.Primitives;

//The idea is to simplex a value into a string
//which could be either an array of strings or a single string for handling easier
public sealed class SimplexString
{
    /// <summary>
    /// A single value becomes SingleValue unless forceArray is set; zero or several values always
    /// go to ArrayValues, so exactly one of the two is set.
    /// </summary>
    public SimplexString(bool forceArray, params string[] initialization)
    {
        if(initialization.Length == 1 && forceArray == false)
        SingleValue = initialization.Single();
        else
        ArrayValues = initialization;
    }

    public string[]? ArrayValues { get; }

    public string? SingleValue { get; }

    public string ToJSONString()
    {
        if(ArrayValues == null)
        {
            return $"{Escape(SingleValue)}";
        }
        else
        {
            return "[" + string.Join(", ", ArrayValues.Select(Escape)) + "]";
        }
    }

    public override string ToString()
    {
        return ToJSONString();
    }

    /// <summary>
    /// Only double quotes are escaped; backslashes and control characters pass through unchanged.
    /// </summary>
    private object Escape(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
