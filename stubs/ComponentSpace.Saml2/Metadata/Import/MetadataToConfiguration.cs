// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): reads each
// IDPSSODescriptor of the metadata into a partner identity provider configuration: the entity id as its name, the
// first sign-on and logout service locations, and the certificates of its signing (or unmarked) key descriptors, as
// base64 text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ComponentSpace.Saml2.Configuration;

namespace ComponentSpace.Saml2.Metadata.Import
{
    public class MetadataToConfiguration : IMetadataToConfiguration
    {
        private const string SignatureNamespace = "http://www.w3.org/2000/09/xmldsig#";

        public SamlConfiguration Import(EntityDescriptor entityDescriptor)
        {
            var entity = entityDescriptor.ToXml();
            var configuration = new SamlConfiguration();

            foreach (XmlElement idp in entity.GetElementsByTagName("IDPSSODescriptor", EntityDescriptor.MetadataNamespace))
            {
                var partner = new PartnerIdentityProviderConfiguration
                {
                    Name = entity.GetAttribute("entityID"),
                    SingleSignOnServiceUrl = FirstLocation(idp, "SingleSignOnService"),
                    SingleLogoutServiceUrl = FirstLocation(idp, "SingleLogoutService"),
                    PartnerCertificates = new List<Certificate>()
                };

                foreach (XmlElement key in idp.GetElementsByTagName("KeyDescriptor", EntityDescriptor.MetadataNamespace))
                {
                    var use = key.GetAttribute("use");
                    if (use != "" && use != "signing")
                    {
                        continue;
                    }

                    foreach (XmlElement cert in key.GetElementsByTagName("X509Certificate", SignatureNamespace))
                    {
                        var der = Convert.FromBase64String(string.Concat(cert.InnerText.Where(c => !char.IsWhiteSpace(c))));
                        partner.PartnerCertificates.Add(new Certificate { String = Convert.ToBase64String(der) });
                    }
                }

                configuration.PartnerIdentityProviderConfigurations.Add(partner);
            }

            return configuration;
        }

        private static string FirstLocation(XmlElement descriptor, string service)
        {
            var element = (XmlElement)descriptor.GetElementsByTagName(service, EntityDescriptor.MetadataNamespace).Item(0);

            return element?.GetAttribute("Location");
        }
    }
}
