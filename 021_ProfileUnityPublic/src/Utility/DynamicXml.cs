/*
 * Lets dynamic member access walk parsed XML. A member name matches an attribute of the first
 * wrapped element, or else its descendants, by case-insensitive local name. One matching element
 * yields its text, while several yield a new wrapper over all of them. Indexing and enumeration
 * wrap single elements, and "value" and "count" read the wrapper itself.
 */
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace ProfileUnity.Public.Utility
{
    public class DynamicXml : DynamicObject, IEnumerable
    {
        private readonly List<XElement> _elements;

        public DynamicXml(string text)
        {
            var x = XDocument.Parse(text);
            // Only the root is held, so lookups start there.
            _elements =
                new List<XElement>
                {
                    x.Root
                };
        }

        protected DynamicXml(XElement element)
        {
            _elements =
                new List<XElement>
                {
                    element
                };
        }

        protected DynamicXml(IEnumerable<XElement> elements)
        {
            _elements = new List<XElement>(elements);
        }

        public IEnumerator GetEnumerator()
        {
            foreach (XElement element in _elements)
                yield return new DynamicXml(element);
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            // The index must be an int: any other type fails the cast, and an out-of-range index
            // throws from the list.
            var index = (int)indexes[0];
            result = new DynamicXml(_elements[index]);
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;

            // Because of this lowering, an attribute or child named "value" or "count" can't be
            // reached by name.
            var binderName = binder.Name.ToLower();

            if (binderName == "value")
            {
                result = _elements[0].Value;
            }
            else if (binderName == "count")
            {
                result = _elements.Count;
            }
            else
            {
                var attributes = _elements[0].Attributes();
                // Descendants searches every depth, so a grandchild of that name matches too.
                var elements = _elements[0].Descendants();

                var attribute = attributes.FirstOrDefault(x => x.Name.LocalName.ToLower().Equals(binderName));
                if (attribute != null)
                {
                    // The XAttribute itself is returned, not its text, unlike a single matching
                    // element.
                    result = attribute;
                }
                else
                {
                    var descendants = elements.Where(x => x.Name.LocalName.ToLower().Equals(binderName));

                    var xElements = descendants as XElement[] ?? descendants.ToArray();
                    // Returning false makes the runtime binder throw for the missing member.
                    if (!xElements.Any()) return false;

                    if (xElements.Length == 1)
                        result = xElements[0].Value;
                    else
                        result = new DynamicXml(xElements);
                }
            }

            return true;
        }
    }
}
