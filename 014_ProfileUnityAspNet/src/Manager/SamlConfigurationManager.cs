using ComponentSpace.Saml2.Configuration;
using ComponentSpace.Saml2.Configuration.Resolver;
using ComponentSpace.Saml2.Metadata;
using ComponentSpace.Saml2.Metadata.Import;
using Microsoft.Extensions.Configuration;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace ProfileUnity.AspNet.Manager;

public class SamlConfigurationManager : AbstractSamlConfigurationResolver, ISamlConfigurationManager
{
    private SamlConfigurations? _cachedConfig = null;
    // The ID used for ProfileUnity SAML configurations
    private const int PROU_SAML_ID = 8000;

    // The default name of the service provider when no identifier entity id is set.
    private const string PROU_PARTNER_NAME = "profileunity-saml-support";

    private readonly ILogManager _logManager;
    private readonly IKeyValueManager _keyValueManager;
    private readonly ICertificateManager _certManager;
    private readonly IWebServiceManager _webServiceManager;

    private const string assertionUrl = "assertionconsumerservice";
    public string AssertionUrl => assertionUrl;

    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    public SamlConfigurationManager(ILogManager logManager, IKeyValueManager keyValueManager, ICertificateManager certManager, IWebServiceManager webServiceManager)
    {
        _logManager = logManager;
        _keyValueManager = keyValueManager;
        _certManager = certManager;
        _webServiceManager = webServiceManager;
    }

    /// <summary>
    /// Returns true if the saml configurations have been initialized to the point where signin could occur.
    /// </summary>
    /// <returns></returns>
    public bool IsSamlConfigured()
    {
        var config = GetSamlConfig();

        return config?.Configurations?.First()?.LocalServiceProviderConfiguration != null;
    }

    public bool HasSamlConfig()
    {
        var config = _keyValueManager.GetByKey<SamlSettings>(null, "saml-settings", false);

        return config != null;
    }

    public SamlConfigurations? GetSamlConfig()
    {
        RefreshConfiguration();

        return _cachedConfig!;
    }

    /// <summary>
    /// Rebuilds the cached saml configs from the stored settings.
    /// </summary>
    public void RefreshConfiguration()
    {
        var keySettings = _keyValueManager.GetByKey<SamlSettings>(null, "saml-settings", false);

        if (keySettings != null)
        {
            try
            {
                _logManager.Info("Refreshing SAML configuration...");

                var session = _keyValueManager.GetByKey<SamlSettings>(null, "saml-settings", false);

                var newConfig = new SamlConfiguration()
                {
                    Id = PROU_SAML_ID,

                    LocalServiceProviderConfiguration = new LocalServiceProviderConfiguration()
                    {
                        Name = session.IdentifierEntityId ?? PROU_PARTNER_NAME,

                        AssertionConsumerServiceUrl = $"{_webServiceManager.BaseUri}saml/{assertionUrl}",

                        LocalCertificates = new List<Certificate>(){
                            new ComponentSpace.Saml2.Configuration.Certificate(){ Thumbprint = session.LocalCertificateThumbprint } },
                    },

                    PartnerIdentityProviderConfigurations = new PartnerIdentityProviderConfiguration[]
                        { new PartnerIdentityProviderConfiguration()
                            {
                                Name = session.IdpName,

                                SignAuthnRequest = true,

                                SingleSignOnServiceUrl = session.IdpSignOnUrl,

                                SingleLogoutServiceUrl = session.IdpLogoutUrl,

                                PartnerCertificates = new List<Certificate>()
                                    { new Certificate(){ Thumbprint = session.PartnerCertificateThumbprint } },

                                DisableInResponseToCheck = true,

                                WantAssertionOrResponseSigned = true
                            }
                        },
                };

                if (_cachedConfig == null || _cachedConfig.Configurations == null)
                {
                    _cachedConfig = new SamlConfigurations() { Configurations = new List<SamlConfiguration>() };
                }
                else
                {
                    _cachedConfig.Configurations.Clear();
                }

                _cachedConfig.Add(newConfig);
            }
            catch (Exception ex)
            {
                _logManager.Error(ex, "Failed to refresh SAML configuration.");

                _cachedConfig = null;
            }
        }
    }

    /// <summary>
    /// Takes the given configurations as the current ones; the stored settings, when there are
    /// any, replace them again at the next refresh.
    /// </summary>
    public SamlConfiguration UpdateSamlConfig(SamlConfigurations newConfig)
    {
        _cachedConfig = newConfig;
        return newConfig?.Configurations?.FirstOrDefault();
    }

    /// <summary>
    /// Takes the configuration an identity provider's metadata describes as the current one.
    /// </summary>
    public SamlConfiguration UpdateSamlConfig(XmlDocument metadataXml)
    {
        var configuration = new MetadataToConfiguration().Import(new EntityDescriptor(metadataXml.DocumentElement));
        UpdateSamlConfig(new SamlConfigurations { Configurations = new List<SamlConfiguration> { configuration } });
        return configuration;
    }

    #region IConfigurationResolver

    /// <summary>
    /// Determine whether the service provider configuration name is local.
    /// </summary>
    /// <param name="configurationName">The configuration name.</param>
    /// <returns>True if the service provider configuration name is local.</returns>
    public override Task<bool> IsLocalServiceProviderAsync(string configurationName)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Get the local service provider configuration.
    /// </summary>
    /// <param name="configurationName">The configuration name.</param>
    /// <returns>The local service provider configuration.</returns>
    public override Task<LocalServiceProviderConfiguration> GetLocalServiceProviderConfigurationAsync(string configurationName)
    {
        _logManager.Info("ENTER GetLocalServiceProviderConfigurationAsync");

        return Task.FromResult(GetSamlConfig().Configurations.First().LocalServiceProviderConfiguration);
    }

    /// <summary>
    /// Get the partner identity provider configuration.
    /// </summary>
    /// <param name="configurationName">The configuration name.</param>
    /// <param name="partnerName">The partner name.</param>
    /// <returns>The partner identity provider configuration.</returns>
    public override Task<PartnerIdentityProviderConfiguration> GetPartnerIdentityProviderConfigurationAsync(string? configurationName, string? partnerName)
    {
        _logManager.Info("ENTER GetPartnerIdentityProviderConfigurationAsync");

        return Task.FromResult(GetSamlConfig().Configurations.First().PartnerIdentityProviderConfigurations.First());
    }

    /// <summary>
    /// Get the names of the partner identity providers.
    /// </summary>
    /// <param name="configurationName">The configuration name.</param>
    /// <returns>The names of the partner identity providers.</returns>
    public override Task<IList<string>> GetPartnerIdentityProviderNamesAsync(string configurationName)
    {
        var names = new List<string>() { GetSamlConfig().Configurations.First().PartnerIdentityProviderConfigurations.First().Name };

        return Task.FromResult<IList<string>>(names);
    }
    #endregion
}
