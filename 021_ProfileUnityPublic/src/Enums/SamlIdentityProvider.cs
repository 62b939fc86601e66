/*
 * SAML identity providers Microsoft 0, Amazon 1 and Google 2, each labeled with its cloud platform
 * name.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum SamlIdentityProvider
    {
        [EnumDescription(Name = "Microsoft Azure", Description = "")]
        Microsoft,

        [EnumDescription(Name = "Amazon Web Services", Description = "")]
        Amazon,

        [EnumDescription(Name = "Google Cloud Platform", Description = "")]
        Google
    }
}
