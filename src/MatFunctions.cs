/*
 * Dense linear-algebra helpers on double arrays: matrix-vector and matrix-matrix products, vector
 * norms, transposition, diagonal extraction, symmetric eigen-decomposition and matrix inversion.
 * Every method is static and holds no state; results come back through out or ref parameters.
 * Methods with an out result allocate it, but Transpose, InvertMat, Eigen and SVBkSb write into
 * arrays the caller must size beforehand. InvertMat chains the others: Eigen gets eigenvalues and
 * eigenvectors from a native routine, Transpose reorders them, and SVBkSb builds the inverse from
 * them while skipping near-zero eigenvalues. Jacobi is a separate managed eigen-solver for
 * symmetric matrices that uses Rotate and Hypot.
 */
using System;
using System.Linq;
using UTCommonDOTNET;

namespace UT_Registration
{
    public class MatFunctions
    {
        #region 行列乘法
        /// <summary>
        /// Computes arrOut = alpha*arrIn*arrIn2 + beta*arrIn3 for a Rows x Cols matrix; arrIn2
        /// needs at least Cols entries and arrIn3 at least Rows. Example: [[1,2],[3,4]], x=[1,1],
        /// alpha=2, y=[1,0], beta=3 gives [2*3+3, 2*7+0] = [9,14].
        /// </summary>
        public static void MulMat(double[,] arrIn, double[] arrIn2, double alpha, double[] arrIn3, double beta, out double[] arrOut)
        {
            int Rows = arrIn.GetLength(0);
            int Cols = arrIn.GetLength(1);

            arrOut = new double[Rows];

            for (int i = 0; i < Rows; ++i)
            {
                double v = 0;
                for (int j = 0; j < Cols; ++j)
                    v += alpha * arrIn[i, j] * arrIn2[j];

                arrOut[i] = v + beta * arrIn3[i];
            }
        }
        /// <summary>
        /// With needTrans false this returns arrIn*arrIn2 (length Rows, arrIn2 needs Cols entries).
        /// With true it returns transpose(arrIn)*arrIn2 (length Cols, arrIn2 needs Rows entries) by
        /// reading arrIn column-wise, so no transposed copy is built.
        /// </summary>
        public static void MulMat(double[,] arrIn, double[] arrIn2, out double[] arrOut, bool needTrans)
        {
            if (!needTrans)
            {
                int Rows = arrIn.GetLength(0);
                int Cols = arrIn.GetLength(1);

                arrOut = new double[Rows];

                for (int i = 0; i < Rows; ++i)
                {
                    double v = 0;
                    for (int j = 0; j < Cols; ++j)
                        v += arrIn[i, j] * arrIn2[j];

                    arrOut[i] = v;
                }
            }
            else
            {
                int Cols = arrIn.GetLength(1);
                int Rows = arrIn.GetLength(0);

                arrOut = new double[Cols];

                for (int i = 0; i < Cols; ++i)
                {
                    double v = 0;
                    // Walking down column i turns this into a dot product with a row of the
                    // transpose.
                    for (int j = 0; j < Rows; ++j)
                        v += arrIn[j, i] * arrIn2[j];

                    arrOut[i] = v;
                }
            }
        }
        /// <summary>
        /// Standard triple-loop product of a Rows x NorCols matrix with a matrix that must have at
        /// least NorCols rows; the result is Rows x Cols.
        /// </summary>
        public static void MulMat(double[,] arrIn, double[,] arrIn2, out double[,] arrOut)
        {
            int Rows = arrIn.GetLength(0);
            int Cols = arrIn2.GetLength(1);
            int NorCols = arrIn.GetLength(1);

            arrOut = new double[Rows, Cols];

            for (int i = 0; i < Rows; ++i)
            {
                for (int j = 0; j < Cols; ++j)
                {
                    double v = 0;

                    for (int k = 0; k < NorCols; ++k)
                        v += arrIn[i, k] * arrIn2[k, j];

                    arrOut[i, j] = v;
                }
            }
        }
        /// <summary>
        /// Both inputs are square count x count matrices stored flat in row-major order, so element
        /// (r,c) sits at r*count+c. Example: count=2, [1,2,3,4] times [0,1,1,0] gives [2,1,4,3].
        /// </summary>
        public static void MulMat(double[] arrIn, double[] arrIn2, int count, out double[] arrOut)
        {
            arrOut = new double[count * count];

            for (int i = 0; i < count; ++i)
            {
                for (int j = 0; j < count; ++j)
                {
                    double v = 0;

                    for (int k = 0; k < count; ++k)
                        v += arrIn[i * count + k] * arrIn2[k * count + j];

                    arrOut[i * count + j] = v;
                }
            }
        }
        /// <summary>
        /// Returns a symmetric Gram matrix: arrIn*transpose(arrIn) (Rows x Rows) when needTrans is
        /// false, transpose(arrIn)*arrIn (Cols x Cols) when true. Entry (i,j) is the dot product of
        /// rows i and j, or of columns i and j.
        /// </summary>
        public static void MulTransposed(double[,] arrIn, out double[,] arrOut, bool needTrans)
        {
            if (!needTrans)
            {
                int Cols = arrIn.GetLength(1);
                int Rows = arrIn.GetLength(0);

                arrOut = new double[Rows, Rows];

                for (int i = 0; i < Rows; ++i)
                {
                    for (int j = 0; j < Rows; ++j)
                    {
                        double v = 0;

                        for (int k = 0; k < Cols; ++k)
                            v += arrIn[i, k] * arrIn[j, k];

                        arrOut[i, j] = v;
                    }
                }
            }
            else
            {
                int Cols = arrIn.GetLength(1);
                int Rows = arrIn.GetLength(0);

                arrOut = new double[Cols, Cols];

                for (int i = 0; i < Cols; ++i)
                {
                    for (int j = 0; j < Cols; ++j)
                    {
                        double v = 0;

                        for (int k = 0; k < Rows; ++k)
                            v += arrIn[k, i] * arrIn[k, j];

                        arrOut[i, j] = v;
                    }
                }
            }
        }
        #endregion

