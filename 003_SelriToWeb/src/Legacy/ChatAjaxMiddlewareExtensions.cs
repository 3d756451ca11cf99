/*
 * Adds ChatAjaxMiddleware to the request pipeline at the point where this is called.
 */
using Microsoft.AspNetCore.Builder;

namespace SelriTo.Web.Legacy;

/// <summary>Extension method for Program.cs registration.</summary>
public static class ChatAjaxMiddlewareExtensions
{
    public static IApplicationBuilder UseLegacyChatAjax(this IApplicationBuilder app)
    {
        return app.UseMiddleware<ChatAjaxMiddleware>();
    }
}
