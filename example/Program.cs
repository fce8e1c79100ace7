/*
 * Builds twelve inspection points, makes gold points from them with the homography h and shifted
 * points with the offset (5.5, -3), and moves one point in each set off its pair. It then runs
 * FindHomography and FindXYShift on one ProjectiveMatFinder and prints each model with the count
 * left in in1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UT_Registration;

// Aligns a dozen inspection points to their gold points, first by a homography, then by an XY shift.
class Program
{
    static void Main()
    {
        double[] h = { 1.02, 0.05, 12, -0.03, 0.98, -7, 1e-4, -5e-5, 1 };
        var inspect = new List<PointF>();
        List<PointF> gold;
        var shifted = new List<PointF>();
        var error = new List<float>();
        for (int i = 0; i < 12; i++)
        {
            // The points sit in four columns 37 apart and three rows 55 apart, and each is also
            // lowered by 3·i so the rows are not level; for i = 5 this gives (77, 100).
            var p = new PointF(40 + 37 * (i % 4), 30 + 55 * (i / 4) + 3 * i);
            inspect.Add(p);
            error.Add(0);
            shifted.Add(new PointF(p.X + 5.5f, p.Y - 3f));
        }
        ProjectiveMatFinder.WarpPoints(inspect, out gold, h);
        gold[5] = new PointF(gold[5].X + 60, gold[5].Y - 45); // the one mismatched pair
        // Shifted point 7 leaves the common offset by (50, 50), so it is the mismatched pair for
        // the XY shift fit.
        shifted[7] = new PointF(shifted[7].X + 50, shifted[7].Y + 50);

        var finder = new ProjectiveMatFinder();
        var in1 = new List<PointF>();
        var in2 = new List<PointF>();
        var none = new List<List<PointF>>();
        double confidence;
        OptimalModel best;

        // The same in1 and in2 lists are passed again to the XY shift call below, and none serves
        // as both section lists.
        double[] model = finder.FindHomography(inspect, gold, error, 9, 2000, 0.99, out confidence, in1, in2, none, none, new List<List<float>>(), out best);
        Console.WriteLine("homography: " + string.Join(", ", Array.ConvertAll(model, v => v.ToString("G6"))) + "; inliers: " + in1.Count);

        model = finder.FindXYShift(inspect, shifted, error, 9, 2000, 0.99, out confidence, in1, in2, none, none, new List<List<float>>(), out best);
        Console.WriteLine("XY shift: " + string.Join(", ", Array.ConvertAll(model, v => v.ToString("G6"))) + "; inliers: " + in1.Count);
    }
}
