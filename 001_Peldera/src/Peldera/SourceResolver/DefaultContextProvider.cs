namespace Peldera.SourceResolver
{
    /// <summary>
    /// The context a resolution runs in; this version's resolver needs none.
    /// </summary>
    public interface ISourceResolverContextProvider
    {
    }

    /// <summary>
    /// The provider the program registers.
    /// </summary>
    public class DefaultContextProvider : ISourceResolverContextProvider
    {
    }
}
