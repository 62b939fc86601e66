// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): registers the
// SAML services with ASP.NET Core.
using ComponentSpace.Saml2.Configuration.Resolver;
using ComponentSpace.Saml2.Metadata.Export;
using ComponentSpace.Saml2.Metadata.Import;
using Microsoft.Extensions.DependencyInjection;

namespace ComponentSpace.Saml2
{
    public static class SamlServiceCollectionExtensions
    {
        public static SamlBuilder AddSaml(this IServiceCollection services)
        {
            services.AddTransient<ISamlServiceProvider, SamlServiceProvider>();
            services.AddTransient<IMetadataToConfiguration, MetadataToConfiguration>();
            services.AddTransient<IConfigurationToMetadata, ConfigurationToMetadata>();

            return new SamlBuilder(services);
        }
    }

    public class SamlBuilder
    {
        public SamlBuilder(IServiceCollection services)
        {
            Services = services;
        }

        public IServiceCollection Services { get; }

        /// <summary>Makes TResolver the source of the SAML configuration.</summary>
        public SamlBuilder AddConfigurationResolver<TResolver>() where TResolver : class, ISamlConfigurationResolver
        {
            Services.AddTransient<ISamlConfigurationResolver, TResolver>();

            return this;
        }
    }
}
