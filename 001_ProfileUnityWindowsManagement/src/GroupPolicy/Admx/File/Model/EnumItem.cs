/*
 * Plain data classes that XmlSerializer maps onto ADMX policy XML: an enum item with a display
 * name, a single value and a value list, plus list, long-decimal and multi-text elements that
 * extend ElementBase with key and value attributes. Each attribute keeps the raw XML text, so
 * flags and numbers such as required or minValue are neither parsed nor checked here.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model
{
    public class EnumItem
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances while reading
        /// XML.
        /// </summary>
        public EnumItem()
        {
        }

        [XmlAttribute(AttributeName = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// With IsNullable false, a null Value is left out when writing rather than written as an
        /// xsi:nil element, and a missing element leaves the property null when reading.
        /// </summary>
        [XmlElement(ElementName = "value", IsNullable = false)]
        public Value Value { get; set; }

        [XmlElement(ElementName = "valueList", IsNullable = false)]
        public ItemList ValueList { get; set; }

    }

    public class ListElement : ElementBase
    {
        public ListElement()
        {

        }

        [XmlAttribute(AttributeName = "clientExtension")]
        public string ClientExtension { get; set; }

        [XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [XmlAttribute(AttributeName = "valuePrefix")]
        public string ValuePrefix { get; set; }

        /// <summary>
        /// The flag stays as attribute text and is never turned into a bool here, so an absent
        /// attribute leaves it null.
        /// </summary>
        [XmlAttribute(AttributeName = "additive")]
        public string AdditiveAsString { get; set; }

        [XmlAttribute(AttributeName = "expandable")]
        public string ExpandableAsString { get; set; }

        [XmlAttribute(AttributeName = "explicitValue")]
        public string ExplicitValueAsString { get; set; }
    }

    public class LongDecimalElement : ElementBase
    {
        public LongDecimalElement()
        {

        }

        [XmlAttribute(AttributeName = "clientExtension")]
        public string ClientExtension { get; set; }

        [XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [XmlAttribute(AttributeName = "valueName")]
        public string ValueName { get; set; }

        [XmlAttribute(AttributeName = "required")]
        public string RequiredAsString { get; set; }

        /// <summary>
        /// Both limits stay strings, so no numeric conversion or min-not-above-max check happens in
        /// this class.
        /// </summary>
        [XmlAttribute(AttributeName = "minValue")]
        public string MinValueAsString { get; set; }

        [XmlAttribute(AttributeName = "maxValue")]
        public string MaxValueAsString { get; set; }

        [XmlAttribute(AttributeName = "storeAsText")]
        public string StoreAsTextAsString { get; set; }

        [XmlAttribute(AttributeName = "soft")]
        public string SoftAsString { get; set; }
    }

    public class MultiTextElement : ElementBase
    {
        public MultiTextElement()
        {
        }

        [XmlAttribute(AttributeName = "clientExtension")]
        public string ClientExtension { get; set; }

        [XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [XmlAttribute(AttributeName = "valueName")]
        public string ValueName { get; set; }

        [XmlAttribute(AttributeName = "required")]
        public string RequiredAsString { get; set; }

        /// <summary>
        /// Length and count limits are stored unparsed, and a missing attribute leaves them null.
        /// </summary>
        [XmlAttribute(AttributeName = "maxLength")]
        public string MaxLengthAsString { get; set; }

        [XmlAttribute(AttributeName = "maxStrings")]
        public string MaxStringsAsString { get; set; }

        [XmlAttribute(AttributeName = "soft")]
        public string SoftAsString { get; set; }
    } 
}
