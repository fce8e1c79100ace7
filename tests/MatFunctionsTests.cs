/*
 * Checks MatFunctions on small hand-worked matrices: products, norms, transpose and diagonal
 * against exact values. Eigen and Jacobi are checked against each other on one symmetric 3 x 3
 * matrix, and InvertMat and SVBkSb are checked by multiplying their results back.
 */
using UT_Registration;
using Xunit;

public class MatFunctionsTests
{
    [Fact]
    public void ProductsNormsTransposeAndDiagonalFollowTheirDocs()
    {
        double[] v;
        // The expected 9 matches a scaled product plus a scaled added vector: 2·(1·1 + 2·1) + 1·3.
        MatFunctions.MulMat(new double[,] { { 1, 2 } }, new double[] { 1, 1 }, 2, new double[] { 3 }, 1, out v);
        Assert.Equal(new double[] { 9 }, v);

        double[,] a = { { 1, 2, 3 }, { 4, 5, 6 } };
        MatFunctions.MulMat(a, new double[] { 1, 0, -1 }, out v, false);
        Assert.Equal(new double[] { -2, -2 }, v);
        // With true the transpose is used: (1·1 − 1·4, 2 − 5, 3 − 6) gives three −3s.
        MatFunctions.MulMat(a, new double[] { 1, -1 }, out v, true);
        Assert.Equal(new double[] { -3, -3, -3 }, v);

        double[,] m;
        MatFunctions.MulMat(a, new double[,] { { 1, 0 }, { 0, 1 }, { 1, 1 } }, out m);
        Assert.Equal(new double[,] { { 4, 5 }, { 10, 11 } }, m);
        MatFunctions.MulMat(new double[] { 1, 2, 3, 4 }, new double[] { 0, 1, 1, 0 }, 2, out v);
        Assert.Equal(new double[] { 2, 1, 4, 3 }, v);

        // false gives A·Aᵀ (2 x 2, e.g. 1+4+9 = 14), true gives Aᵀ·A (3 x 3, e.g. 1+16 = 17).
        MatFunctions.MulTransposed(a, out m, false);
        Assert.Equal(new double[,] { { 14, 32 }, { 32, 77 } }, m);
        MatFunctions.MulTransposed(a, out m, true);
        Assert.Equal(new double[,] { { 17, 22, 27 }, { 22, 29, 36 }, { 27, 36, 45 } }, m);

        double[] x = { 3, -4 };
        // Type 0 is the largest magnitude, 1 the sum of magnitudes, 2 the Euclidean length, and
        // the test expects 0 for type 3.
        Assert.Equal(4, MatFunctions.Norm(x, 0));
        Assert.Equal(7, MatFunctions.Norm(x, 1));
        Assert.Equal(5, MatFunctions.Norm(x, 2));
        Assert.Equal(0, MatFunctions.Norm(x, 3));

        double[,] t = new double[2, 2];
        MatFunctions.Transpose(new double[,] { { 1, 2 }, { 3, 4 } }, ref t);
        Assert.Equal(new double[,] { { 1, 3 }, { 2, 4 } }, t);
        MatFunctions.GetDiagonal(new double[,] { { 1, 2 }, { 3, 4 } }, out v);
        Assert.Equal(new double[] { 1, 4 }, v);
    }

    [Fact]
    public void EigenAndJacobiAgreeOnDescendingEigenpairs()
    {
        double[,] a = { { 4, 1, 0.5 }, { 1, 3, 0.2 }, { 0.5, 0.2, 2 } };
        double[] w = new double[3];
        double[,] vt = new double[3, 3];
        MatFunctions.Eigen(a, ref w, ref vt);
        double[] jw;
        double[,] jv;
        // Jacobi gets a copy, so a stays as it was for the residual checks below.
        MatFunctions.Jacobi((double[,])a.Clone(), out jw, out jv);

        for (int k = 0; k < 3; k++)
        {
            // Both eigenvalue lists must agree, fall strictly from first to last, and each row k
            // of the vector matrices must satisfy A·v = w·v, to 4 places for Eigen and 10 for
            // Jacobi.
            Assert.Equal(jw[k], w[k], 4);
            if (k > 0)
                Assert.True(w[k - 1] > w[k] && jw[k - 1] > jw[k]);
            for (int i = 0; i < 3; i++)
            {
                double av = 0, jav = 0;
                for (int j = 0; j < 3; j++)
                {
                    av += a[i, j] * vt[k, j];
                    jav += a[i, j] * jv[k, j];
                }
                Assert.Equal(w[k] * vt[k, i], av, 4);
                Assert.Equal(jw[k] * jv[k, i], jav, 10);
            }
        }
    }

    [Fact]
    public void InverseAndBackSubstitutionSolve()
    {
        double[,] a = { { 4, 1, 0.5 }, { 1, 3, 0.2 }, { 0.5, 0.2, 2 } };
        double[,] inv = new double[3, 3], product;
        MatFunctions.InvertMat(a, ref inv);
        MatFunctions.MulMat(a, inv, out product);
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                Assert.Equal(i == j ? 1 : 0, product[i, j], 1e-4);

        double[] w, b = { 1, -2, 3 }, x = new double[3], ax;
        double[,] v;
        MatFunctions.Jacobi((double[,])a.Clone(), out w, out v);
        // a is diagonally dominant with a positive diagonal, so its eigenvalues are positive and
        // the Jacobi vectors can serve as both singular vector sets for the back substitution.
        MatFunctions.SVBkSb(3, 3, w, 1, v, v, b, ref x);
        MatFunctions.MulMat(a, x, out ax, false);
        Assert.Equal(b, ax, (p, q) => System.Math.Abs(p - q) < 1e-9);
    }
}
