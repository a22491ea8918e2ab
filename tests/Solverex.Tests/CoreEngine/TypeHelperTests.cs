/*
 * These tests check how TypeHelper converts values across types and how SerializationHelper and
 * CustomTextSerializer round-trip data. They cover numeric arrays, text, enums and dates, wrapping
 * into and unwrapping from GraphInputOutputDefinition, JSON to YAML, and a dictionary property.
 */
using Solverex.CoreEngine;
using Solverex.CoreEngine.Helpers;

namespace Solverex.Tests.CoreEngine;

public class TypeHelperTests
{
    /// <summary>
    /// Each row is input, target type and expected result: 2 becomes Tuesday because DayOfWeek
    /// counts from Sunday as 0, the DateTime loses its time of day, and the definition's int Value
    /// 4 comes out as 4L.
    /// </summary>
    public static TheoryData<object, Type, object> Conversions => new()
    {
        { new[] { 1.5f, 2f }, typeof(double[]), new[] { 1.5, 2.0 } },
        { "2.5", typeof(double), 2.5 },
        { 2, typeof(DayOfWeek), DayOfWeek.Tuesday },
        { new DateTime(2024, 3, 1, 10, 0, 0), typeof(DateOnly), new DateOnly(2024, 3, 1) },
        { new GraphInputOutputDefinition { Value = 4, ValueType = typeof(int) }, typeof(long), 4L },
    };

    [Theory]
    [MemberData(nameof(Conversions))]
    public void TryConvertReachesTheTargetType(object value, Type to, object expected)
    {
        Assert.True(TypeHelper.TryConvert(value, to, out var result));
        Assert.Equal(expected, result);
    }

    [Fact]
    public void ValuesAreWrappedAsGraphDefinitionsAndBadTextFails()
    {
        Assert.True(TypeHelper.TryConvert(7, typeof(GraphInputOutputDefinition), out var wrapped));
        Assert.Equal(typeof(int), ((GraphInputOutputDefinition)wrapped).ValueType);
        // Unparsable text must make TryConvert return false rather than throw.
        Assert.False(TypeHelper.TryConvert("seven", typeof(int), out _));
        Assert.True(TypeHelper.WouldRequireAutomaticDispatch(typeof(double), typeof(Solverex.Matrix.SolverexTensor1D)));
    }

    [Fact]
    public void JsonConvertsToYamlAsItsData()
    {
        var yaml = SerializationHelper.ConvertJSONToYAML("{\"name\":\"a\",\"items\":[1,2]}");
        // ReplaceLineEndings makes the comparison independent of the platform's newline.
        Assert.Equal("name: a\nitems:\n- 1\n- 2\n", yaml.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void TimesAndDatesReadBackAsWritten()
    {
        var time = new TimeOnly(14, 30, 15, 250);
        var date = new DateTime(2024, 3, 1, 10, 0, 5, 125, DateTimeKind.Utc);
        var dateBack = SerializationHelper.GetDateTime(SerializationHelper.Serialize(date));

        Assert.Equal(time, SerializationHelper.GetTimeOnly(SerializationHelper.Serialize(time)));
        // Kind is compared separately because DateTime equality compares ticks only and would
        // accept a Local or Unspecified result.
        Assert.Equal((date, DateTimeKind.Utc), (dateBack, dateBack.Kind));
    }

    public sealed class Counts
    {
        public Dictionary<string, int> ByName { get; set; } = new();
    }

    [Fact]
    public void ADictionaryPropertyRoundTripsThroughTheTextSerializer()
    {
        // The collection initializer adds to the dictionary already created by the property
        // initializer; it does not replace it.
        var counts = new Counts { ByName = { ["a"] = 1, ["b"] = 2 } };
        var back = (Counts)CustomTextSerializer.Deserialize(CustomTextSerializer.Serialize(counts))!;
        Assert.Equal(counts.ByName, back.ByName);
    }
}
