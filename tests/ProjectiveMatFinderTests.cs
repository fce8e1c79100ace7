using System.Collections.Generic;
using System.Drawing;
using UT_Registration;
using Xunit;

public class ProjectiveMatFinderTests
{
    static readonly double[] H = { 1.02, 0.05, 12, -0.03, 0.98, -7, 1e-4, -5e-5, 1 };

    static List<PointF> Grid(int count)
    {
        var points = new List<PointF>();
        for (int i = 0; i < count; i++)
            points.Add(new PointF(20 + 61 * (i % 8), 15 + 47 * (i / 8) + 5 * (i % 3)));
        return points;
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
        Assert.Equal(new[] { 0.0, 0.0, 25.0 }, err, (a, b) => System.Math.Abs(a - b) < 1e-3);

        var moved = new List<PointF> { new PointF(11, 2), new PointF(7, 0) };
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
        Assert.Equal(1, model[8]);
        for (int i = 0; i < 8; i++)
            Assert.Equal(H[i], model[i], 1e-3 * System.Math.Abs(H[i]) + 1e-7);

        var column = new List<PointF>();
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
            in1, in2, new List<List<PointF>>(), new List<List<PointF>>(), new List<List<float>>(), out best);
        Assert.Equal(new double[9], model);
        Assert.Empty(in1);
        Assert.Empty(in2);
        Assert.Equal(0, best.inlierNumber);
        Assert.Equal(0, confidence);
    }
}
