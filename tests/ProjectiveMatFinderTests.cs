/*
 * Checks ProjectiveMatFinder on scenes built from the known homography H. A seeded random scene of
 * 40 pairs with small noise and five moved gold points drives the FindHomography tests, with and
 * without quadrant sections. Further tests check the XY shift fit on a grid, the warp and error
 * helpers against hand-worked numbers, the six-point kernel, and the result when there are too few
 * pairs.
 */
using System.Collections.Generic;
using System.Drawing;
using UT_Registration;
using Xunit;

public class ProjectiveMatFinderTests
{
    /// <summary>
    /// Row-major 3 x 3 with the last entry 1; WarpAndErrorsAgreeWithTheModel checks that a point
    /// maps to ((h0·x + h1·y + h2) / w, (h3·x + h4·y + h5) / w) with w = h6·x + h7·y + 1.
    /// </summary>
    static readonly double[] H = { 1.02, 0.05, 12, -0.03, 0.98, -7, 1e-4, -5e-5, 1 };

    static List<PointF> Grid(int count)
    {
        var points = new List<PointF>();
        for (int i = 0; i < count; i++)
            points.Add(new PointF(20 + 61 * (i % 8), 15 + 47 * (i / 8) + 5 * (i % 3)));
        return points;
    }

    static List<List<PointF>> NoSections()
    {
        return new List<List<PointF>>();
    }

    // 40 pairs over 500 x 400 with up to 0.3 px of noise; every eighth gold point is moved by (60, -45).
    static void NoisyScene(out List<PointF> inspect, out List<PointF> gold, out List<float> error)
    {
        // A fixed seed makes the scene the same on every run.
        var rnd = new System.Random(9);
        inspect = new List<PointF>();
        error = new List<float>();
        for (int i = 0; i < 40; i++)
        {
            inspect.Add(new PointF((float)(rnd.NextDouble() * 500), (float)(rnd.NextDouble() * 400)));
            error.Add(0);
        }
        ProjectiveMatFinder.WarpPoints(inspect, out gold, H);
        for (int i = 0; i < 40; i++)
        {
            float dx = (float)(rnd.NextDouble() * 0.4 - 0.2), dy = (float)(rnd.NextDouble() * 0.4 - 0.2);
            // Pairs 0, 8, 16, 24 and 32 become outliers, which leaves the 35 inliers the tests
            // expect.
            if (i % 8 == 0)
            {
                dx += 60;
                dy -= 45;
            }
            gold[i] = new PointF(gold[i].X + dx, gold[i].Y + dy);
        }
    }

