/*
 * Autofac module that gives each registered component a logger named after its concrete type: the
 * logger is made once per registration and offered on every resolve as a typed parameter during
 * parameter selection.
 */
using System.Linq;
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Autofac.Extensions
{
    public static class ContainerBuilderExtensions
    {
        public static void RegisterExtendedLoggerModule(this ContainerBuilder builder) =>
            builder.RegisterModule<ExtendedLoggerModule>();
    }

    /// <summary>
    /// Hands every component that takes an IExtendedLogger a logger for its own class.
    /// </summary>
    public class ExtendedLoggerModule : Module
    {
        protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry,
            IComponentRegistration registration)
        {
            var logger = LogManager.GetLogger(registration.Activator.LimitType);
            registration.PipelineBuilding += (_, pipeline) =>
                pipeline.Use(PipelinePhase.ParameterSelection, (context, next) =>
                {
                    // Appended to the parameters already given, so constructors asking for
                    // IExtendedLogger receive it and other components ignore it.
                    context.ChangeParameters(context.Parameters.Append(new TypedParameter(typeof(IExtendedLogger), logger)));
                    next(context);
                });
        }
    }
}
