using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace SelriTo.Web;

/// <summary>
/// Keeps the request body UNREAD until the action asks for it.
///
/// Removes the form value providers before model binding, so a form-encoded
/// delivery is not consumed by form binding and the action reads the raw body
/// itself, from the start.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class RawBodyAttribute : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var factories = context.ValueProviderFactories;
        // Iterates backwards so RemoveAt does not skip the next factory.
        for (var i = factories.Count - 1; i >= 0; i--)
        {
            // All three form providers would read and consume the form body; removing them leaves
            // the stream for the action's own raw read.
            if (factories[i] is FormValueProviderFactory or FormFileValueProviderFactory or JQueryFormValueProviderFactory)
                factories.RemoveAt(i);
        }
    }

    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
