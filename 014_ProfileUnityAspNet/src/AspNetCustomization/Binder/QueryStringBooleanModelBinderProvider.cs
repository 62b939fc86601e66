/*
 * Supplies QueryStringBooleanModelBinder for bool and nullable bool parameters; returning null for
 * any other type leaves the choice to the next registered provider.
 */
using System;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace ProfileUnity.AspNet.AspNetCustomization.Binder
{
    public class QueryStringBooleanModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Nullable bool is included so optional flags bind the same way.
            if (context.Metadata.ModelType == typeof(bool) || context.Metadata.ModelType == typeof(bool?))
            {
                return new QueryStringBooleanModelBinder();
            }

            return null;
        }
    }
}
