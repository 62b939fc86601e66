/*
 * Provides a DescriptionAttribute whose text is looked up by key in the Res resource manager each
 * time it is read, so the current UI culture applies. An empty key returns an empty string without
 * a lookup.
 */
using System.ComponentModel;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Web
{
    public class LocalizedDescription : DescriptionAttribute
    {
        private readonly string _resourceName;

        public LocalizedDescription(string resourceName)
        {
            _resourceName = resourceName;
        }

        public override string Description
        {
            get
            {
                return _resourceName.IsEmpty() ? string.Empty : Res.ResourceManager.GetString(_resourceName);   
            }
        }
    }
}
