/*
 * Deserializes a legacy inventory XML report and turns it into a SystemCollector. Scalar elements
 * bind to string properties. The raw timestamp text is parsed into a UTC DateTime on each read,
 * first with a general invariant-culture parse and then with a fixed list of exact formats.
 * ToSystemCollector copies the scalars and wraps each application, thinapp, redirection and
 * flexapp entry in its own collector.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ProfileUnity.Public.Entities.Collectors;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Web.Collector.Legacy
{
    [XmlRoot("inventory")]
    public class LegacyInventoryXml
    {
        /// <summary>
        /// These formats are tried in this order only after the general parse fails, and the first
        /// match wins, so text that fits both MM/dd and dd/MM is read month first.
        /// </summary>
        private readonly string[] formats = {
            "MM/dd/yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm:ss",
            "dd/MM/yyyy HH:mm:ss",
            "yyyy/MM/dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "dd-MM-yyyy HH:mm:ss"};

        [XmlElement("timestamp")]
        public string TimestampString { get; set; }

        /// <summary>
        /// Excluded from serialization, so only the raw string round-trips. Both parses assume UTC
        /// when no zone is given and convert the result to UTC.
        /// </summary>
        [XmlIgnore]
        public DateTime Timestamp {
            get {
                DateTime.TryParse(TimestampString, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out var d);

                // TryParse leaves d at MinValue on failure, and that value is the signal to fall
                // back to the exact formats.
                if (d != DateTime.MinValue)
                    return d;

                // If no format matches, d stays MinValue, so a null, empty or unrecognized
                // timestamp reads as DateTime.MinValue instead of throwing.
                foreach (var format in formats)
                {
                    if (DateTime.TryParseExact(TimestampString, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out d))
                        break;
                }

                return d;
            }
        }
        [XmlElement("computername")]
        public string ComputerName { get; set; }

        [XmlElement("domain")]
        public string Domain { get; set; }

        [XmlElement("username")]
        public string Username { get; set; }

        [XmlElement("processor")]
        public string Processor { get; set; }

        [XmlElement("memory")]
        public string Memory { get; set; }

        [XmlElement("resolution")]
        public string Resolution { get; set; }

        [XmlElement("macaddress")]
        public string MacAddress { get; set; }

        [XmlElement("ipaddress")]
        public string IpAddress { get; set; }

        [XmlElement("operatingsystem")]
        public string OperatingSystem { get; set; }

        [XmlElement("ieversion")]
        public string IeVersion { get; set; }

        [XmlElement("servicepack")]
        public string ServicePack { get; set; }

        [XmlArray("applications")]
        [XmlArrayItem("application", typeof(string))]
        public List<string> XmlApplications { get; set; }

        [XmlArray("thinapps")]
        [XmlArrayItem("thinapp", typeof(string))]
        public List<string> XmlThinApps { get; set; }

        [XmlArray("redirections")]
        [XmlArrayItem("redirection", typeof(RedirectionXml))]
        public List<RedirectionXml> XmlRedirections { get; set; }

        [XmlArray("flexapps")]
        [XmlArrayItem("flexapp", typeof(FlexAppXml))]
        public List<FlexAppXml> XmlFlexApps { get; set; }

        /// <summary>
        /// Scalar fields are mapped by matching names, then each list entry is added as its own
        /// collector. A list is null when the report omits its element; such a list is skipped and
        /// adds nothing.
        /// </summary>
        public SystemCollector ToSystemCollector()
        {
            SystemCollector system = ObjectExtensions.MapTo<SystemCollector>(this);

            XmlApplications?.ForEach(application =>
            {
                ApplicationCollector app = new ApplicationCollector { Name = application };
                system.Add(app);
            });

            XmlThinApps?.ForEach(thinapp =>
            {
                // Thinapp text goes into the ThinApp property, while application text goes into
                // Name.
                ThinAppCollector app = new ThinAppCollector { ThinApp = thinapp };
                system.Add(app);
            });

            XmlRedirections?.ForEach(redirection =>
            {
                // Redirection and flexapp entries are mapped from their XML classes with MapTo,
                // not built by hand.
                RedirectionCollector redir = ObjectExtensions.MapTo<RedirectionCollector>(redirection);
                system.Add(redir);
            });

            XmlFlexApps?.ForEach(flexapp =>
            {
                FlexAppUiaCollector flex = ObjectExtensions.MapTo<FlexAppUiaCollector>(flexapp);
                system.Add(flex);
            });

            return system;
        }
    }
}
