/*
 * Turns a legacy XML inventory report into a SystemCollector entity, and presents collector data
 * in string-friendly shapes. XmlSerializer fills LegacyInventoryXml from an inventory root
 * element. Its Timestamp is parsed from the raw text each time it is read. ToSystemCollector
 * starts from MapTo of the report, then adds one child collector per application, ThinApp,
 * redirection and FlexApp entry, with RedirectionXml supplying each redirection's elements. The
 * proxy classes wrap a record or entity and expose its values read-only, rendering timestamps as
 * text. ThinAppInventoryProxy derives a display name from a ThinApp path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Model.Collector {
  [System.Xml.Serialization.XmlRoot("inventory")]
  public class LegacyInventoryXml {
    [System.Xml.Serialization.XmlElement("timestamp")]
    public string TimestampString { get; set; }

    [System.Xml.Serialization.XmlIgnore]
    public System.DateTime Timestamp {
        get {
            DateTime result;
            // The general invariant-culture parse is tried first. AssumeUniversal with
            // AdjustToUniversal treats a value without an offset as UTC and returns a UTC result.
            // A failed parse leaves result at DateTime.MinValue, which is what sends control to
            // the fixed formats below.
            DateTime.TryParse(TimestampString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result);
            if (result == DateTime.MinValue) {
                // Try these manual formats after trying the std format first.
                foreach (var format in formats) {
                    // Formats are tried in array order and the first exact match wins. So a
                    // slash-separated value that fits both layouts is read month-first, because
                    // "MM/dd/yyyy" precedes "dd/MM/yyyy".
                    if (DateTime.TryParseExact(TimestampString, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result)) {

                        break;
                    }
                }
            }
            // When the general parse and every format fail, this is DateTime.MinValue, the same
            // value that triggered the fallback.
            return result;
        }
    }

    [System.Xml.Serialization.XmlElement("computername")]
    public string ComputerName { get; set; }

    [System.Xml.Serialization.XmlElement("domain")]
    public string Domain { get; set; }

    [System.Xml.Serialization.XmlElement("username")]
    public string Username { get; set; }

    [System.Xml.Serialization.XmlElement("processor")]
    public string Processor { get; set; }

    [System.Xml.Serialization.XmlElement("memory")]
    public string Memory { get; set; }

    [System.Xml.Serialization.XmlElement("resolution")]
    public string Resolution { get; set; }

    [System.Xml.Serialization.XmlElement("macaddress")]
    public string MacAddress { get; set; }

    [System.Xml.Serialization.XmlElement("ipaddress")]
    public string IpAddress { get; set; }

    [System.Xml.Serialization.XmlElement("operatingsystem")]
    public string OperatingSystem { get; set; }

    [System.Xml.Serialization.XmlElement("ieversion")]
    public string IeVersion { get; set; }

    [System.Xml.Serialization.XmlElement("servicepack")]
    public string ServicePack { get; set; }

    [System.Xml.Serialization.XmlArray("applications")]
    [System.Xml.Serialization.XmlArrayItem("application", typeof(string))]
    public List<string> XmlApplications { get; set; }

    [System.Xml.Serialization.XmlArray("thinapps")]
    [System.Xml.Serialization.XmlArrayItem("thinapp", typeof(string))]
    public List<string> XmlThinApps { get; set; }

    [System.Xml.Serialization.XmlArray("redirections")]
    [System.Xml.Serialization.XmlArrayItem("redirection", typeof(RedirectionXml))]
    public List<RedirectionXml> XmlRedirections { get; set; }

    [System.Xml.Serialization.XmlArray("flexapps")]
    [System.Xml.Serialization.XmlArrayItem("flexapp", typeof(FlexAppXml))]
    public List<FlexAppXml> XmlFlexApps { get; set; }

    /// <summary>
    /// Each layout needs a four-digit year and a 24-hour time with seconds, separated by one space.
    /// A dot-separated day-first value fails the general parse and matches the second entry. Being
    /// a private field, this list is not read or written by XmlSerializer.
    /// </summary>
    private string[] formats = {"MM/dd/yyyy HH:mm:ss", "dd.MM.yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss",
                      "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd-MM-yyyy HH:mm:ss"};

    public ProfileUnity.Public.Entities.Collectors.SystemCollector ToSystemCollector() {
        // The collector lists are filled by the loops below, one Add per XML entry. Duplicate
        // entries are each added.
        var systemCollector = this.MapTo<ProfileUnity.Public.Entities.Collectors.SystemCollector>();

        // Applications
        XmlApplications?.ForEach(application =>
        {
            // A list is null when the report omits its element; such a list is skipped and adds
            // nothing.
            var c = new ProfileUnity.Public.Entities.Collectors.ApplicationCollector {Name = application};
            systemCollector.Add(c);
        });

        // ThinApps
        XmlThinApps?.ForEach(thinapp =>
        {
            var c = new ProfileUnity.Public.Entities.Collectors.ThinAppCollector {ThinApp = thinapp};
            systemCollector.Add(c);
        });

        // Redirections
        XmlRedirections?.ForEach(redirection =>
        {
            // Redirection and FlexApp entries are converted with MapTo, while applications and
            // ThinApps carry only a name string.
            var c = redirection.MapTo<ProfileUnity.Public.Entities.Collectors.RedirectionCollector>();
            systemCollector.Add(c);
        });

        // FlexApps
        XmlFlexApps?.ForEach(flexapp =>
        {
            var c = flexapp.MapTo<ProfileUnity.Public.Entities.Collectors.FlexAppUiaCollector>();
            systemCollector.Add(c);
        });

        return systemCollector;
    }
  }

  public class RedirectionInventoryProxy {
      public DateTime Timestamp { get; set; }
      public string ComputerName { get; set; }
      public string Domain { get; set; }
      public string Username { get; set; }
      public string ShellFolder { get; set; }
      public string CurrentLocation { get; set; }
      public string TargetLocation { get; set; }
      public string State { get; set; }
  }

  /// <summary>
  /// Read-only view over a RedirectionInventoryProxy that exposes every value as the wrapped record
  /// holds it, except Timestamp, which it turns into text.
  /// </summary>
  class RedirectionInventoryProxy2 {
      private readonly RedirectionInventoryProxy _p;

      public RedirectionInventoryProxy2(RedirectionInventoryProxy p) {
        _p = p;
      }

      /// <summary>
      /// H gives an unpadded 24-hour hour, so nine o'clock renders as "9:05:07". Z is not a custom
      /// format specifier and is copied as a literal character; the time is not converted first.
      /// </summary>
      public string Timestamp => _p.Timestamp.ToString("yyyy-MM-dd H:mm:ssZ");
      public string ComputerName => _p.ComputerName;
      public string Domain => _p.Domain;
      public string Username => _p.Username;
      public string ShellFolder => _p.ShellFolder;
      public string CurrentLocation => _p.CurrentLocation;
      public string TargetLocation => _p.TargetLocation;
      public string State => _p.State;
  }

  public class RedirectionXml {
    [System.Xml.Serialization.XmlElement("shell_folder")]
    public string ShellFolder { get; set; }

    [System.Xml.Serialization.XmlElement("current_target")]
    public string CurrentLocation { get; set; }

    [System.Xml.Serialization.XmlElement("target")]
    public string TargetLocation { get; set; }

    [System.Xml.Serialization.XmlElement("state")]
    public string State { get; set; }
  }

  /// <summary>
  /// Wraps a SystemCollector, hands it to the EntityProxy base, and exposes its fields and child
  /// lists directly. Timestamp uses the same text layout as RedirectionInventoryProxy2.
  /// </summary>
  class SystemCollectorProxy: EntityProxy {
    private readonly ProfileUnity.Public.Entities.Collectors.SystemCollector _sc;

    public SystemCollectorProxy(ProfileUnity.Public.Entities.Collectors.SystemCollector sc): base(sc) {
        _sc = sc;
    }

    public string Timestamp => _sc.Timestamp.ToString("yyyy-MM-dd H:mm:ssZ");
    public string ComputerName => _sc.ComputerName;
    public string Domain => _sc.Domain;
    public string Username => _sc.Username;
    public string Processor => _sc.Processor;
    public string Memory => _sc.Memory;
    public string Resolution => _sc.Resolution;
    public string MacAddress => _sc.MacAddress;
    public string IpAddress => _sc.IpAddress;
    public string OperatingSystem => _sc.OperatingSystem;
    public string IeVersion => _sc.IeVersion;
    public string ServicePack => _sc.ServicePack;
    public IList<ProfileUnity.Public.Entities.Collectors.ApplicationCollector> Applications => _sc.Applications;
    public IList<ProfileUnity.Public.Entities.Collectors.ThinAppCollector> ThinApps => _sc.ThinApps;
    public IList<ProfileUnity.Public.Entities.Collectors.FlexAppUiaCollector> FlexApps => _sc.FlexApps;
    public IList<ProfileUnity.Public.Entities.Collectors.RedirectionCollector> Redirections => _sc.Redirections;
  }

  public class ThinAppInventoryProxy {
    public long Devices { get; set; }
    public long Users { get; set; }
    public string ApplicationName {
        // The name is always derived from ThinApp: a path ending "dir\name.exe" gives "name.exe",
        // and a null ThinApp gives null. Values assigned to this property are discarded.
        get { return System.IO.Path.GetFileName(ThinApp); }
        set { }
    }
    public string ThinApp { get; set; }

    public string Hash { get; set; }
  }
}
