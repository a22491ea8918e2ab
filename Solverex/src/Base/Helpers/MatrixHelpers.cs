namespace Solverex.Base.Helpers;

/// <summary>
/// Helpers for jagged-array matrices.
/// </summary>
public static class MatrixHelpers
{
    /// <summary>
    /// Extracts a single column from a row-major matrix.
    /// </summary>
    /// <param name="rowMajorValues">Matrix storage arranged as rows.</param>
    /// <param name="columnIndex">Zero-based column index to extract.</param>
    /// <returns>A copied column vector containing one value per row.</returns>
    public static double[] ExtractColumn(double[][] rowMajorValues, int columnIndex)
    {
        if (rowMajorValues is null)
        {
            throw new ArgumentNullException(nameof(rowMajorValues));
        }
        if (columnIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columnIndex));
        }

        // Each row is checked, so jagged rows shorter than columnIndex + 1 throw instead of being
        // skipped. An empty matrix returns an empty array.
        var extractedColumn = new double[rowMajorValues.Length];

        for (var rowIndex = 0; rowIndex < rowMajorValues.Length; rowIndex++)
        {
            var row = rowMajorValues[rowIndex];
            if (row is null)
            {
                throw new ArgumentException("Row cannot be null.", nameof(rowMajorValues));
            }
            if (columnIndex >= row.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(columnIndex));
            }

            extractedColumn[rowIndex] = row[columnIndex];
        }

        return extractedColumn;
    }
}
