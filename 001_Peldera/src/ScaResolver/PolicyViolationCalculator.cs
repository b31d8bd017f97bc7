/*
 * Decides whether a build should fail, returning true once any violated policy has its break-build
 * action set.
 */
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using System.Collections.Generic;
using System.Linq;

namespace ScaResolver
{
    public static class PolicyViolationCalculator
    {
        public static bool ShouldBreakBuild(IEnumerable<PolicyDto> policies)
        {
            // A null Actions counts as not breaking; an empty sequence returns false.
            return policies.Any(p =>
                p.IsViolated && (p.Actions?.BreakBuild ?? false));
        }
    }
}
