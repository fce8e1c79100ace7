/*
 * Estimates a mapping between two matched point lists with RANSAC: either a 3×3 projective
 * homography, optionally refined by Levenberg-Marquardt, or a pure x/y shift. Each public entry
 * point picks a kernel and error function by assigning the runKernel and computeErr fields, then
 * FindModel runs CalcModelByRANSAC, copies the inlier pairs into caller lists and, for the
 * homography, calls LMSolve. RANSAC draws samples either from all pairs or evenly from
 * per-quadrant lists, scores every candidate on all pairs by squared residual, and shortens its
 * iteration count as the inlier ratio rises. Homographies are scaled so model[8] is 1, and
 * WarpPoints, ComputeProjectiveError and the LM code all rely on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IPPPoint2D_32f = System.Drawing.PointF;
using System.Runtime.InteropServices;

namespace UT_Registration
{
    public partial class ProjectiveMatFinder
    {
        /// <summary>
        /// Signatures of the two interchangeable parts of RANSAC: an error function that writes one
        /// squared residual per pair, and a kernel that fits a model to a sample and returns false
        /// when it cannot.
        /// </summary>
        private delegate void ComputeErrorHandler(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2,                         // Input parameters
                                                  double[] model, out double[] err);                                    // Output parameters
        private delegate bool RunKernelHandler(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2,                         // Input parameters
                                               out double[] model);                                                         // Output parameters

        /// <summary>
        /// Both fields start as the projective pair; each public entry point reassigns both before
        /// FindModel, and FindInliers reads computeErr, so the pair in effect is whichever was set
        /// last on this instance.
        /// </summary>
        private ComputeErrorHandler computeErr = ComputeProjectiveError;

        private RunKernelHandler runKernel = RunProjectiveKernel;

        /// <summary>
        /// Returns nine homography coefficients mapping pt1 onto pt2 with model[8] = 1; RANSACPt1
        /// and RANSACPt2 receive the inlier pairs, and the quadrant lists steer sampling when any
        /// gold quadrant is nonempty.
        /// </summary>
        public double[] FindHomography(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2, List<float> error, double ransacReprojThreshold, int maxIters, double confidence, out double confidenceResult,
                                       List<System.Drawing.PointF> RANSACPt1, List<System.Drawing.PointF> RANSACPt2, List<List<System.Drawing.PointF>> quadrantGoldList, 
                                       List<List<System.Drawing.PointF>> quadrantInspectList, List<List<float>> quadrantErrorList, out OptimalModel ransacOptimalModel)
        {
            // Both fields must change together, since the projective error reads model[0..7] and
            // would run past the end of a two-element shift model.
            this.runKernel = RunProjectiveKernel;
            this.computeErr = ComputeProjectiveError;
            // useLM is passed as true, so FindModel refines the model on the inliers with
            // Levenberg-Marquardt.
            return FindModel(ransacReprojThreshold, pt1, pt2, error, maxIters, confidence, out confidenceResult, true, RANSACPt1, RANSACPt2, quadrantGoldList, quadrantInspectList, quadrantErrorList, out ransacOptimalModel);
        }

        /// <summary>
        /// Returns a two-element shift [dx, dy] to add to pt1 points; no LM refinement follows
        /// because LMSolve fits homography coefficients.
        /// </summary>
        public double[] FindXYShift(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2, List<float> error, double ransacReprojThreshold, int maxIters, double confidence, out double confidenceResult,
            List<System.Drawing.PointF> RANSACPt1, List<System.Drawing.PointF> RANSACPt2, List<List<System.Drawing.PointF>> quadrantGoldList, List<List<System.Drawing.PointF>> quadrantInspectList, List<List<float>> quadrantErrorList, 
            out OptimalModel ransacOptimalModel)
        {
            this.runKernel = RunXYKernel;
            this.computeErr = ComputeXYError;
            return FindModel(ransacReprojThreshold, pt1, pt2, error, maxIters, confidence, out confidenceResult, false, RANSACPt1, RANSACPt2, quadrantGoldList, quadrantInspectList, quadrantErrorList, out ransacOptimalModel);
        }

        /// <summary>
        /// Runs RANSAC with the current kernel pair, collects the inliers and, when useLM is set,
        /// refines in place; the returned array is the one RANSAC chose, so LM changes reach the
        /// caller through it.
        /// </summary>
        private double[] FindModel(double ransacReprojThreshold, System.Collections.Generic.List<System.Drawing.PointF> pt1, System.Collections.Generic.List<System.Drawing.PointF> pt2, List<float> error, int maxIters, double confidence, out double confidenceResult, bool useLM,
                                   List<System.Drawing.PointF> RANSACPt1, List<System.Drawing.PointF> RANSACPt2, List<List<System.Drawing.PointF>> quadrantGoldList, List<List<System.Drawing.PointF>> quadrantInspectList, List<List<float>> quadrantErrorList,
                                   out OptimalModel ransacOptimalModel)
        {
            // The output lists are cleared so they hold only this call's inliers.
            RANSACPt1.Clear();
            RANSACPt2.Clear();

            // The threshold is compared against squared distances, so 9 accepts pairs within 3
            // units; e.g. an offset of (2, 2) gives 8 and counts as an inlier.
            if (ransacReprojThreshold <= 0)
            {
                ransacReprojThreshold = 9;
            }

            bool[] mask;
            double[] err;
            double[] mdl;
            double errSum = 0;
            List<double> inlierErrors = new List<double>();

            // mask and err come back with one entry per input pair even when RANSAC fails, in
            // which case the mask is all false and mdl is all zeros.
            CalcModelByRANSAC(pt1, pt2, error, out mdl, out mask, out err, ransacReprojThreshold, maxIters, confidence, out confidenceResult, quadrantGoldList, quadrantInspectList, quadrantErrorList,
                              out ransacOptimalModel);
            // Pair order is kept, so the i-th RANSACPt1 entry still matches the i-th RANSACPt2
            // entry.
            for (int i = 0; i < pt1.Count; i++)
            {
                if (mask[i])
                {
                    RANSACPt1.Add(pt1[i]);
                    RANSACPt2.Add(pt2[i]);
                    errSum += err[i];
                    inlierErrors.Add(err[i]);
                }
            }

            errSum = errSum / RANSACPt1.Count;
            inlierErrors.Sort();
            // LMSolve overwrites mdl[0..7] in place, starting from the RANSAC estimate and fitting
            // only the inlier pairs.
            if (useLM)
                LMSolve(RANSACPt1, RANSACPt2, maxIters, mdl);

            return mdl;
        }

        /// <summary>
        /// Maps each point through the homography with model[8] taken as 1; e.g. with the identity
        /// except model[2] = 5, (1, 1) becomes (6, 1). The result is a new list in input order.
        /// </summary>
        public static void WarpPoints(List<IPPPoint2D_32f> ptIn, out List<IPPPoint2D_32f> ptOut, double[] model)
        {
            ptOut = new List<IPPPoint2D_32f>();
            int count = ptIn.Count;
            for (int i = 0; i < count; i++)
            {
                double x, y, z, wx, wy;
                x = ptIn[i].X;
                y = ptIn[i].Y;
                z = 1 / (model[6] * x + model[7] * y + 1);
                wx = (model[0] * x + model[1] * y + model[2]) * z;
                wy = (model[3] * x + model[4] * y + model[5]) * z;
                ptOut.Add(new IPPPoint2D_32f((float)(wx), (float)(wy)));
            }
        }

        /// <summary>
        /// Squared distance between each pt1 point mapped through the model and its pt2 partner;
        /// like WarpPoints it takes model[8] as 1, and pt2 must be at least as long as pt1.
        /// </summary>
        public static void ComputeProjectiveError(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2, // Input parameters
            double[] model, out double[] err)                                    // Output parameters
        {
            int count = pt1.Count;
            err = new double[count];
            for (int i = 0; i < count; i++)
            {
                double x = pt1[i].X;
                double y = pt1[i].Y;
                double d = 1.0f / (model[6] * x + model[7] * y + 1);
                double x1 = (model[0] * x + model[1] * y + model[2]) * d - pt2[i].X;
                double y1 = (model[3] * x + model[4] * y + model[5]) * d - pt2[i].Y;

                err[i] = (x1 * x1 + y1 * y1);

            }
        }

        public static void ComputeXYError(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2, // Input parameters
                                                  double[] model, out double[] err)                                    // Output parameters
        {
            int count = pt1.Count;
            err = new double[count];
            for (int i = 0; i < count; i++)
            {
                // The shift is added to pt1, as RunXYKernel computes it: the mean of pt2 minus pt1.
                double x1 = pt1[i].X + model[0] - pt2[i].X;
                double y1 = pt1[i].Y + model[1] - pt2[i].Y;
                // Squared distance, in the same units as the projective error, so one threshold
                // serves both model kinds.
                err[i] = (x1 * x1 + y1 * y1);
            }
        }

        /// <summary>
        /// Picks count distinct random indices and copies the matching pt1, pt2 and error entries
        /// so they stay aligned; error must be as long as pt1. It fails with empty outputs when
        /// fewer than count points exist, which also lets the redraw loop below always finish.
        /// </summary>
        private static bool GetSubset(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2, List<float> error, out List<IPPPoint2D_32f> pt1s,
                                      out List<IPPPoint2D_32f> pt2s, out List<float> errors, int count, Random rnd)
        {
            pt1s = new List<IPPPoint2D_32f>();
            pt2s = new List<IPPPoint2D_32f>();
            errors = new List<float>();
            if (pt1.Count < count)
            {
                return false;
            }

            List<Int32> idx = new List<Int32>();
            for (int i = 0; i < count; i++)
            {
                int j = rnd.Next(0, pt1.Count);
                while (idx.Contains(j)) // disallow the same points from reappearing
                {
                    j = rnd.Next(0, pt1.Count);
                }
                idx.Add(j);
                pt1s.Add(pt1[j]);
                pt2s.Add(pt2[j]);
                errors.Add(error[j]);
            }
            return true;
        }

        /// <summary>
        /// L-M 알고리즘
        /// </summary>
        private static int LMSolve(System.Collections.Generic.List<System.Drawing.PointF> pt1, System.Collections.Generic.List<System.Drawing.PointF> pt2, int maxIters, double[] H)
        {
            // H holds nine coefficients; only the first eight are optimized and H[8] stays fixed,
            // matching the +1 term in ComputeLMErr's denominator. Returns the iteration count,
            // negated when maxIters ended it, or -1 if ComputeLMErr fails.
            int param_1_len = H.GetLength(0);
            int param_2_len = param_1_len - 1;
            int ptLen = pt1.Count;

            // Two residuals per point (x then y), so the Jacobian has 2N rows and eight columns.
            double[] rrr = new double[ptLen * 2];
            double[,] JJJ = new double[ptLen * 2, param_2_len];

            double[] Hh = new double[param_2_len];
            System.Array.Copy(H, Hh, param_2_len);

            if (ComputeLMErr(pt1, pt2, Hh, ref rrr, ref JJJ, true) == false) return -1;

            // errmnow is the sum of squared residuals at the currently accepted parameters.
            double errmnow = Math.Pow(MatFunctions.Norm(rrr, 2), 2);

            int IterationEvaluate = 2;

            double[,] JTJ;
            double[] JTr;
            // Normal equations: JTJ is the 8×8 product of the Jacobian with itself and JTr the
            // gradient term; both are rebuilt only when a step is accepted.
            MatFunctions.MulTransposed(JJJ, out JTJ, true);
            MatFunctions.MulMat(JJJ, rrr, out JTr, true);

            double[] diagJTJ;
            // The damping below scales lamda by this diagonal, taken once from the starting
            // parameters and not refreshed after accepted steps.
            MatFunctions.GetDiagonal(JTJ, out diagJTJ);

            // lamda is the damping factor; nu is the floor below which it drops to zero, turning
            // the next solve into an undamped Gauss-Newton step.
            double lamda = 1f;
            double nu = 0.75f;

            int iter = 0;
            double[,] JTJ2 = new double[param_2_len, param_2_len];


            double[] Hhh = new double[param_2_len];

            double[] dH = new double[param_2_len];

            double[] rrrh = new double[ptLen * 2];
            double[,] JJJ2 = new double[ptLen * 2, param_2_len];

            while (true)
            {
                // JTJ is copied first so damping never accumulates in it across trials.
                System.Array.Copy(JTJ, JTJ2, JTJ.Length);
                for (int i = 0; i < param_2_len; i++)
                {
                    JTJ2[i, i] += (lamda * diagJTJ[i]);
                }

                // dH solves (JTJ + lamda·diag) dH = JTr; it is subtracted because residuals are
                // model minus target.
                Solve(JTJ2, JTr, ref dH);

                for (int i = 0; i < param_2_len; i++)
                {
                    Hhh[i] = Hh[i] - dH[i];
                }

                // Trial residuals need no Jacobian; the Jacobian is recomputed only if the trial
                // is accepted.
                if (ComputeLMErr(pt1, pt2, Hhh, ref rrrh, ref JJJ2, false) == false) return -1;

                IterationEvaluate++;

                double errmtrial = Math.Pow(MatFunctions.Norm(rrrh, 2), 2);

                double[] c;
                // predictedDecrease = dH·(2·JTr − JTJ·dH), the drop the quadratic model expects;
                // rho compares the real drop with it, dividing by 1 when the prediction is near
                // zero.
                MatFunctions.MulMat(JTJ, dH, -1, JTr, 2, out c);//c = JTJ*dH*-1 + JTr*2;
                double predictedDecrease = Enumerable.Sum(Enumerable.Range(0, c.Length), (i => (dH[i] * c[i])));
                double rho = (errmnow - errmtrial) / (Math.Abs(predictedDecrease) > 2.220446049250313e-16 ? predictedDecrease : 1.0f);

                // Good agreement halves the damping, and once it falls below nu it becomes zero;
                // e.g. from the start, 1 → 0.5, which is below 0.75, so 0.
                if (rho > 0.75)
                {
                    lamda *= 0.5;
                    if (lamda < nu)
                        lamda = 0;
                }
                else if (rho < 0.25)
                {
                    // Poor agreement grows the damping by a factor from the actual error change
                    // over the linear term, plus 2, clamped to [2, 10].
                    double stepDotJTr = Enumerable.Sum(Enumerable.Range(0, c.Length), (i => (dH[i] * JTr[i])));
                    double lamdaScale = (errmtrial - errmnow) / (Math.Abs(stepDotJTr) > 2.220446049250313e-16 ? stepDotJTr : 1.0f) + 2;
                    lamdaScale = Math.Min(Math.Max(lamdaScale, 2.0f), 10.0f);

                    // Growing from zero damping needs a fresh scale: lamda and nu become the
                    // reciprocal of the largest diagonal entry of JTJ's inverse, and the growth
                    // factor is halved.
                    if (lamda == 0)
                    {
                        MatFunctions.InvertMat(JTJ, ref JTJ2);
                        double maxval = 2.220446049250313e-16;
                        for (int i = 0; i < param_2_len; i++)
                        {
                            maxval = Math.Max(maxval, Math.Abs(JTJ2[i, i]));
                        }

                        nu = lamda = 1.0 / maxval;
                        lamdaScale *= 0.5f;
                    }

                    lamda *= lamdaScale;
                }

                // A trial is kept only if it lowers the error; otherwise Hh stays and the next
                // pass retries with the new damping.
                if (errmtrial < errmnow)
                {
                    IterationEvaluate++;
                    errmnow = errmtrial;
                    Hh = Hhh;
                    // Hhh gets a new buffer so the next trial cannot overwrite the accepted
                    // parameters Hh now refers to.
                    Hhh = new double[param_2_len];
                    if (ComputeLMErr(pt1, pt2, Hh, ref rrr, ref JJJ, true) == false) return -1;

                    MatFunctions.MulTransposed(JJJ, out JTJ, true);
                    MatFunctions.MulMat(JJJ, rrr, out JTr, true);
                }

                iter++;
                // Stops at maxIters or when the step or the accepted residual falls below the
                // tolerance; one trial always runs, so maxIters of zero or less returns 1.
                if (!(iter < maxIters && MatFunctions.Norm(dH, 0) >= 1.1920928955078125e-07 && MatFunctions.Norm(rrr, 0) >= 1.1920928955078125e-07))
                {
                    // The refined eight coefficients go back into the caller's array.
                    System.Array.Copy(Hh, H, param_2_len);
                    if (iter == maxIters)
                        iter = -iter;
                    return iter;
                }
            }
        }

        /// <summary>
        /// Solves src · dst = src2 from the Jacobi decomposition of a copy of src, passing the same
        /// vectors as both factors to SVBkSb, which relies on src being symmetric; src itself is
        /// only read.
        /// </summary>
        private static void Solve(double[,] src, double[] src2, ref double[] dst)//symmetric matrix
        {
            int n = src.GetLength(0);
            double[,] src_temp = new double[n, n];

            System.Array.Copy(src, src_temp, src.Length);

            double[] srcw;

            double[,] srcu;

            MatFunctions.Jacobi(src_temp, out srcw, out srcu);
            MatFunctions.SVBkSb(n, n, srcw, 1, srcu, srcu, src2, ref dst);
        }

        /// <summary>
        /// Fills err with each point's x and y residuals at err[2i] and err[2i+1] and, when needJ
        /// is set, the matching Jacobian rows for param[0..7], with param[8] taken as 1; it returns
        /// true in every case.
        /// </summary>
        private static bool ComputeLMErr(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2, double[] param, ref double[] err, ref double[,] J, bool needJ)
        {
            {
                int i, count = pt1.Count;
                for (i = 0; i < count; i++)
                {
                    int j = i * 2, k = j + 1;
                    double x = pt1[i].X, y = pt1[i].Y;
                    double w = param[6] * x + param[7] * y + 1.0;
                    // A near-zero denominator sets w to 0, which maps the point to the origin
                    // instead of dividing by zero.
                    w = Math.Abs(w) > 2.220446049250313e-16 ? 1.0 / w : 0;
                    double x1 = (param[0] * x + param[1] * y + param[2]) * w;
                    double y1 = (param[3] * x + param[4] * y + param[5]) * w;
                    err[j] = x1 - pt2[i].X;
                    err[k] = y1 - pt2[i].Y;


                    if (needJ)
                    {
                        // Derivatives of x1 = (p0·x + p1·y + p2)·w: x·w, y·w and w for p0..p2,
                        // zero for p3..p5, and −x·w·x1, −y·w·x1 for p6 and p7 through the
                        // denominator; the y row mirrors this.
                        J[j, 0] = x * w; J[j, 1] = y * w; J[j, 2] = w; J[j, 3] = J[j, 4] = J[j, 5] = 0;
                        J[j, 6] = -x * w * x1; J[j, 7] = -y * w * x1;
                        J[k, 0] = J[k, 1] = J[k, 2] = 0; J[k, 3] = x * w; J[k, 4] = y * w; J[k, 5] = w;
                        J[k, 6] = -x * w * y1; J[k, 7] = -y * w * y1;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Draws samples, fits one candidate per draw with runKernel, scores it on all pairs with
        /// FindInliers and keeps the one with the most inliers; returns false if no candidate gets
        /// any inlier.
        /// </summary>
        private bool CalcModelByRANSAC(List<System.Drawing.PointF> pt1, List<System.Drawing.PointF> pt2, List<float> error, out double[] model, out bool[] mask, out double[] err,
            double ransacReprojThreshold, int maxIters, double confidence, out double confidenceResult, List<List<System.Drawing.PointF>> quadrantGoldList, List<List<System.Drawing.PointF>> quadrantInspectList,
            List<List<float>> quadrantErrorList, out OptimalModel ransacOptimalModel)
        {
            bool flag = false;
            confidenceResult = 0;
            // An out-of-range confidence falls back to 0.99.
            if (confidence < 0 || confidence > 1)
            {
                confidence = 0.99;
            }

            // Quadrant sampling is used when any gold quadrant holds points; otherwise samples
            // come from the whole set.
            bool quadrantValid = false;
            for (int j = 0; j < quadrantGoldList.Count; j++)
            {
                if (quadrantGoldList[j].Count > 0)
                {
                    quadrantValid = true;
                    break;
                }
            }
            // Sample size depends on the number of quadrants, not on points: 6 for up to 40
            // quadrants, 40 otherwise.
            int modelPoints = quadrantGoldList.Count <= 40 ? 6 : 40;

            int choosedModelPoints;
            int verifyQuadrantCnt = 0;
            if (quadrantGoldList.Count > 0)
            {
                // E.g. 4 quadrants give 6 / 4 = 1, so every quadrant with at least one gold point
                // is counted in verifyQuadrantCnt.
                choosedModelPoints = modelPoints / quadrantGoldList.Count;
                for (int j = 0; j < quadrantGoldList.Count; j++)
                {
                    if (quadrantGoldList[j].Count >= choosedModelPoints)
                    {
                        verifyQuadrantCnt++;
                    }
                }
            }
            else
            {
                choosedModelPoints = pt1.Count;
                verifyQuadrantCnt = 1;
            }

            int count = pt1.Count;
            int maxInliers = 0;
            // Outputs are set before any early return, so callers always get a nine-element zero
            // model and count-length mask and err on failure.
            model = new double[9];
            mask = new bool[count];
            err = new double[count];
            ransacOptimalModel = new OptimalModel();
            ransacOptimalModel.mask = mask;
            ransacOptimalModel.model = model;
            ransacOptimalModel.err = err;
            ransacOptimalModel.inlierNumber = 0;
            ransacOptimalModel.Confidence = 0;
            ransacOptimalModel.inspectPts = new List<System.Drawing.PointF>();
            ransacOptimalModel.goldPts = new List<System.Drawing.PointF>();

            // Too few pairs for one sample: fail at once.
            if (count < modelPoints)
            {
                return flag;
            }

            bool[] bestMask = new bool[count];
            List<double> bestErr = new List<double>(count);
            double[] bestModel = model;
            int iterCount = System.Math.Max(maxIters, 1);
            // A fixed seed makes the same input draw the same samples and give the same model.
            System.Random rnd = new Random(1);

            List<IPPPoint2D_32f> ptfromTemp = new List<IPPPoint2D_32f>();
            List<IPPPoint2D_32f> pttoTemp = new List<IPPPoint2D_32f>();
            double lastMeanErr = double.MaxValue;
            for (int j = 0; j < iterCount; j++)
            {
                List<IPPPoint2D_32f> ptfrom1 = new List<IPPPoint2D_32f>();
                List<IPPPoint2D_32f> ptto1 = new List<IPPPoint2D_32f>();
                List<float> error1;
                bool subsetValid = false;
                if (!quadrantValid)
                {
                    subsetValid = GetSubset(pt1, pt2, error, out ptfrom1, out ptto1, out error1, modelPoints, rnd);
                }
                else
                {
                    ptfrom1 = new List<IPPPoint2D_32f>();
                    ptto1 = new List<IPPPoint2D_32f>();
                    error1 = new List<float>();

                    // Each quadrant gets an equal share; with 4 counted quadrants and 6 model
                    // points that is ceil(1.5) = 2 pairs, so a sample may exceed modelPoints, and
                    // a quadrant with fewer inspect points than its share adds nothing.
                    int pointsPerQuadrant = (int)System.Math.Ceiling(modelPoints / (float)verifyQuadrantCnt);
                    for (int j2 = 0; j2 < quadrantInspectList.Count; j2++)
                    {
                        subsetValid = true;
                        List<IPPPoint2D_32f> ptfrom2;
                        List<IPPPoint2D_32f> ptto2;
                        List<float> error2;
                        bool gotSubset = GetSubset(quadrantInspectList[j2], quadrantGoldList[j2], quadrantErrorList[j2], out ptfrom2, out ptto2, out error2, pointsPerQuadrant, rnd);
                        if (gotSubset)
                        {
                            ptfrom1.AddRange(ptfrom2);
                            ptto1.AddRange(ptto2);
                            error1.AddRange(error2);
                        }
                    }
                }

                if (quadrantValid)
                {
                    // A quadrant sample is usable with at least five pairs, whatever the
                    // per-quadrant results.
                    subsetValid = ptfrom1.Count >= 5;
                }
                if (!subsetValid)
                {
                    // No sample on the first pass means no model at all; on later passes the loop
                    // stops and keeps the best so far.
                    if (j == 0)
                    {
                        return false;
                    }
                    break;
                }

                #region RunKernel
                double[] kernelModel;
                // The kernel may fail, e.g. the projective one when a sample has no spread along
                // an axis; that draw is then skipped.
                bool kernelOk = runKernel(ptfrom1, ptto1, out kernelModel);
                #endregion RunKernel

                if (kernelOk)
                {
                    bool[] inlierMask;
                    double[] err2;
                    // Each candidate is scored on every pair, not only on its sample.
                    int inlierCount = FindInliers(pt1, pt2, kernelModel, out inlierMask, out err2, ransacReprojThreshold);
                    double meanErr = err2.Average();
                    // Candidates are ranked by inlier count; the mean error over all points only
                    // breaks a tie.
                    if (inlierCount > maxInliers || (inlierCount == maxInliers && meanErr < lastMeanErr))
                    {
                        bestMask = inlierMask;
                        bestModel = kernelModel;
                        bestErr = new List<double>(err2);

                        maxInliers = inlierCount;
                        ptfromTemp.Clear();
                        pttoTemp.Clear();
                        ptfromTemp.AddRange(ptfrom1);
                        pttoTemp.AddRange(ptto1);
                        // E.g. 80 inliers of 100 give confidenceResult 0.8 and an outlier ratio of
                        // 0.2 for the iteration update.
                        confidenceResult = (double)inlierCount / count;
                        // The new bound is never above the current iterCount, so the loop can only
                        // shorten.
                        iterCount = RANSACUpdateNumIters(confidence, (double)(count - inlierCount) / count, modelPoints, iterCount);
                        lastMeanErr = meanErr;
                    }
                }
            }

            if (maxInliers > 0)
            {
                model = bestModel;
                err = bestErr.ToArray();
                mask = bestMask;
                flag = true;

                ransacOptimalModel.model = bestModel;
                ransacOptimalModel.err = err;
                ransacOptimalModel.mask = mask;
                ransacOptimalModel.inlierNumber = maxInliers;
                // Confidence stores the requested confidence, not the inlier fraction in
                // confidenceResult.
                ransacOptimalModel.Confidence = confidence;
                // inspectPts and goldPts keep the sample that produced the best model.
                ransacOptimalModel.inspectPts.AddRange(ptfromTemp);
                ransacOptimalModel.goldPts.AddRange(pttoTemp);
            }

            return flag;
        }

        /// <summary>
        /// Draws needed so that, with probability p, one sample of modelPoints pairs is all inliers
        /// at outlier ratio ep: log(1 − p) / log(1 − (1 − ep)^modelPoints), capped at maxIters.
        /// E.g. p = 0.99, ep = 0.2, modelPoints = 6: 0.8^6 ≈ 0.262, so −4.605 / −0.304 ≈ 15.
        /// </summary>
        private static int RANSACUpdateNumIters(double p, double ep, int modelPoints, int maxIters)
        {
            p = Math.Max(p, 0.0);
            p = Math.Min(p, 1.0);
            ep = Math.Max(ep, 0.0);
            ep = Math.Min(ep, 1.0);
            // Keeping 1 − p above zero keeps the log finite when p is 1.
            double num = Math.Max(1.0 - p, 2.2250738585072014e-308);
            double denom = 1.0 - Math.Pow(1.0 - ep, modelPoints);
            // With no outliers the denominator is zero, and returning 0 ends the RANSAC loop at
            // once.
            if (denom < 2.2250738585072014e-308)
            {
                return 0;
            }

            num = Math.Log(num);
            denom = Math.Log(denom);
            // The cap also applies when the estimate would reach or exceed maxIters.
            if (denom >= 0.0 || -num >= maxIters * -denom)
            {
                return maxIters;
            }
            return (int)Math.Round(num / denom);
        }

        /// <summary>
        /// Scores with whichever error function computeErr holds; a pair is an inlier when its
        /// squared error is at most thresh.
        /// </summary>
        private int FindInliers(List<System.Drawing.PointF> pt1, List<System.Drawing.PointF> pt2, double[] model, out bool[] mask, out double[] err, double thresh)
        {
            this.computeErr(pt1, pt2, model, out err);
            int count = pt1.Count;
            mask = new bool[count];
            int inlierCount = 0;
            for (int j = 0; j < count; j++)
            {
                if (err[j] <= thresh)
                {
                    mask[j] = true;
                    inlierCount++;
                }
            }
            return inlierCount;
        }
        /// <summary>
        /// Fits a homography to the sample by the normalized direct linear method: points are
        /// centered and scaled per axis, each pair adds two rows to a 9×9 normal matrix, the
        /// solution vector is read from its decomposition, then denormalized and scaled so model[8]
        /// = 1.
        /// </summary>
        public static unsafe bool RunProjectiveKernel(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2, // Input parameters
                                                                out double[] model)       
        {
            int count = 9;
            int countSqrt = (int)Math.Sqrt(count);
            model = new double[count]; // Output parameters
            double[] AtAWHat;
            double[,] AtAWMat;

            int N = pt1.Count;
            IPPPoint2D_32f ptSrcMean = new IPPPoint2D_32f(0, 0);
            IPPPoint2D_32f ptDstMean = new IPPPoint2D_32f(0, 0);
            for (int i = 0; i < N; i++)
            {
                ptSrcMean.X += pt1[i].X;
                ptSrcMean.Y += pt1[i].Y;
                ptDstMean.X += pt2[i].X;
                ptDstMean.Y += pt2[i].Y;
            }
            ptDstMean.X /= N;
            ptDstMean.Y /= N;
            ptSrcMean.X /= N;
            ptSrcMean.Y /= N;
            // Per-axis scale is the reciprocal of the mean absolute deviation; e.g. source x
            // values 0, 2 and 4 have mean 2 and deviation sum 4, so the scale is 3 / 4 = 0.75 and
            // they become −1.5, 0 and 1.5.
            IPPPoint2D_32f ptNorm0 = new IPPPoint2D_32f(0, 0);
            IPPPoint2D_32f ptNorm1 = new IPPPoint2D_32f(0, 0);
            for (int i = 0; i < N; i++)
            {
                ptNorm0.X += Math.Abs(pt1[i].X - ptSrcMean.X);
                ptNorm0.Y += Math.Abs(pt1[i].Y - ptSrcMean.Y);
                ptNorm1.X += Math.Abs(pt2[i].X - ptDstMean.X);
                ptNorm1.Y += Math.Abs(pt2[i].Y - ptDstMean.Y);
            }

            // If all points share an x or a y on either side the scale is undefined, so the sample
            // is rejected; an empty sample is rejected here too.
            if (Math.Abs(ptNorm1.X) < 2.220446049250313e-16 || Math.Abs(ptNorm1.Y) < 2.220446049250313e-16 || Math.Abs(ptNorm0.X) < 2.220446049250313e-16 || Math.Abs(ptNorm0.Y) < 2.220446049250313e-16)
            {
                return false;
            }

            ptNorm1.X = N / ptNorm1.X;
            ptNorm1.Y = N / ptNorm1.Y;
            ptNorm0.X = N / ptNorm0.X;
            ptNorm0.Y = N / ptNorm0.Y;

            // TinvData undoes the destination normalization and T0Data applies the source one, so
            // Tinv · Hn · T0 maps raw coordinates.
            double[] TinvData = { 1.0 / ptNorm1.X, 0, ptDstMean.X,
                                  0, 1.0 / ptNorm1.Y, ptDstMean.Y,
                                  0, 0, 1 };
            double[] T0Data = { ptNorm0.X, 0, -ptSrcMean.X * ptNorm0.X,
                                0, ptNorm0.Y, -ptSrcMean.Y * ptNorm0.Y,
                                0, 0, 1 };
            AtAWHat = new double[count];
            AtAWMat = new double[count, count];

            #region Compute AtA
            IPPPoint2D_32f ptTemp;
            double x1_, y1_, x0, y0;
            double[] rowf;
            double[] row2f;
            for (int i = 0; i < N; i++)
            {
                ptTemp = pt2[i];
                x1_ = (ptTemp.X - ptDstMean.X) * ptNorm1.X;
                y1_ = (ptTemp.Y - ptDstMean.Y) * ptNorm1.Y;
                ptTemp = pt1[i];
                x0 = (ptTemp.X - ptSrcMean.X) * ptNorm0.X;
                y0 = (ptTemp.Y - ptSrcMean.Y) * ptNorm0.Y;

                // Each pair gives two linear constraints on the nine entries; only the upper
                // triangle is summed, then mirrored below.
                rowf = new double[] { x0, y0, 1, 0, 0, 0, -x1_ * x0, -x1_ * y0, -x1_ };
                row2f = new double[] { 0, 0, 0, x0, y0, 1, -y1_ * x0, -y1_ * y0, -y1_ };

                for (int j = 0; j < count; j++)
                {
                    for (int k = j; k < count; k++)
                    {
                        AtAWMat[j, k] += rowf[j] * rowf[k] + row2f[j] * row2f[k];
                    }
                }
            }
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    AtAWMat[i, j] = AtAWMat[j, i];
                }
            }
            #endregion Compute AtA
            #region JacobiImpl_(AtAWMat, W, V) when count 9
            double[] V = new double[count];
            double[,] V_ = new double[count, count];
            int n = 8;
            int m = 10;
            int l = n * m;
            int datasize = 32;
            // Scratch space of 9·80 + 9·40 + 32 = 1112 bytes for JacobiImpl_, freed right after
            // the call.
            IntPtr buf = Marshal.AllocHGlobal(count * l + count * 5 * n + datasize);


            // fixed pins the managed arrays so their addresses stay valid during the native call.
            fixed (double* ptrAtAWMat = &AtAWMat[0, 0])
            fixed (double* ptrV = &V[0])
            fixed (double* ptrV_ = &V_[0, 0])
            {
                // Row steps are passed as count * n = 72, the byte length of a row of nine
                // doubles.
                JacobiImpl_((IntPtr)ptrAtAWMat, count * n, (IntPtr)ptrV, (IntPtr)ptrV_, count * n, count, buf);
            }
            #endregion JacobiImpl_(AtAWMat, W, V) when count 9
            Marshal.FreeHGlobal(buf);
            // The last row of V_ is taken as the homography vector in normalized coordinates.
            for (int i = 0; i < count; i++)
            {
                AtAWHat[i] = V_[count - 1, i];
            }

            // Composes Tinv · h · T0 as 3×3 matrices.
            MatFunctions.MulMat(TinvData, AtAWHat, countSqrt, out V);
            MatFunctions.MulMat(V, T0Data, countSqrt, out AtAWHat);

            // Dividing by the last entry makes model[8] equal 1, as the error and warp functions
            // expect.
            double x = AtAWHat[count - 1];

            for (int i = 0; i < count; i++)
            {
                model[i] = AtAWHat[i] / x;
            }
            return true;
        }

        /// <summary>
        /// The shift is the mean of pt2 − pt1 over the sample; e.g. pairs offset by (1, 2) and (3,
        /// 4) give (2, 3). An empty sample gives (0, 0), and it reports success in every case.
        /// </summary>
        private static bool RunXYKernel(List<IPPPoint2D_32f> pt1, List<IPPPoint2D_32f> pt2,// Input parameters
                                                  out double[] model)                                    // Output parameters
        {
            double sumX = 0;
            double sumY = 0;
            double count = pt1.Count;

            for (int i = 0; i < count; i++)
            {
                sumX += pt2[i].X - pt1[i].X;
                sumY += pt2[i].Y - pt1[i].Y;
            }
            model = new double[2];
            if (count > 0)
            {
                model[0] = sumX / count;
                model[1] = sumY / count;
            }
            return true;
        }
        private static void swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }
        /// <summary>
        /// Rotates the pair (v0, v1) in place by the angle whose sine and cosine are s and c.
        /// </summary>
        private static void rotate(ref double v0, ref double v1, double s, double c)
        {
            double _v0 = v0;
            double _v1 = v1;
            v0 = _v0 * c - _v1 * s;
            v1 = _v0 * s + _v1 * c;
        }
    }
}
