/*
 * Autofac module registering the given configuration as IScaAppClientConfiguration and one
 * HttpClient for the whole container.
 */
using System.Net.Http;
using Autofac;

namespace Peldera.ScaAppClient
{
    /// <summary>
    /// Registers the client's configuration and HttpClient; the program registers ScaAppClient itself.
    /// </summary>
    public class ScaAppClientRegistrar : Module
    {
        private readonly IScaAppClientConfiguration _configuration;

        public ScaAppClientRegistrar(IScaAppClientConfiguration configuration)
        {
            _configuration = configuration;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterInstance(_configuration).As<IScaAppClientConfiguration>();
            // A single instance, so the bearer token AuthenticateAsync sets on it reaches every
            // component given this client.
            builder.Register(_ => new HttpClient()).SingleInstance();
        }
    }
}
