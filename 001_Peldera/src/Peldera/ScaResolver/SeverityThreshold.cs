/*
 * Threshold comparisons depend on declaration order, and None sorts last.
 */
namespace Peldera.ScaResolver
{
    public enum SeverityThreshold
    {
        Low,
        Medium,
        High,
        None,
    }
}
