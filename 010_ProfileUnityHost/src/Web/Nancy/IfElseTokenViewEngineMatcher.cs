/*
 * Expands conditional blocks in super-simple views, written
 * @IfElse[Not][Null][.Model|.Context].Name[.Name...] then the if text, an optional @Else part and
 * @EndCondition. Invoke replaces each match with the if or else text after resolving the dotted
 * path against the view model, or against the host's NancyContext when the source is Context.
 * Resolution walks one name at a time through string-keyed dictionaries, DynamicDictionaryValue
 * wrappers and public properties or fields, and any missing step leaves the whole path unresolved.
 * The resolved value then becomes a boolean through a null test, a Has collection test, or a plain
 * bool check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Nancy;
using Nancy.ViewEngines.SuperSimpleViewEngine;

using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Constants;

namespace ProfileUnity.Host.Web.Nancy
{
    public sealed class IfElseTokenViewEngineMatcher : ISuperSimpleViewEngineMatcher
    {
        private static readonly Regex _ifElseRegEx = new Regex(@"@IfElse(?<Not>Not)?(?<Null>Null)?(?:\.(?<ModelSource>(Model|Context)+))?(?:\.(?<ParameterName>[a-zA-Z0-9-_]+))+;?(?<IfContents>.*?)(@Else(?<ElseContents>.*?))?@EndCondition;?", RegexOptions.Compiled | RegexOptions.Singleline);

        public string Invoke(string content, object model, IViewEngineHost host)
        {
            var returnValue = content;
            returnValue = _ifElseRegEx.Replace(returnValue, m =>
            {
                var parameters = GetCaptureGroupValues(m, "ParameterName");
                var modelReplacementType = GetCaptureGroupValues(m, "ModelSource").SingleOrDefault();

                var source = model;
                if (modelReplacementType != null && modelReplacementType.Equals("Context", StringComparison.OrdinalIgnoreCase))
                    source = host.Context;

                // Example: @IfElseNot.Model.User.IsAdmin;A@ElseB@EndCondition resolves
                // model.User.IsAdmin; if that is true, Not flips it and the block becomes B.
                var result = GetPredicateResult(source, parameters, m.Groups["Null"].Value == "Null");

                if (m.Groups["Not"].Value == "Not")
                {
                    result = !result;
                }

                return result ? m.Groups["IfContents"].Value : m.Groups["ElseContents"].Value;
            });

            return returnValue;
        }

        private static Tuple<bool, object> DynamicDictionaryPropertyEvaluator(object model, string propertyName)
        {
            var dictionary = (IDictionary<string, object>)model;

            // A missing key reports not-found, which is distinct from a key that is present with a
            // null value.
            if (!dictionary.TryGetValue(propertyName, out var result))
                return new Tuple<bool, object>(false, null);

            return new Tuple<bool, object>(true, result);
        }

        private static IEnumerable<string> GetCaptureGroupValues(Match m, string groupName)
        {
            return m.Groups[groupName].Captures.Cast<Capture>().Select(c => c.Value);
        }

        private static bool GetHasPredicateResultFromSubstitutionObject(object substitutionObject)
        {
            var returnValue = false;
            if (substitutionObject is ICollection enumerable)
            {
                returnValue = enumerable.Count != 0;
            }
            return returnValue;
        }

        private static bool GetPredicateResult(object item, IEnumerable<string> properties, bool nullCheck)
        {
            var result = GetPropertyValueFromParameterCollection(item, properties);

            // This fallback applies when the last name is not found and starts with Has. HasItems
            // looks up Items instead and is true only for an ICollection with Count above zero, so
            // a list of 3 gives true. The Null flag is not applied on this path.
            if (!result.Item1 && properties.Last().StartsWith("Has"))
            {
                var parameters = properties
                    .Take(properties.Count() - 1)
                    .Concat(new[]
                                {
                                    properties.Last().Substring(3)
                                });

                result = GetPropertyValueFromParameterCollection(item, parameters);
                return GetHasPredicateResultFromSubstitutionObject(result.Item2);
            }

            return GetPredicateResultFromSubstitutionObject(result.Item2, nullCheck);
        }

        private static bool GetPredicateResultFromSubstitutionObject(object substitutionObject, bool nullCheck)
        {
            // With Null, an unresolved path also counts as null, because a failed lookup returns
            // null as its value.
            if (nullCheck)
            {
                return substitutionObject == null;
            }

            if (substitutionObject != null)
            {
                // Values exposing a Value property, such as DynamicDictionaryValue, are unwrapped
                // through dynamic dispatch before the bool test.
                if (substitutionObject.GetType().GetProperty("Value") != null)
                {
                    dynamic obj = substitutionObject;
                    substitutionObject = obj.Value;
                }
            }

            // Anything other than a bool, including null, strings and numbers, evaluates to false.
            var returnValue = false;

            if (substitutionObject is bool value)
            {
                returnValue = value;
            }
            return returnValue;
        }

        private static Tuple<bool, object> GetPropertyValue(object model, string propertyName)
        {
            if (model == null || propertyName.IsEmpty())
                return new Tuple<bool, object>(false, null);

            if (model is IDictionary<string, object>)
                return DynamicDictionaryPropertyEvaluator(model, propertyName);

            if (model is IDynamicMetaObjectProvider)
            {
                if (model is DynamicDictionaryValue v)
                {
                    return GetPropertyValue(v.Value, propertyName);
                }

                // Other dynamic types cannot be walked; the exception propagates out of Invoke and
                // fails the render.
                throw new ArgumentException("model must be a standard type or implement IDictionary<string, object>", nameof(model));
            }

            return StandardTypePropertyEvaluator(model, propertyName);
        }

        private static Tuple<bool, object> GetPropertyValueFromParameterCollection(object model, IEnumerable<string> parameters)
        {
            // With no names the model itself is the value; an empty sequence gives the same result
            // through the loop.
            if (parameters == null)
                return new Tuple<bool, object>(true, model);

            var currentValue = model;
            foreach (var parameter in parameters)
            {
                var propertyResult = GetPropertyValue(currentValue, parameter);

                if (!propertyResult.Item1)
                {
                    return new Tuple<bool, object>(false, null);
                }

                currentValue = propertyResult.Item2;
            }

            return new Tuple<bool, object>(true, currentValue);
        }

        private static Tuple<bool, object> StandardTypePropertyEvaluator(object model, string propertyName)
        {
            var type = model.GetType();
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            // Names match case-sensitively across public static and instance members, and a
            // property wins over a field of the same name.
            var property = properties
                .Where(p => string.Equals(p.Name, propertyName, StringComparison.InvariantCulture))
                .FirstOrDefault();

            if (property != null)
            {
                var propertyValue = property.GetValue(model, null);
                return new Tuple<bool, object>(true, propertyValue);
            }

            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            var field = fields
                .Where(p => string.Equals(p.Name, propertyName, StringComparison.InvariantCulture))
                .FirstOrDefault();
            return field == null ?
                new Tuple<bool, object>(false, null) :
                new Tuple<bool, object>(true, field.GetValue(model));
        }
    }
}
