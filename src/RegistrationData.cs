/*
 * Holds registration data: a pattern rectangle paired with the window it is searched in, and a
 * fitted model record with mask and error arrays, paired point lists, an inlier count and a
 * confidence. The rectangle pair stays private and is read only through copies.
 */
using System.Collections.Generic;
using System.Drawing;

namespace UT_Registration
{
    public class AlignPatternInformation
    {
        Rectangle patternRectangle;
        Rectangle searchWindowRectangle;

        /// <summary>
        /// Nothing checks that the pattern lies inside the search window.
        /// </summary>
        public AlignPatternInformation(Rectangle patternRectangle, Rectangle searchWindowRectangle)
        {
            this.patternRectangle = new Rectangle(patternRectangle.X, patternRectangle.Y, patternRectangle.Width, patternRectangle.Height);
            this.searchWindowRectangle = new Rectangle(searchWindowRectangle.X, searchWindowRectangle.Y, searchWindowRectangle.Width, searchWindowRectangle.Height);
        }

        public Rectangle getPatternRectangle()
        {
            return new Rectangle(patternRectangle.X, patternRectangle.Y, patternRectangle.Width, patternRectangle.Height);
        }
        public Rectangle getSearchWindowRectangle()
        {
            return new Rectangle(searchWindowRectangle.X, searchWindowRectangle.Y, searchWindowRectangle.Width, searchWindowRectangle.Height);
        }
    }
    public class OptimalModel
    {
        /// <summary>
        /// These arrays stay null until assigned, while both point lists start empty; nothing ties
        /// their lengths together.
        /// </summary>
        public double[] model;
        public bool[] mask;
        public double[] err;
        public List<PointF> goldPts = new List<PointF>();
        public List<PointF> inspectPts = new List<PointF>();
        public int inlierNumber;
        public double Confidence;
    };
}
