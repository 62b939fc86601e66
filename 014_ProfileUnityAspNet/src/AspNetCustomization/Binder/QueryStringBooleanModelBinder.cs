/*
 * Binds a boolean model value from the request, treating a query key sent without a value as true.
 * A missing key binds as false instead of failing. Any other text binds only when Boolean.TryParse
 * accepts it.
 */
using System;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Threading.Tasks;

namespace ProfileUnity.AspNet.AspNetCustomization.Binder
{
    public class QueryStringBooleanModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException(nameof(bindingContext));
            }

            var modelName = bindingContext.ModelName;

            var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);

            // When no provider has a value, the binder falls back to the raw query, so "?flag"
            // gives true and a request with no flag key gives false.
            if (valueProviderResult == ValueProviderResult.None)
            {
                // Check if the parameter is present in the query string without a value -> true
                var queryCollection = bindingContext.ActionContext.HttpContext.Request.Query;
                if (queryCollection.ContainsKey(modelName))
                {
                    bindingContext.Result = ModelBindingResult.Success(true);
                    return Task.CompletedTask;
                }
                
                bindingContext.Result = ModelBindingResult.Success(false);
                return Task.CompletedTask;
            }

            var value = valueProviderResult.FirstValue;

            if (string.IsNullOrEmpty(value))
            {
                // Parameter exists but has no value -> treat as true
                bindingContext.Result = ModelBindingResult.Success(true);
                return Task.CompletedTask;
            }

            // Parsing ignores case, so "False" gives false, while "1" or "yes" fail here.
            if (Boolean.TryParse(value, out bool boolValue))
            {
                bindingContext.Result = ModelBindingResult.Success(boolValue);
                return Task.CompletedTask;
            }

            // Result stays unset, so binding fails and the error shows in ModelState.
            bindingContext.ModelState.AddModelError(modelName, "Value could not be parsed as boolean");
            return Task.CompletedTask;
            
        }
    }
}
