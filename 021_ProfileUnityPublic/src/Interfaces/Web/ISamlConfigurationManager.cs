/*
 * SAML setup over the ComponentSpace configuration types: read the configuration set, update it
 * from metadata XML or from a whole new set, check whether a configuration exists or is
 * configured, refresh it, and read the assertion URL.
 */
using ComponentSpace.Saml2;
using ComponentSpace.Saml2.Configuration;
using System.Xml;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface ISamlConfigurationManager
    {
        string AssertionUrl { get; }

        SamlConfiguration UpdateSamlConfig(XmlDocument metadataXml);

        SamlConfigurations GetSamlConfig();

        bool HasSamlConfig();

        bool IsSamlConfigured();

        SamlConfiguration UpdateSamlConfig(SamlConfigurations newConfig);

        void RefreshConfiguration();
    }

}
