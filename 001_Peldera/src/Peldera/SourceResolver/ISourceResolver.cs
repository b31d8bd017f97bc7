/*
 * Contract for finding a project's manifests and resolving their packages.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    public interface ISourceResolver
    {
        Task<SourceResolverResult> ScanProjectAsync(string scanPath, ScanArguments scanArguments);
    }
}
