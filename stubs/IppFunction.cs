// Stand-in for IppCls.IppFunction, the maker's wrapper over Intel IPP, which can't be had here.
// It holds only UTEigenValuesVectors, and hands the decomposition to MathNet.Numerics.
using System;
using System.Runtime.InteropServices;
using MathNet.Numerics.LinearAlgebra;
using UTCommonDOTNET;

namespace IppCls
{
    public static class IppFunction
    {
        /// <summary>
        /// Eigen-decomposition of the n x n symmetric float matrix in src. Writes eigenvector k into
        /// row k of vectors and eigenvalue k into the single row of values, in descending order.
        /// buffer is scratch and is not needed here.
        /// </summary>
        public static void UTEigenValuesVectors(ImgInfoF src, ImgInfoF buffer, ImgInfoF vectors, ImgInfoF values)
        {
            int n = src.width;
            float[] row = new float[n];
            Matrix<double> a = Matrix<double>.Build.Dense(n, n);
            for (int i = 0; i < n; ++i)
            {
                Marshal.Copy(src.GetImagePtr() + i * src.rowpitch, row, 0, n);
                for (int j = 0; j < n; ++j)
                    a[i, j] = row[j];
            }

            var evd = a.Evd(Symmetricity.Symmetric);
            float[] w = new float[n];
            for (int k = 0; k < n; ++k)
            {
                // MathNet gives ascending eigenvalues with eigenvectors as columns.
                int from = n - 1 - k;
                w[k] = (float)evd.EigenValues[from].Real;
                for (int j = 0; j < n; ++j)
                    row[j] = (float)evd.EigenVectors[j, from];
                Marshal.Copy(row, 0, vectors.GetImagePtr() + k * vectors.rowpitch, n);
            }
            Marshal.Copy(w, 0, values.GetImagePtr(), n);
        }
    }
}
