using Autofac;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Registers what SourceResolver needs; the program registers SourceResolver itself.
    /// </summary>
    public class SourceResolverRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<RequirementsFileReader>().SingleInstance();
        }
    }
}
