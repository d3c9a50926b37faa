namespace BRASATEC.Extensions.Core
{
    /// <summary>
    /// Helpers for jagged (T[][]) and rectangular (T[,]) matrices.
    /// </summary>
    public static class MatrixExtensions
    {
        /// <summary>
        /// A square jagged matrix of size rows and columns, all default values.
        /// </summary>
        public static T[][] AllocateMatrix<T>(int size)
        {
            return size.AllocateMatrix<T>(size);
        }

        public static T[][] AllocateMatrix<T>(this int rows, int columns)
        {
            var matrix = new T[rows][];
            for (int r = 0; r < rows; r++)
            {
                matrix[r] = new T[columns];
            }
            return matrix;
        }

        public static int RowCount<T>(this T[][] matrix) => matrix.Length;

        /// <summary>
        /// The width of the first row, or 0 for a matrix with no rows.
        /// </summary>
        public static int ColumnCount<T>(this T[][] matrix) => matrix.Length == 0 ? 0 : matrix[0].Length;

        public static int RowCount<T>(this T[,] matrix) => matrix.GetLength(0);

        public static int ColumnCount<T>(this T[,] matrix) => matrix.GetLength(1);

        /// <summary>
        /// A deep copy: the rows are new arrays.
        /// </summary>
        public static T[][] Copy<T>(this T[][] matrix)
        {
            var copy = new T[matrix.Length][];
            for (int r = 0; r < matrix.Length; r++)
            {
                copy[r] = (T[])matrix[r].Clone();
            }
            return copy;
        }

        public static void InitializeZero(this double[][] matrix)
        {
            foreach (var row in matrix)
            {
                row.Initialize(0);
            }
        }
    }
}