        #region 范数
        /// <summary>
        /// Example for [3,-4]: type 0 gives 4, type 1 gives 7, type 2 gives 5. A type outside 0..2
        /// and an empty array both return 0.
        /// </summary>
        public static double Norm(double[] arr, int type)
        {
            double dNorm = 0;//0 for type:CV_L1 & CV_L2
            int size = arr.GetLength(0);

            switch (type)
            {
                case 0://Maximum absolute element
                    for (int i = 0; i < size; ++i)
                    {
                        double t = Math.Abs(arr[i]);
                        if (t > dNorm)
                            dNorm = t;
                    }
                    break;
                case 1://Sum of absolute elements
                    for (int i = 0; i < size; ++i)
                        dNorm += Math.Abs(arr[i]);
                    break;
                case 2://Root of sum of squares of elements
                    for (int i = 0; i < size; ++i)
                    {
                        double t = arr[i];
                        dNorm += t * t;
                    }
                    dNorm = Math.Sqrt(dNorm);
                    break;
            }

            return dNorm;
        }
        #endregion
        #region 矩阵求逆
        /// <summary>
        /// src is treated as n x n with n taken from its row count, and dst must already be
        /// allocated at least that size because it is filled in place. The result is assembled as
        /// the sum over eigenpairs of (1/w_j) times the outer product of eigenvector j with itself;
        /// eigenvalues at or below the SVBkSb threshold add nothing.
        /// </summary>
        public static void InvertMat(double[,] src, ref double[,] dst)
        {
            int n = src.GetLength(0);
            double[,] tempMat = new double[n, n];
            double[] w = new double[n];
            double[,] v = new double[n, n];

            {
                Eigen(src, ref w, ref v);
                Transpose(v, ref tempMat);
                double[] x = new double[n * n];
                // Passing b as null makes SVBkSb fill x with the full n x n product in row-major
                // order, which the loops below unpack into dst.
                SVBkSb(n, n, w, 1, tempMat, v, null, ref x);
                for (int i = 0; i < n; ++i)
                    for (int j = 0; j < n; ++j)
                        dst[i, j] = x[i * n + j];
            }
        }
        /// <summary>
        /// Values go through 32-bit float buffers in unmanaged memory, so precision drops to float
        /// on the way in and out. Each buffer has a row pitch of width*4 bytes, meaning n packed
        /// floats per row, which the pointer steps of n rely on. w needs n entries and vt must be n
        /// x n, both allocated by the caller.
        /// </summary>
        public static void Eigen(double[,] src, ref double[] w, ref double[,] vt)
        {
            int n = src.GetLength(0);
            ImgInfoF imgSrc = new ImgInfoF();
            imgSrc.width = n;
            imgSrc.height = n;
            imgSrc.bitPerPixel = 32;
            imgSrc.rowpitch = (imgSrc.width * 4);
            imgSrc.pImgMem = System.Runtime.InteropServices.Marshal.AllocHGlobal(imgSrc.rowpitch * imgSrc.height);

            unsafe
            {

                ImgInfoF imgEV = new ImgInfoF();
                imgEV.width = n;
                imgEV.height = n;
                imgEV.bitPerPixel = 32;
                imgEV.rowpitch = (imgEV.width * 4);
                imgEV.pImgMem = System.Runtime.InteropServices.Marshal.AllocHGlobal(imgEV.rowpitch * imgEV.height);

                ImgInfoF imgEVe = new ImgInfoF();
                // The eigenvalue buffer copies the source layout (width n, same pitch) but holds a
                // single row of n floats.
                imgEVe.CopyImgInfo(imgSrc);
                imgEVe.height = 1;
                imgEVe.pImgMem = System.Runtime.InteropServices.Marshal.AllocHGlobal(imgEVe.rowpitch * imgEVe.height);

                ImgInfoF imgEVV = new ImgInfoF();
                imgEVV.CopyImgInfo(imgSrc);
                imgEVV.pImgMem = System.Runtime.InteropServices.Marshal.AllocHGlobal(imgEVV.rowpitch * imgEVV.height);

                float* ptr;
                ptr = (float*)imgSrc.GetImagePtr();
                for (int i = 0; i < n; ++i)
                {
                    for (int j = 0; j < n; ++j)
                    {
                        ptr[j] = (float)src[i, j];
                    }
                    ptr += n;
                }
                // The native routine reads imgSrc and writes eigenvalues into imgEVe and
                // eigenvectors into imgEVV; the copies below read only those two outputs.
                IppCls.IppFunction.UTEigenValuesVectors(imgSrc, imgEV, imgEVV, imgEVe);
                float* ptrf;
                ptrf = (float*)imgEVe.GetImagePtr();
                for (int i = 0; i < n; ++i)
                {
                    w[i] = ptrf[i];
                }

                float* ptr22;

                //获得特征向量矩阵
                ptr22 = (float*)imgEVV.GetImagePtr();
                for (int i = 0; i < n; ++i)
                {
                    for (int j = 0; j < n; ++j)
                    {
                        vt[i, j] = ptr22[j];
                    }
                    ptr22 += n;
                }

                // All four unmanaged buffers are released here, after every value has been copied
                // into the managed arrays.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(imgSrc.pImgMem);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(imgEV.pImgMem);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(imgEVV.pImgMem);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(imgEVe.pImgMem);
            }
        }
        /// <summary>
        /// Reads arrIn[j,i] with i over the row count and j over the column count, so it gives the
        /// transpose when arrIn is square, as in InvertMat; arrOut must be preallocated.
        /// </summary>
        public static void Transpose(double[,] arrIn, ref double[,] arrOut)
        {
            int m = arrIn.GetLength(0);
            int n = arrIn.GetLength(1);

            for (int i = 0; i < m; ++i)
            {
                for (int j = 0; j < n; ++j)
                {
                    arrOut[i,j] = arrIn[j,i];
                }
            }
        }
        /// <summary>
        /// The length comes from the row count, so arr needs at least as many columns as rows.
        /// </summary>
        public static void GetDiagonal(double[,] arr, out double[] diag)
        {
            int n = arr.GetLength(0);
            diag = new double[n];

            for (int i = 0; i < n; ++i)
            {
                diag[i] = arr[i, i];
            }
        }
        /// <summary>
        /// Solves through a decomposition given as values w (read with stride incw), matrix u and
        /// matrix v: x = sum over j of (u row j . b) / w_j times v row j. Terms whose |w_j| is at
        /// or below the threshold are dropped, so near-singular directions add nothing instead of
        /// dividing by almost zero. x must hold n entries when b is given, or n*m when b is null.
        /// </summary>
        public static void SVBkSb(int m, int n, double[] w, int incw,
                              double[,] u, double[,] v, double[] b,
                              ref double[] x)
        {
            double threshold = 0.0;
            int i, j;
            int min_m_n = Math.Min(m, n);

            for (j = 0; j < n; ++j)
                x[j] = 0.0;

            for (j = 0; j < min_m_n; ++j)
                threshold += w[j * incw];

            // The threshold is the sum of the first min(m,n) values of w scaled by this small
            // factor, so it grows with the magnitude of the values.
            threshold *= 4.440892098500626e-16;
            for (j = 0; j < min_m_n; ++j)
            {
                double wj = w[j * incw];
                if (Math.Abs(wj) > threshold)
                {
                    wj = 1 / wj;

                    double s = 0;
                    if (b != null)
                    {
                        for (i = 0; i < m; ++i)
                            s += u[j, i] * b[i];
                    }
                    else
                    {
                        // No b stands for the identity, so x receives the whole n x m result.
                        for (i = 0; i < n; ++i)
                            for (int k = 0; k < m; ++k)
                                x[i * m + k] += u[k, j] * wj * v[j, i];
                        continue;
                    }
                    s *= wj;

                    for (i = 0; i < n; ++i)
                    {
                        x[i] += s * v[j, i];
                    }
                }
            }
        }
        /// <summary>
        /// Cyclic Jacobi eigen-solver for a symmetric matrix that reads and overwrites only the
        /// upper triangle of A. On return W holds the eigenvalues in descending order and row j of
        /// V is the eigenvector for W[j]. The method always returns true.
        /// </summary>
        public static bool Jacobi(double[,]A, out double[] W, out  double[,] V)
        {
            int dim = A.GetLength(0);
            W = new double[dim];
            V = new double[dim, dim];
            int i, j, k, m;
            for (int ii = 0; ii < dim; ii++)
            {
                V[ii, ii] = 1.0;
            }
            int iter;
            // The loop stops at 30*dim*dim rotations or earlier once the largest off-diagonal
            // element is zero.
            int mmaxit = dim * dim * 30;
            iter = 0;
            int[] pind = new int[dim];
            int[] qind = new int[dim];
            double maxA = 0;
            // Caches, for each row i, the column pind[i] > i of its largest off-diagonal
            // magnitude, and for each column i the row qind[i] < i of its largest one. This lets
            // the pivot search scan O(dim) entries instead of the whole triangle.
            for (i = 0; i < dim; ++i)
            {
                W[i] = A[i, i];
                if (i < dim - 1)
                {
                    m = i + 1;
                    maxA = Math.Abs(A[i, m]);
                    for (j = i + 2; j < dim; ++j)
                    {
                        double Aij = Math.Abs(A[i, j]);
                        if (maxA < Aij)
                        {
                            maxA = Aij;
                            m = j;
                        }
                    }

                    pind[i] = m;
                }
                if (i > 0)
                {
                    m = 0;
                    maxA = Math.Abs(A[0, i]);
                    for (j = 1; j < i; ++j)
                    {
                        double Aji = Math.Abs(A[j, i]);
                        if (maxA < Aji)
                        {
                            maxA = Aji;
                            m = j;
                        }
                    }

                    qind[i] = m;
                }
            }

            // A 1x1 matrix has no off-diagonal element and is already diagonal.
            for (; iter < mmaxit && dim > 1; iter++)
            {
                //find index (k,l) of pivot p/

                k = 0;
                // The pivot (k,l) is the largest cached magnitude, taken over the row maxima and
                // then the column maxima.
                maxA = Math.Abs(A[0, pind[0]]);
                for (j = 1; j < dim - 1; ++j)
                {
                    double Apind = Math.Abs(A[j, pind[j]]);
                    if (maxA < Apind)
                    {
                        maxA = Apind;
                        k = j;
                    }
                }
                int l = pind[k];
                for (j = 1; j < dim; ++j)
                {
                    double xx = Math.Abs(A[qind[j], j]);
                    if (maxA < xx)
                    {
                        maxA = xx;
                        k = qind[j];
                        l = j;
                    }
                }

                double p = A[k, l];
                if (Math.Abs(p) <= 0.0)
                    break;


                //  cописание  угла  t=h/p, h=(p-y)/2;  y=ctg(2*fi)  
                double y = (W[l] - W[k]) * 0.5;
                // Rotation parameters come from p and half the diagonal gap y; d is always
                // positive, so c, s and t stay finite. Example: [[2,1],[1,2]] gives p=1, y=0, d=1,
                // r=sqrt 2, c=s=1/sqrt 2, t=1, so W becomes [1,3] and the sort gives [3,1] with
                // first eigenvector row [1/sqrt 2, 1/sqrt 2].
                double d = Math.Abs(y) + Hypot(p, y);

                double r = Hypot(p, d);

                double c = d / r;
                double s = p / r;
                double t = (p / d) * p;

                if (y < 0.0)
                {
                    s = -s;
                    t = -t;
                }
                // The pivot is zeroed directly and its effect moved onto the two diagonal entries
                // through t.
                A[k, l] = 0.0;

                W[k] -= t;
                W[l] += t;

                //A=RT*A*R  

                for (i = 0; i < k; i++)
                    Rotate(ref A, i, k, i, l, c, s);
                // The three ranges keep every index pair in upper-triangle order (row < column),
                // so the rotation never touches the lower triangle.
                for (i = k + 1; i < l; i++)
                    Rotate(ref A, k, i, i, l, c, s);
                for (i = l + 1; i < dim; i++)
                    Rotate(ref A, k, i, l, i, c, s);

                //  собственные векторы V=V*R   
                for (i = 0; i < dim; i++)
                    Rotate(ref V, k, i, l, i, c, s);

                //  определеие нового максимального элемента 
                for (j = 0; j < 2; j++)
                {
                    // Only rows and columns k and l changed, so only their cached maxima are
                    // recomputed; k is used as scratch inside, which is safe because m captured it
                    // first.
                    m = j == 0 ? k : l;
                    if (m < dim - 1)
                    {
                        k = m + 1;
                        maxA = Math.Abs(A[m, k]);
                        for (i = m + 2; i < dim; i++)
                        {
                            double Ami = Math.Abs(A[m, i]);
                            if (maxA < Ami)
                            {
                                maxA = Ami;
                                k = i;
                            }
                        }

                        pind[m] = k;
                    }
                    if (m > 0)
                    {
                        k = 0;
                        maxA = Math.Abs(A[0, m]);
                        for (i = 1; i < m; i++)
                        {
                            double xx = Math.Abs(A[i, m]);
                            if (maxA < xx)
                            {
                                maxA = xx;
                                k = i;
                            }

                        }
                        qind[m] = k;
                    }
                }//j 
            }//iter 
            //Cортировка 
            for (j = 0; j < dim - 1; ++j)
            {
                // Selection sort on W in descending order; each swap also swaps the matching rows
                // of V so pairs stay aligned.
                k = j;
                for (i = j + 1; i < dim; ++i)
                    if (W[k] < W[i])
                        k = i;

                if (j != k)
                {
                    double temp = W[k];
                    W[k] = W[j];
                    W[j] = temp;

                    for (i = 0; i < dim; i++)
                    {
                        double temp1 = V[k, i];
                        V[k, i] = V[j, i];
                        V[j, i] = temp1;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Applies a plane rotation to two elements: (B1,B2) becomes (B1*c - B2*s, B1*s + B2*c).
        /// Both are read before either is written.
        /// </summary>
        static void Rotate(ref double[,] A, int row1, int col1,
                  int row2, int col2, double c, double s)
        {
            double B1 = A[row1, col1];
            double B2 = A[row2, col2];

            A[row1, col1] = B1 * c - B2 * s;
            A[row2, col2] = B1 * s + B2 * c;
        }
        /// <summary>
        /// sqrt(a*a + b*b) computed by dividing by the larger magnitude so the square cannot
        /// overflow. Example: (3,4) gives 4*sqrt(1+0.5625) = 5, and (0,0) gives 0.
        /// </summary>
        static double Hypot(double a, double b)
        {
            a = Math.Abs(a);
            b = Math.Abs(b);

            if (a > b)
            {
                b /= a;
                return a * Math.Sqrt(1.0 + b * b);
            }

            if (b > 0)
            {
                a /= b;
                return b * Math.Sqrt(1.0 + a * a);
            }

            return 0.0;
        }
        #endregion
    }
}
