
/*
 * Declares the option enumerations of the registration code, each a two-value choice: RANSAC point
 * source, feature selector, feature distribution, feature learning mode, projection search
 * direction and pattern source.
 */
namespace UT_Registration
{
    public enum RANSACPointsSource
    {
        ALL,
        SECTION_ORIENTED
    }

    public enum SelectFeature
    {
        Harris,
        Edge
    }

    public enum FeatureDistributed
    {
        YES,
        NO
    }

    public enum LearnFeatureMode
    {
        FROM_FILE,
        TRAIN
    }

    public enum ProjectSearchDirection
    {
        FORWARD,
        BACKWARD
    }

    public enum SelectedPatternSource
    {
        INTERNAL,
        EXTERNAL
    }
}
