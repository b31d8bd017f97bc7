/*
 * Named error codes, each given an explicit number from 3 through 7.
 */
namespace Peldera.ScaResolver
{
    public enum ErrorCodes
    {
        AuthenticationFailure = 3,
        InternalError = 4,
        ParsingError = 5,
        ExceededVulnerabilitySeverityThreshold = 6,
        InsufficientPermissions = 7
    }
}