    static double[] FindHomography(bool sections, double threshold, double confidence, out List<PointF> inspect, out List<PointF> gold,
                                   out List<PointF> in1, out List<PointF> in2, out OptimalModel best)
    {
        List<float> error;
        NoisyScene(out inspect, out gold, out error);
        var quadrantGold = NoSections();
        var quadrantInspect = NoSections();
        var quadrantError = new List<List<float>>();
        // Each point goes to quadrant (x < 250 ? 0 : 1) + (y < 200 ? 0 : 2); for instance (300,
        // 100) lands in 1. Without sections the loop does not run and the three lists stay empty.
        for (int q = 0; sections && q < 4; q++)
        {
            quadrantGold.Add(new List<PointF>());
            quadrantInspect.Add(new List<PointF>());
            quadrantError.Add(new List<float>());
            for (int i = 0; i < 40; i++)
                if ((inspect[i].X < 250 ? 0 : 1) + (inspect[i].Y < 200 ? 0 : 2) == q)
                {
                    quadrantGold[q].Add(gold[i]);
                    quadrantInspect[q].Add(inspect[i]);
                    quadrantError[q].Add(error[i]);
                }
        }
        in1 = new List<PointF>();
        in2 = new List<PointF>();
        double confidenceResult;
        return new ProjectiveMatFinder().FindHomography(inspect, gold, error, threshold, 2000, confidence, out confidenceResult,
            in1, in2, quadrantGold, quadrantInspect, quadrantError, out best);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HomographyLeavesOutliersOutAndIsRefinedToTheNoise(bool sections)
    {
        List<PointF> inspect, gold, in1, in2;
        OptimalModel best;
        double[] model = FindHomography(sections, 9, 0.99, out inspect, out gold, out in1, out in2, out best);

        // The inlier count shows both in the output lists and in best.
        Assert.Equal(35, in1.Count);
        Assert.Equal(35, best.inlierNumber);
        for (int i = 0; i < 40; i++)
            Assert.Equal(i % 8 != 0, in1.Contains(inspect[i]) && in2.Contains(gold[i]));
        // Refined by least squares on the inliers, the model fits them at least as well as H does.
        double[] err, errH;
        ProjectiveMatFinder.ComputeProjectiveError(in1, in2, model, out err);
        ProjectiveMatFinder.ComputeProjectiveError(in1, in2, H, out errH);
        // Since the inliers carry noise, the refined model should fit them no worse on average
        // than H itself.
        Assert.True(System.Linq.Enumerable.Average(err) <= System.Linq.Enumerable.Average(errH));
    }

    [Fact]
    public void ThresholdAndConfidenceOutOfRangeFallBack()
    {
        List<PointF> inspect, gold, in1, in2;
        OptimalModel best;
        // A threshold of 0 and a confidence of 1.5 still give the 35 inliers, and best reports
        // 0.99 as the confidence used.
        FindHomography(false, 0, 1.5, out inspect, out gold, out in1, out in2, out best);
        Assert.Equal(35, in1.Count);
        Assert.Equal(0.99, best.Confidence);
    }

    [Fact]
    public void XYShiftLandsInspectionOnGoldAndLeavesOutliersOut()
    {
        List<PointF> inspect = Grid(40), gold = new List<PointF>();
        var error = new List<float>();
        for (int i = 0; i < 40; i++)
        {
            // Every eighth pair is off by (50, 50) and the rest by (5.5, −3).
            float dx = i % 8 == 0 ? 50 : 5.5f, dy = i % 8 == 0 ? 50 : -3;
            gold.Add(new PointF(inspect[i].X + dx, inspect[i].Y + dy));
            error.Add(0);
        }
        var in1 = new List<PointF>();
        var in2 = new List<PointF>();
        double confidence;
        OptimalModel best;
        double[] shift = new ProjectiveMatFinder().FindXYShift(inspect, gold, error, 9, 2000, 0.99, out confidence,
            in1, in2, NoSections(), NoSections(), new List<List<float>>(), out best);

        Assert.Equal(5.5, shift[0], 4);
        Assert.Equal(-3, shift[1], 4);
        Assert.Equal(35, in1.Count);
        for (int i = 0; i < 40; i++)
            Assert.Equal(i % 8 != 0, in1.Contains(inspect[i]) && in2.Contains(gold[i]));
    }

    [Fact]
    public void WarpAndErrorsAgreeWithTheModel()
    {
        List<PointF> inspect = Grid(3), gold;
        ProjectiveMatFinder.WarpPoints(inspect, out gold, H);
        double x = inspect[1].X, y = inspect[1].Y, w = H[6] * x + H[7] * y + 1;
        Assert.Equal((H[0] * x + H[1] * y + H[2]) / w, gold[1].X, 3);
        Assert.Equal((H[3] * x + H[4] * y + H[5]) / w, gold[1].Y, 3);

        gold[2] = new PointF(gold[2].X + 3, gold[2].Y - 4);
        double[] err;
        ProjectiveMatFinder.ComputeProjectiveError(inspect, gold, H, out err);
        // The error is the squared distance: the (3, −4) offset gives 25.
        Assert.Equal(new[] { 0.0, 0.0, 25.0 }, err, (a, b) => System.Math.Abs(a - b) < 1e-3);

        var moved = new List<PointF> { new PointF(11, 2), new PointF(7, 0) };
        // The model (1, 2) moves (10, 0) to (11, 2); this matches the first point and lies (4, 2)
        // from the second, giving 16 + 4 = 20.
        ProjectiveMatFinder.ComputeXYError(new List<PointF> { new PointF(10, 0), new PointF(10, 0) }, moved, new double[] { 1, 2 }, out err);
        Assert.Equal(new[] { 0.0, 20.0 }, err);
    }

    [Fact]
    public void ProjectiveKernelRecoversTheHomographyAndRejectsADegenerateSample()
    {
        List<PointF> inspect = Grid(6), gold;
        ProjectiveMatFinder.WarpPoints(inspect, out gold, H);
        double[] model;
        Assert.True(ProjectiveMatFinder.RunProjectiveKernel(inspect, gold, out model));
        // The kernel returns the model scaled so its last entry is 1, and each other entry must be
        // within 0.1 % of H.
        Assert.Equal(1, model[8]);
        for (int i = 0; i < 8; i++)
            Assert.Equal(H[i], model[i], 1e-3 * System.Math.Abs(H[i]) + 1e-7);

        var column = new List<PointF>();
        // Six points on the line x = 5 make a degenerate sample that the kernel rejects.
        for (int i = 0; i < 6; i++)
            column.Add(new PointF(5, i * 10));
        Assert.False(ProjectiveMatFinder.RunProjectiveKernel(column, gold, out model));
    }

    [Fact]
    public void FewerThanSixPairsGiveTheZeroModelAndNoInliers()
    {
        List<PointF> inspect = Grid(5), gold;
        ProjectiveMatFinder.WarpPoints(inspect, out gold, H);
        var in1 = new List<PointF> { new PointF(1, 1) };
        var in2 = new List<PointF> { new PointF(1, 1) };
        double confidence;
        OptimalModel best;
        double[] model = new ProjectiveMatFinder().FindHomography(inspect, gold, new List<float> { 0, 0, 0, 0, 0 }, 9, 100, 0.99, out confidence,
            in1, in2, NoSections(), NoSections(), new List<List<float>>(), out best);
        // Five pairs give nine zeros, and the test expects in1 and in2 to be emptied of the point
        // they held, with zero inliers and zero confidence.
        Assert.Equal(new double[9], model);
        Assert.Empty(in1);
        Assert.Empty(in2);
        Assert.Equal(0, best.inlierNumber);
        Assert.Equal(0, confidence);
    }
}
