/*
 * Checks ScanRiskCalculator.IsThresholdExceeded against the counts of a risk report summary, and
 * checks the SanitizeFileName string extension.
 */
using Peldera.ScaAppClient;
using ScaResolver.Utils;
using Xunit;

namespace Peldera.ScaResolver.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// A threshold is exceeded by one finding at its level or above. One medium exceeds Medium
        /// but not High, one low does not exceed Medium, and None is not exceeded even by one
        /// finding of each severity.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 0, SeverityThreshold.High, true)]
        [InlineData(0, 1, 0, SeverityThreshold.High, false)]
        [InlineData(0, 1, 0, SeverityThreshold.Medium, true)]
        [InlineData(0, 0, 1, SeverityThreshold.Medium, false)]
        [InlineData(0, 0, 1, SeverityThreshold.Low, true)]
        [InlineData(1, 1, 1, SeverityThreshold.None, false)]
        public void ThresholdIsExceededByFindingsAtOrAboveIt(int high, int medium, int low, SeverityThreshold threshold, bool exceeded)
        {
            var summary = new RiskReportSummaryDto
            {
                HighVulnerabilityCount = high, MediumVulnerabilityCount = medium, LowVulnerabilityCount = low
            };

            Assert.Equal(exceeded, ScanRiskCalculator.IsThresholdExceeded(summary, threshold));
            Assert.False(ScanRiskCalculator.IsThresholdExceeded(null, SeverityThreshold.Low));
        }

        [Fact]
        public void SanitizeFileNameRemovesInvalidCharacters()
        {
            Assert.Equal("ab", "a/b".SanitizeFileName());
        }
    }
}
