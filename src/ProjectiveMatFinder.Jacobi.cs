using System;

namespace UT_Registration
{
    public partial class ProjectiveMatFinder
    {
        /// <summary>
        /// Eigen-decomposition of the symmetric n x n matrix of doubles at A (rows astep bytes
        /// apart) by MatFunctions.Jacobi. W receives the n eigenvalues and row j of V (rows vstep
        /// bytes apart) the eigenvector j, in descending order. buf is scratch and is not needed.
        /// </summary>
        private static unsafe void JacobiImpl_(IntPtr A, int astep, IntPtr W, IntPtr V, int vstep, int n, IntPtr buf)
        {
            double[,] a = new double[n, n];
            for (int i = 0; i < n; ++i)
                for (int j = 0; j < n; ++j)
                    a[i, j] = ((double*)(A + i * astep))[j];

            double[] w;
            double[,] v;
            MatFunctions.Jacobi(a, out w, out v);

            for (int i = 0; i < n; ++i)
            {
                ((double*)W)[i] = w[i];
                for (int j = 0; j < n; ++j)
                    ((double*)(V + i * vstep))[j] = v[i, j];
            }
        }
    }
}
