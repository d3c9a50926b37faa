/*
 * Computes a determinant by Gaussian elimination on a copy of the matrix. For each column, the row
 * with the largest absolute entry is swapped onto the diagonal, the pivot is multiplied into a
 * running product whose sign flips at every swap, and the rows below are reduced.
 */
using System;
using BRASATEC.Extensions.Core;

namespace BRASATEC.Analysis.Mathematics.Statistics
{
    public static class LinearAlgebra
    {
        /// <summary>
        /// The determinant of a square matrix, by LU decomposition with partial pivoting. The
        /// matrix is left unchanged.
        /// </summary>
        public static double Determinant(double[][] matrix)
        {
            var a = matrix.Copy();
            int n = a.Length;
            double det = 1;

            for (int k = 0; k < n; k++)
            {
                int pivot = k;
                for (int i = k + 1; i < n; i++)
                {
                    if (Math.Abs(a[i][k]) > Math.Abs(a[pivot][k]))
                        pivot = i;
                }

                // If the largest entry left in column k is exactly zero, the matrix is singular,
                // so the method returns 0 without finishing the elimination.
                if (a[pivot][k] == 0)
                    return 0;

                if (pivot != k)
                {
                    (a[pivot], a[k]) = (a[k], a[pivot]);
                    // Each row swap reverses the sign of the determinant, so det flips here,
                    // before the pivot is multiplied in.
                    det = -det;
                }

                det *= a[k][k];
                for (int i = k + 1; i < n; i++)
                {
                    double factor = a[i][k] / a[k][k];
                    // Column k is never zeroed, because the later steps read only columns after k
                    // and rows below k.
                    for (int j = k + 1; j < n; j++)
                        a[i][j] -= factor * a[k][j];
                }
            }

            return det;
        }
    }
}
