namespace Solverex.Graphics.Canvas.Shaders;

public sealed partial class MeshShader
{
    private sealed partial class Context
    {
        /// <summary>
        /// Counting sort of the triangles by the row of their top edge. Afterwards bucket r holds
        /// BucketItems[BucketStart[r]] up to BucketItems[BucketStart[r + 1]], in triangle order.
        /// </summary>
        private void BucketByTopRow(int triangles)
        {
            var starts = _state.BucketStart;
            var items = _state.BucketItems;
            var top = _state.Top;
            Array.Clear(starts, 0, _rowCount + 1);

            // First pass counts each row into the entry after it, so the prefix sums below leave
            // the start of row r in starts[r].
            for (int triangle = 0; triangle < triangles; triangle++)
                starts[RowOf(top[triangle]) + 1]++;
            for (int row = 0; row < _rowCount; row++)
                starts[row + 1] += starts[row];

            // Second pass fills each bucket from its start; starts[r] is moved on to the end of
            // bucket r and then shifted back below.
            for (int triangle = 0; triangle < triangles; triangle++)
                items[starts[RowOf(top[triangle])]++] = triangle;
            for (int row = _rowCount; row > 0; row--)
                starts[row] = starts[row - 1];
            starts[0] = 0;
        }
    }
}
