namespace Peldera.SourceResolver.UserManagement
{
    /// <summary>
    /// Decides what a resolution may touch; this version's resolver asks nothing of it.
    /// </summary>
    public interface IPermissionsManager
    {
    }

    /// <summary>
    /// The permissions manager the program registers.
    /// </summary>
    public class DefaultPermissionsManager : IPermissionsManager
    {
    }
}
