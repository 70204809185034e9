// Stand-in for SharpLearning's F64Matrix (SharpLearning is not served on NuGet): a row-major matrix of doubles,
// written from the calls that GateKeeper.AI makes.
using System;

namespace SharpLearning.Containers.Matrices
{
    /// <summary>
    /// A dense matrix of doubles stored row by row in one array.
    /// </summary>
    public sealed class F64Matrix
    {
        private readonly double[] data;

        public F64Matrix(int rows, int columns)
            : this(new double[rows * columns], rows, columns)
        {
        }

        internal F64Matrix(double[] data, int rows, int columns)
        {
            if (rows < 0) { throw new ArgumentOutOfRangeException(nameof(rows)); }
            if (columns < 0) { throw new ArgumentOutOfRangeException(nameof(columns)); }
            if (data.Length != rows * columns) { throw new ArgumentException("data length must be rows * columns", nameof(data)); }
            this.data = data;
            RowCount = rows;
            ColumnCount = columns;
        }

        internal int RowCount { get; }

        internal int ColumnCount { get; }

        /// <summary>
        /// The backing array (row-major): element (r, c) is at r * columns + c. Writes go into the matrix.
        /// </summary>
        public double[] Data()
        {
            return data;
        }

        internal double At(int row, int column)
        {
            return data[row * ColumnCount + column];
        }

        internal double[] Row(int row)
        {
            double[] values = new double[ColumnCount];
            Array.Copy(data, row * ColumnCount, values, 0, ColumnCount);
            return values;
        }

        internal F64Matrix Rows(int[] rows)
        {
            double[] values = new double[rows.Length * ColumnCount];
            for (int i = 0; i < rows.Length; i++)
            {
                Array.Copy(data, rows[i] * ColumnCount, values, i * ColumnCount, ColumnCount);
            }
            return new F64Matrix(values, rows.Length, ColumnCount);
        }
    }
}
