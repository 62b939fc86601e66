// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): builds the
// service provider's EntityDescriptor: its name as entity id, its assertion consumer service (HTTP-POST) and the
// local certificates given as text (PEM or base64) as signing keys.
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using ComponentSpace.Saml2.Configuration;

namespace ComponentSpace.Saml2.Metadata.Export
{
    public class ConfigurationToMetadata : IConfigurationToMetadata
    {
        private const string Md = EntityDescriptor.MetadataNamespace;
        private const string SignatureNamespace = "http://www.w3.org/2000/09/xmldsig#";

        public Task<EntityDescriptor> ExportAsync(SamlConfiguration configuration)
        {
            var sp = configuration.LocalServiceProviderConfiguration;
            var document = new XmlDocument();

            var entity = document.CreateElement("md", "EntityDescriptor", Md);
            entity.SetAttribute("entityID", sp.Name);
            document.AppendChild(entity);

            var descriptor = document.CreateElement("md", "SPSSODescriptor", Md);
            descriptor.SetAttribute("protocolSupportEnumeration", "urn:oasis:names:tc:SAML:2.0:protocol");
            entity.AppendChild(descriptor);

            foreach (var certificate in sp.LocalCertificates ?? new Certificate[0])
            {
                // Only certificates given as text reach the metadata and an entry without text is
                // left out, whereas ComponentSpace would also load a local certificate named by
                // file or by certificate store.
                if (string.IsNullOrEmpty(certificate.String))
                {
                    continue;
                }

                var key = document.CreateElement("md", "KeyDescriptor", Md);
                key.SetAttribute("use", "signing");
                var keyInfo = document.CreateElement("ds", "KeyInfo", SignatureNamespace);
                var data = document.CreateElement("ds", "X509Data", SignatureNamespace);
                var cert = document.CreateElement("ds", "X509Certificate", SignatureNamespace);
                cert.InnerText = PemEncoding.TryFind(certificate.String, out var pem)
                    ? certificate.String[pem.Base64Data]
                    : certificate.String;
                data.AppendChild(cert);
                keyInfo.AppendChild(data);
                key.AppendChild(keyInfo);
                descriptor.AppendChild(key);
            }

            var acs = document.CreateElement("md", "AssertionConsumerService", Md);
            acs.SetAttribute("Binding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
            acs.SetAttribute("Location", sp.AssertionConsumerServiceUrl);
            acs.SetAttribute("index", "0");
            descriptor.AppendChild(acs);

            return Task.FromResult(new EntityDescriptor(entity));
        }
    }
}
