/*
 * Decides whether a risk summary breaches a severity threshold. A threshold catches findings at
 * its own level and every higher level, and None catches nothing.
 */
using Peldera.ScaAppClient;

namespace Peldera.ScaResolver
{
    public static class ScanRiskCalculator
    {
        public static bool IsThresholdExceeded(RiskReportSummaryDto riskReportSummary, SeverityThreshold severityThreshold)
        {
            // A missing summary counts as not exceeded.
            if (riskReportSummary == null)
            {
                return false;
            }

            // Example: with threshold Medium, 0 high and 2 medium findings skip this check and
            // return true at the next one.
            if (riskReportSummary.HighVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.High)
            {
                return true;
            }

            if (riskReportSummary.MediumVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Medium)
            {
                return true;
            }

            if (riskReportSummary.LowVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Low)
            {
                return true;
            }

            return false;
        }
    }
}
