// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.ModelBinding): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Binds strings from the form, route or query trimmed, unless the property or parameter has [NoTrim]
/// </summary>
public class TrimStringModelBinderProvider : IModelBinderProvider
{
    public IModelBinder GetBinder(ModelBinderProviderContext context)
    {
        if (context.Metadata.ModelType != typeof(string))
            return null;

        if (context.Metadata is DefaultModelMetadata metadata && metadata.Attributes.Attributes.OfType<NoTrimAttribute>().Any())
            return null;

        var inner = new SimpleTypeModelBinder(typeof(string), context.Services.GetRequiredService<ILoggerFactory>());

        return new TrimStringModelBinder(inner);
    }

    private sealed class TrimStringModelBinder : IModelBinder
    {
        private readonly IModelBinder _inner;

        public TrimStringModelBinder(IModelBinder inner)
        {
            _inner = inner;
        }

        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            await _inner.BindModelAsync(bindingContext);
            if (bindingContext.Result.IsModelSet && bindingContext.Result.Model is string value)
                bindingContext.Result = ModelBindingResult.Success(value.Trim());
        }
    }
}
