/*
 * Maps the XML of Group Policy administrative template files, rooted at policyDefinitions, and of
 * their language resource files, rooted at policyDefinitionResources, onto plain classes that
 * XmlSerializer can read and write. The two XmlRoot classes are the entry points, and every other
 * type appears only nested under them. Each property's attribute names the XML element or
 * attribute it binds to. Where one list holds several kinds of child element, the list uses a
 * shared empty base class plus one attribute per element name, so the element name picks the
 * concrete type. Constructors preallocate most lists, and read-only Boolean properties ending in
 * Specified tell the serializer to skip lists that are null or empty when writing.
 */
namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model
{
    using System;

    [System.Xml.Serialization.XmlRoot(ElementName = "policyDefinitionResources")]
    public class PolicyDefinitionResources
    {
        /// <summary>
        /// XmlSerializer looks for a public Boolean named after a member plus Specified before
        /// writing that member, so this hides Annotations when it is null or has no items.
        /// XmlIgnore keeps the flag itself out of the XML. Example: a freshly constructed instance
        /// has an empty list, so this returns false and no annotation element is written.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Boolean AnnotationsSpecified
        {
            get { return (Annotations != null && Annotations.Count > 0); }
        }

        public PolicyDefinitionResources()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            Annotations = new System.Collections.Generic.List<Annotation>();
        }

        /// <summary>
        /// Not bound to any XML node, so deserialization never fills it and serialization never
        /// writes it. Whatever value it holds has to be assigned by code outside the XML round
        /// trip.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string File { get; set; }

        /// <summary>
        /// Kept as raw attribute text, so no numeric parsing happens and a value such as 1.0 loads
        /// without error. Any ordering of revisions needs the text converted first.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "revision")]
        public string Revision { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "schemaVersion")]
        public string SchemaVersion { get; set; }

        /// <summary>
        /// displayName and description are child elements here, whereas Category and Policy carry
        /// the same names as attributes.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "displayName")]
        public string DisplayName { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Each repeated annotation child becomes one entry, in document order. There is no wrapper
        /// element because this uses XmlElement rather than XmlArray.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "annotation")]
        public System.Collections.Generic.List<Annotation> Annotations { get; set; }

        /// <summary>
        /// Holds the string and presentation tables. It stays null when the resources element is
        /// absent, because the constructor does not create it.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "resources")]
        public AdmlResources Resources { get; set; }
    }

    /// <summary>
    /// Content of the resources element in a policyDefinitionResources document: two wrapped lists
    /// whose entries each carry an id attribute.
    /// </summary>
    public class AdmlResources
    {
        public AdmlResources()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            StringTable = new System.Collections.Generic.List<StringTableString>();
            PresentationTable = new System.Collections.Generic.List<Presentation>();
        }

        /// <summary>
        /// Both tables use XmlArray, which writes its wrapper element even for an empty list. This
        /// property and StringTableSpecified suppress an empty presentationTable or stringTable
        /// wrapper. Example: with zero presentations this returns false and the output contains no
        /// presentationTable element at all.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Boolean PresentationTableSpecified
        {
            get { return (PresentationTable != null && PresentationTable.Count > 0); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Boolean StringTableSpecified
        {
            get { return (StringTable != null && StringTable.Count > 0); }
        }

        /// <summary>
        /// Each string child of stringTable becomes one StringTableString. Entries sharing the same
        /// id are all kept, since a List does no deduplication.
        /// </summary>
        [System.Xml.Serialization.XmlArray("stringTable")]
        [System.Xml.Serialization.XmlArrayItem("string")]
        public System.Collections.Generic.List<StringTableString> StringTable { get; set; }

        [System.Xml.Serialization.XmlArray("presentationTable")]
        [System.Xml.Serialization.XmlArrayItem("presentation")]
        public System.Collections.Generic.List<Presentation> PresentationTable { get; set; }
    }

    /// <summary>
    /// One string entry, made of the id attribute and the element's text.
    /// </summary>
    public class StringTableString
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// XmlText takes the element's character content, so for a string element with id a and
        /// content Hello, Id is a and Value is Hello.
        /// </summary>
        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }

        public StringTableString()
        {
        }
    }

    /// <summary>
    /// One presentation layout: an id plus an ordered list of controls, each a different subclass
    /// of PresentationElementBase.
    /// </summary>
    public class Presentation
    {
        public Presentation()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            Items = new System.Collections.Generic.List<PresentationElementBase>();
        }

        /// <summary>
        /// Plain text; nothing here checks that ids are unique across the presentation table.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// The name of each child element picks the subclass created, and all children land in this
        /// one list in document order. Example: a text element with content Size, followed by a
        /// decimalTextBox with refId n, defaultValue 5 and content Count, gives a
        /// TextPresentationElement with Value Size, then a DecimalTextBoxPresentationElement with
        /// RefId n, DefaultValueAsString 5 and Value Count. On writing, each item's runtime type
        /// selects the element name. On reading, XmlSerializer skips a child whose name is not
        /// listed here instead of failing.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "text", Type = typeof(TextPresentationElement))]
        [System.Xml.Serialization.XmlElement(ElementName = "decimalTextBox", Type = typeof(DecimalTextBoxPresentationElement))]
        [System.Xml.Serialization.XmlElement(ElementName = "textBox", Type = typeof(TextBoxPresentationElement))]
        [System.Xml.Serialization.XmlElement(ElementName = "checkBox", Type = typeof(CheckBoxPresentationElement))]
        [System.Xml.Serialization.XmlElement(ElementName = "comboBox", Type = typeof(ComboBoxPresentationElement))]
        [System.Xml.Serialization.XmlElement(ElementName = "dropdownList", Type = typeof(DropdownListPresentationElement))]
        [System.Xml.Serialization.XmlElement(ElementName = "listBox", Type = typeof(ListBoxPresentationElement))]
        [System.Xml.Serialization.XmlElement(ElementName = "longDecimalTextBox", Type = typeof(LongDecimalTextBoxPresentationElement))]
        [System.Xml.Serialization.XmlElement(ElementName = "multiTextBox", Type = typeof(MultiTextBoxPresentationElement))]
        public System.Collections.Generic.List<PresentationElementBase> Items { get; set; }

        /// <summary>
        /// Indicates whether the Items element has been set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Boolean ItemsSpecified
        {
            // Returns false both for a null list and for one with zero entries, and true as soon
            // as one control is present.
            get { return (Items != null && Items.Count > 0); }
        }
    }

    /// <summary>
    /// Has no members of its own and serves only as the shared element type of Presentation.Items.
    /// Code reading that list has to test each entry's runtime type to reach its data.
    /// </summary>
    public class PresentationElementBase
    {
    }

    public class TextPresentationElement : PresentationElementBase
    {
        /// <summary>
        /// Only the element's character content is kept; no attributes of a text control are
        /// mapped.
        /// </summary>
        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }
    }

    /// <summary>
    /// Every attribute is kept as a string. Values such as spin true or defaultValue 10 are
    /// therefore not converted at load time, and a malformed value cannot make deserialization
    /// fail.
    /// </summary>
    public class DecimalTextBoxPresentationElement : PresentationElementBase
    {
        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "refId")]
        public string RefId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultValue")]
        public string DefaultValueAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "spin")]
        public string SpinAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "spinStep")]
        public string SpinStepAsString { get; set; }
    }

    /// <summary>
    /// Same fields as DecimalTextBoxPresentationElement but bound to the longDecimalTextBox
    /// element. The two therefore stay distinct types after parsing, even though their fields
    /// match.
    /// </summary>
    public class LongDecimalTextBoxPresentationElement : PresentationElementBase
    {
        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "refId")]
        public string RefId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultValue")]
        public string DefaultValueAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "spin")]
        public string SpinAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "spinStep")]
        public string SpinStepAsString { get; set; }
    }

    /// <summary>
    /// A default value can arrive in two forms: as an attribute, held in DefaultValueAttribute, and
    /// as a child element, held in DefaultValue. Both are kept separately, and neither overrides
    /// the other.
    /// </summary>
    public class TextBoxPresentationElement : PresentationElementBase
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "refId")]
        public string RefId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultValue")]
        public string DefaultValueAttribute { get; set; }

        /// <summary>
        /// label is a child element here, while controls such as checkBox keep their caption as
        /// element text in Value.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "label")]
        public string Label { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "defaultValue")]
        public string DefaultValue { get; set; }
    }

    /// <summary>
    /// The caption text goes to Value. The remaining attributes stay as raw strings, so
    /// defaultChecked true is stored as the text true, not as a Boolean.
    /// </summary>
    public class CheckBoxPresentationElement : PresentationElementBase
    {
        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "refId")]
        public string RefId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "noSort")]
        public string NoSortAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultItem")]
        public string DefaultItem { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultChecked")]
        public string DefaultCheckedAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultValue")]
        public string DefaultValueAttribute { get; set; }
    }

    /// <summary>
    /// No constructor creates Suggestion, the only list in this file left unset, so a newly
    /// constructed instance has it null. SuggestionSpecified therefore has to test for null before
    /// reading Count.
    /// </summary>
    public class ComboBoxPresentationElement : PresentationElementBase
    {
        /// <summary>
        /// Returns a value indicating whether the Suggestion element has been set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Boolean SuggestionSpecified
        {
            // Example: two suggestion children give a Count of 2 and true, while no suggestion
            // children leave it false, whether the list is null or empty.
            get { return (Suggestion != null && Suggestion.Count > 0); }
        }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "refId")]
        public string RefId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "noSort")]
        public string NoSortAsString { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "label")]
        public string Label { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "default")]
        public string Default { get; set; }

        /// <summary>
        /// Each suggestion child contributes its text as one string, in document order.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "suggestion")]
        public System.Collections.Generic.List<string> Suggestion { get; set; }
    }

    /// <summary>
    /// noSort and defaultItem stay as text, so a defaultItem of 2 is the string 2 and must be
    /// converted before it can be used as a number.
    /// </summary>
    public class DropdownListPresentationElement : PresentationElementBase
    {
        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "refId")]
        public string RefId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "noSort")]
        public string NoSortAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultItem")]
        public string DefaultItemAsString { get; set; }
    }

    /// <summary>
    /// required is kept as text, so required true is stored as the string true.
    /// </summary>
    public class ListBoxPresentationElement : PresentationElementBase
    {
        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "refId")]
        public string RefId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "required")]
        public string RequiredAsString { get; set; }
    }

    /// <summary>
    /// showAsDialog and defaultHeight are kept as text; a defaultHeight of 3 stays the string 3.
    /// </summary>
    public class MultiTextBoxPresentationElement : PresentationElementBase
    {
        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "refId")]
        public string RefId { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "showAsDialog")]
        public string ShowAsDialogAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultHeight")]
        public string DefaultHeightAsString { get; set; }
    }

    /// <summary>
    /// Root of a policyDefinitions document. The four Specified properties below let writing omit
    /// each list that is null or empty.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "policyDefinitions")]
    public class PolicyDefinitions
    {
        [System.Xml.Serialization.XmlIgnore]
        public Boolean AnnotationsSpecified
        {
            get { return (Annotations != null && Annotations.Count > 0); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Boolean CategoriesSpecified
        {
            get { return (Categories != null && Categories.Count > 0); }
        }

        /// <summary>
        /// Like PolicyDefinitionResources.File, this carries a value alongside the parsed data that
        /// the XML never supplies.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string File { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Boolean PoliciesSpecified
        {
            get { return (Policies != null && Policies.Count > 0); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Boolean SupersededAdmsSpecified
        {
            get { return (SupersededAdms != null && SupersededAdms.Count > 0); }
        }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "revision")]
        public string Revision { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "schemaVersion")]
        public string SchemaVersion { get; set; }

        /// <summary>
        /// A single element. It is null when policyNamespaces is absent, because the constructor
        /// leaves it unset.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "policyNamespaces")]
        public PolicyNamespaces PolicyNamespaces { get; set; }

        /// <summary>
        /// supersededAdm repeats directly under the root without a wrapper, and each child becomes
        /// one SupersededAdm.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "supersededAdm")]
        public System.Collections.Generic.List<SupersededAdm> SupersededAdms { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "annotation")]
        public System.Collections.Generic.List<Annotation> Annotations { get; set; }

        /// <summary>
        /// This Resources type holds only the two attributes of the resources element, unlike
        /// AdmlResources, which carries the tables of the resource file.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "resources")]
        public Resources Resources { get; set; }

        /// <summary>
        /// The top-level supportedOn, which in this position carries the products and definitions
        /// lists. The same type is also used under each Policy.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "supportedOn")]
        public SupportedOn SupportedOn { get; set; }

        /// <summary>
        /// categories and policies are wrapped lists. Without CategoriesSpecified and
        /// PoliciesSpecified, writing an instance whose lists are empty would still emit empty
        /// categories and policies elements.
        /// </summary>
        [System.Xml.Serialization.XmlArray("categories")]
        [System.Xml.Serialization.XmlArrayItem("category")]
        public System.Collections.Generic.List<Category> Categories { get; set; }

        [System.Xml.Serialization.XmlArray("policies")]
        [System.Xml.Serialization.XmlArrayItem("policy")]
        public System.Collections.Generic.List<Policy> Policies { get; set; }

        /// <summary>
        /// Only the four lists are created here. PolicyNamespaces, Resources and SupportedOn are
        /// not, so they are null whenever their elements are missing.
        /// </summary>
        public PolicyDefinitions()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            SupersededAdms = new System.Collections.Generic.List<SupersededAdm>();
            Annotations = new System.Collections.Generic.List<Annotation>();
            Categories = new System.Collections.Generic.List<Category>();
            Policies = new System.Collections.Generic.List<Policy>();
        }
    }

    /// <summary>
    /// One target plus any number of using entries. Target and Using bind identical prefix and
    /// namespace attributes, but to different element names, which is why they are separate types.
    /// </summary>
    public class PolicyNamespaces
    {
        [System.Xml.Serialization.XmlIgnore]
        public Boolean UsingsSpecified
        {
            get { return (Usings != null && Usings.Count > 0); }
        }

        /// <summary>
        /// A single target element. It is null when missing, because the constructor creates only
        /// Usings.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "target")]
        public Target Target { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "using")]
        public System.Collections.Generic.List<Using> Usings { get; set; }

        public PolicyNamespaces()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            Usings = new System.Collections.Generic.List<Using>();
        }
    }

    public class Target
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "prefix")]
        public string Prefix { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "namespace")]
        public string Namespace { get; set; }
    }

    public class Using
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "prefix")]
        public string Prefix { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "namespace")]
        public string Namespace { get; set; }
    }

    /// <summary>
    /// Records only the fileName attribute of a supersededAdm element.
    /// </summary>
    public class SupersededAdm
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "fileName")]
        public string FileName { get; set; }
    }

    /// <summary>
    /// Only the application attribute is bound; any text or child content of an annotation element
    /// is not kept.
    /// </summary>
    public class Annotation
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "application")]
        public string Application { get; set; }
    }

    public class Resources
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "minRequiredRevision")]
        public string MinRequiredRevision { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "fallbackCulture")]
        public string FallbackCulture { get; set; }
    }

    /// <summary>
    /// One type serves both the top-level supportedOn table and a Policy's supportedOn. Whichever
    /// parts are absent in a given place stay at their defaults: Ref null and both lists empty.
    /// </summary>
    public class SupportedOn
    {
        [System.Xml.Serialization.XmlIgnore]
        public Boolean DefinitionsSpecified
        {
            get { return (Definitions != null && Definitions.Count > 0); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Boolean ProductsSpecified
        {
            get { return (Products != null && Products.Count > 0); }
        }

        /// <summary>
        /// Held as plain text; nothing in this type resolves it against Definitions.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "ref")]
        public string Ref { get; set; }

        /// <summary>
        /// products and definitions are wrapped lists, hence the Specified properties above, which
        /// keep empty wrappers out of the output.
        /// </summary>
        [System.Xml.Serialization.XmlArray("products")]
        [System.Xml.Serialization.XmlArrayItem("product")]
        public System.Collections.Generic.List<Product> Products { get; set; }

        [System.Xml.Serialization.XmlArray("definitions")]
        [System.Xml.Serialization.XmlArrayItem("definition")]
        public System.Collections.Generic.List<Definition> Definitions { get; set; }

        public SupportedOn()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            Products = new System.Collections.Generic.List<Product>();
            Definitions = new System.Collections.Generic.List<Definition>();
        }
    }

    /// <summary>
    /// Versions nest product, majorVersion, minorVersion, with each level repeating directly inside
    /// its parent without a wrapper.
    /// </summary>
    public class Product
    {
        [System.Xml.Serialization.XmlElement(ElementName = "majorVersion")]
        public System.Collections.Generic.List<MajorVersion> MajorVersions { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "displayName")]
        public string DisplayName { get; set; }

        public Product()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            MajorVersions = new System.Collections.Generic.List<MajorVersion>();
        }
    }

    public class MajorVersion
    {
        [System.Xml.Serialization.XmlElement(ElementName = "minorVersion")]
        public System.Collections.Generic.List<MinorVersion> MinorVersions { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// XmlSerializer parses this as an unsigned integer, unlike most numeric-looking attributes
        /// in this file. A missing attribute leaves 0. Text such as -1, or 4294967296 (one past the
        /// uint maximum), makes deserialization throw, wrapped in an InvalidOperationException.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "versionIndex")]
        public uint VersionIndex { get; set; }

        public MajorVersion()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            MinorVersions = new System.Collections.Generic.List<MinorVersion>();
        }
    }

    public class MinorVersion
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Same uint parsing and failure cases as MajorVersion.VersionIndex.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "versionIndex")]
        public uint VersionIndex { get; set; }
    }

    /// <summary>
    /// A named condition built from an and list and an or list, each of which can mix reference and
    /// range entries.
    /// </summary>
    public class Definition
    {
        /// <summary>
        /// Indicates whether the And element has been set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Boolean AndsSpecified
        {
            // Without this, an empty and wrapper would be written for every definition, since
            // XmlArray writes the wrapper even for an empty list.
            get { return (Ands != null && Ands.Count > 0); }
        }

        /// <summary>
        /// Indicates whether the Or element has been set.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Boolean OrsSpecified
        {
            // Does the same for the or wrapper.
            get { return (Ors != null && Ors.Count > 0); }
        }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// The child's element name picks Reference or Range, and document order is preserved
        /// within each list. Example: an and element holding a reference with ref a, then a range
        /// with ref b, minVersionIndex 1 and maxVersionIndex 3, yields Ands with a Reference
        /// followed by a Range.
        /// </summary>
        [System.Xml.Serialization.XmlArray("and")]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "reference", Type = typeof(Reference))]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "range", Type = typeof(Range))]
        public System.Collections.Generic.List<RefBase> Ands { get; set; }

        [System.Xml.Serialization.XmlArray("or")]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "reference", Type = typeof(Reference))]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "range", Type = typeof(Range))]
        public System.Collections.Generic.List<RefBase> Ors { get; set; }

        public Definition()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            Ands = new System.Collections.Generic.List<RefBase>();
            Ors = new System.Collections.Generic.List<RefBase>();
        }
    }

    /// <summary>
    /// An empty base that lets Reference and Range share the Ands and Ors lists; readers must check
    /// each entry's runtime type.
    /// </summary>
    public class RefBase
    {
    }

    /// <summary>
    /// Version bounds are kept as text, so minVersionIndex 1 is the string 1. This differs from
    /// VersionIndex on MajorVersion and MinorVersion, which are parsed as uint.
    /// </summary>
    public class Range : RefBase
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "ref")]
        public string Ref { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "minVersionIndex")]
        public string MinVersionIndexAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "maxVersionIndex")]
        public string MaxVersionIndexAsString { get; set; }
    }

    /// <summary>
    /// Same as Range, without an upper bound.
    /// </summary>
    public class Reference : RefBase
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "ref")]
        public string Ref { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "minVersionIndex")]
        public string MinVersionIndexAsString { get; set; }
    }

    /// <summary>
    /// Unlike Policy, Category has no Specified properties. Its annotation and seeAlso lists are
    /// bound with XmlElement, so they simply write nothing when empty.
    /// </summary>
    public class Category
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "displayName")]
        public string DisplayName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "explainText")]
        public string ExplainText { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "annotation")]
        public System.Collections.Generic.List<Annotation> Annotations { get; set; }

        /// <summary>
        /// Null when the category has no parentCategory element; otherwise Ref holds the text of
        /// the ref attribute, with no lookup.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "parentCategory")]
        public ParentCategory ParentCategory { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "seeAlso")]
        public System.Collections.Generic.List<SeeAlso> SeeAlsos { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "keywords")]
        public Keywords Keywords { get; set; }

        public Category()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            Annotations = new System.Collections.Generic.List<Annotation>();
            SeeAlsos = new System.Collections.Generic.List<SeeAlso>();
        }
    }

    /// <summary>
    /// Has no members, so a seeAlso element is recognised but its content is discarded on reading.
    /// Only how many appeared is retained, and writing emits that many empty seeAlso elements.
    /// </summary>
    public class SeeAlso
    {
    }

    public class ParentCategory
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "ref")]
        public string Ref { get; set; }
    }

    /// <summary>
    /// Like SeeAlso, this keeps only the presence of the element: Keywords is non-null when a
    /// keywords element was read and null otherwise.
    /// </summary>
    public class Keywords
    {
    }

    public class Policy
    {
        [System.Xml.Serialization.XmlIgnore]
        public Boolean AnnotationsSpecified
        {
            get { return (Annotations != null && Annotations.Count > 0); }
        }

        /// <summary>
        /// elements is a wrapped list, so this suppresses an empty elements wrapper on output.
        /// AnnotationsSpecified and SeeAlsosSpecified cover the unwrapped lists.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Boolean ElementsSpecified
        {
            get { return (Elements != null && Elements.Count > 0); }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Boolean SeeAlsosSpecified
        {
            get { return (SeeAlsos != null && SeeAlsos.Count > 0); }
        }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "clientExtension")]
        public string ClientExtension { get; set; }

        /// <summary>
        /// Parsed into PolicyClass by name. Text that matches none of its serialized values makes
        /// deserialization throw, and a missing attribute leaves the enum's default value.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "class")]
        public PolicyClass ClassType { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "displayName")]
        public string DisplayName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "explainText")]
        public string ExplainText { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "presentation")]
        public string Presentation { get; set; }

        /// <summary>
        /// key and valueName stay as plain text, with no validation.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "valueName")]
        public string ValueName { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "annotation")]
        public System.Collections.Generic.List<Annotation> Annotations { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "parentCategory")]
        public ParentCategory ParentCategory { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "seeAlso")]
        public System.Collections.Generic.List<SeeAlso> SeeAlsos { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "keywords")]
        public Keywords Keywords { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "supportedOn")]
        public SupportedOn SupportedOn { get; set; }

        /// <summary>
        /// enabledValue and disabledValue share the Value type, and each is null when its element
        /// is absent.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "enabledValue")]
        public Value EnabledValue { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "disabledValue")]
        public Value DisabledValue { get; set; }

        /// <summary>
        /// enabledList and disabledList share ItemList, and each is null when its element is
        /// absent.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "enabledList")]
        public ItemList EnabledList { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "disabledList")]
        public ItemList DisabledList { get; set; }

        /// <summary>
        /// Seven element names map to seven subclasses of ElementBase, all in one list in document
        /// order. On reading, a child element with an unlisted name is skipped; on writing, each
        /// entry's runtime type chooses its element name.
        /// </summary>
        [System.Xml.Serialization.XmlArray("elements")]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "boolean", Type = typeof(BooleanElement))]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "decimal", Type = typeof(DecimalElement))]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "text", Type = typeof(TextElement))]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "enum", Type = typeof(EnumElement))]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "list", Type = typeof(ListElement))]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "longDecimal", Type = typeof(LongDecimalElement))]
        [System.Xml.Serialization.XmlArrayItem(ElementName = "multiText", Type = typeof(MultiTextElement))]
        public System.Collections.Generic.List<ElementBase> Elements { get; set; }

        public Policy()
        {
            // Not specified in ADMX file, but our code can't handle nulls
            Annotations = new System.Collections.Generic.List<Annotation>();
            SeeAlsos = new System.Collections.Generic.List<SeeAlso>();
            Elements = new System.Collections.Generic.List<ElementBase>();
        }
    }

    /// <summary>
    /// Nothing here limits a value to one of its four children. Reading sets whichever children are
    /// present, and writing emits every non-null property in declaration order.
    /// </summary>
    public class Value
    {
        [System.Xml.Serialization.XmlElement(ElementName = "delete")]
        public DeleteValue DeleteValue { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "decimal")]
        public DecimalValue DecimalValue { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "longDecimal")]
        public LongDecimalValue LongDecimalValue { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "string")]
        public string String { get; set; }
    }

    /// <summary>
    /// An empty marker type: Value.DeleteValue being non-null is the only sign that a delete
    /// element was present.
    /// </summary>
    public class DeleteValue
    {
    }

    public class DecimalValue
    {
        /// <summary>
        /// Parsed as uint, so 4294967295 is the largest value accepted. A negative or larger number
        /// makes deserialization throw.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "value")]
        public uint Value { get; set; }
    }

    public class LongDecimalValue
    {
        /// <summary>
        /// ulong widens the accepted range up to 18446744073709551615, but negative text still
        /// makes deserialization throw.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "value")]
        public ulong Value { get; set; }
    }

    /// <summary>
    /// defaultKey is plain text, and each item child becomes one Item in document order.
    /// </summary>
    public class ItemList
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "defaultKey")]
        public string DefaultKey { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "item")]
        public System.Collections.Generic.List<Item> Items { get; set; }

        public ItemList()
        {
            // Not defined in ADMX file, but our code can't handle nulls
            Items = new System.Collections.Generic.List<Item>();
        }
    }

    /// <summary>
    /// Pairs key and valueName attributes with a nested value element, which reuses the Value type
    /// and its four alternatives.
    /// </summary>
    public class Item
    {
        [System.Xml.Serialization.XmlElement(ElementName = "value")]
        public Value Value { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "valueName")]
        public string ValueName { get; set; }
    }

    /// <summary>
    /// Id is the only member common to all policy element types; the type arguments on
    /// Policy.Elements decide which subclass gets created.
    /// </summary>
    public class ElementBase
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// trueValue, falseValue, trueList and falseList reuse Value and ItemList. Each is null when
    /// its element is absent, since no constructor creates them.
    /// </summary>
    public class BooleanElement : ElementBase
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "clientExtension")]
        public string ClientExtension { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "valueName")]
        public string ValueName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "required")]
        public string RequiredAsString { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "trueValue")]
        public Value TrueValue { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "falseValue")]
        public Value FalseValue { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "trueList")]
        public ItemList TrueList { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "falseList")]
        public ItemList FalseList { get; set; }
    }

    /// <summary>
    /// Every numeric and flag attribute is a string, so a minValue of 0 and a maxValue of 100
    /// arrive as the texts 0 and 100. They are not checked against each other.
    /// </summary>
    public class DecimalElement : ElementBase
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "clientExtension")]
        public string ClientExtension { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "valueName")]
        public string ValueName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "required")]
        public string RequiredAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "minValue")]
        public string MinValueAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "maxValue")]
        public string MaxValueAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "storeAsText")]
        public string StoreAsTextAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "soft")]
        public string SoftAsString { get; set; }
    }

    /// <summary>
    /// maxLength, expandable and soft are kept as text, like the other flags in this file.
    /// </summary>
    public class TextElement : ElementBase
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "clientExtension")]
        public string ClientExtension { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "valueName")]
        public string ValueName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "required")]
        public string RequiredAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "maxLength")]
        public string MaxLengthAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "expandable")]
        public string ExpandableAsString { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "soft")]
        public string SoftAsString { get; set; }
    }

    /// <summary>
    /// Items holds one EnumItem per item child, in document order. The constructor creates the
    /// list, so an instance built in code has it empty rather than null.
    /// </summary>
    public class EnumElement : ElementBase
    {
        [System.Xml.Serialization.XmlAttribute(AttributeName = "clientExtension")]
        public string ClientExtension { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "key")]
        public string Key { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "valueName")]
        public string ValueName { get; set; }

        [System.Xml.Serialization.XmlAttribute(AttributeName = "required")]
        public string RequiredAsString { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "item")]
        public System.Collections.Generic.List<EnumItem> Items { get; set; }

        public EnumElement()
        {
            // Not defined in ADMX file, but our code can't handle nulls
            Items = new System.Collections.Generic.List<EnumItem>();
        }
    }
}
