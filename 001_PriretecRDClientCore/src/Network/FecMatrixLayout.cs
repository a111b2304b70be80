namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Lays a message's fragments out as a near-square XOR parity matrix, row by row. Row parity
/// alone repairs one loss per row; above the default scale the columns are sent too, so a burst
/// that takes several fragments of one row can still be repaired.
/// </summary>
public static class FecMatrixLayout
{
    /// <summary>The receiver refuses a side outside 1..30.</summary>
    public const int MaxSide = 30;

    /// <summary>Scales above this add column parity.</summary>
    public const double RowsOnlyScale = 1.3;

    public static FecMatrix Choose(int fragments, double scale, double maxOverheadRatio)
    {
        if (fragments < 1 || scale <= 0) return FecMatrix.None;
        int cols = Math.Min(MaxSide, (int)Math.Ceiling(Math.Sqrt(fragments)));
        int rows = (fragments + cols - 1) / cols;
        if (rows > MaxSide) return FecMatrix.None;

        // Columns are dropped before protection is: rows alone may still fit the budget.
        var matrix = new FecMatrix(rows, cols, true, scale > RowsOnlyScale + 1e-9);
        if (matrix.EmitCols && matrix.Parity > fragments * maxOverheadRatio)
            matrix = matrix with { EmitCols = false };
        return matrix.Parity > fragments * maxOverheadRatio ? FecMatrix.None : matrix;
    }
}
