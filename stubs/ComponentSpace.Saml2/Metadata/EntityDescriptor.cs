// Stand-in for ComponentSpace.Saml2 (not served by NuGet; the identity provider is a sign-in service): a SAML 2.0
// metadata EntityDescriptor element.
using System.Xml;

namespace ComponentSpace.Saml2.Metadata
{
    public class EntityDescriptor
    {
        public const string MetadataNamespace = "urn:oasis:names:tc:SAML:2.0:metadata";

        private readonly XmlElement _element;

        public EntityDescriptor(XmlElement element)
        {
            if (element == null || element.LocalName != "EntityDescriptor" || element.NamespaceURI != MetadataNamespace)
            {
                throw new SamlException("The metadata is not a SAML 2.0 EntityDescriptor.");
            }

            _element = element;
        }

        public XmlElement ToXml()
        {
            return _element;
        }
    }
}
