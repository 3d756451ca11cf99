using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SelriTo.Core.Licensing;
using SelriTo.Web.Auth;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;

namespace SelriTo.Web.ApiDocs;

/// <summary>
/// Builds the OpenAPI 3.0 document for the SelriTo API from three sources: the
/// endpoints that exist (the app's own <see cref="IApiDescriptionGroupCollectionProvider"/>),
/// how each one behaves (the authorization attributes a controller action declares), and
/// the hand-written prose in the overlay resource.
/// </summary>
public static class OpenApiGenerator
{
    /// <summary>The embedded overlay: prose, examples, tags and security — everything that
    /// cannot be derived from the code.</summary>
    public const string OverlayResourceName = "SelriTo.Web.ApiDocs.openapi.overlay.json";

    /// <summary>Why a controller action is left out of the description. These are the reasons
    /// the tests allow; a new one means the description and the sign-in gate have diverged, and
    /// somebody has to decide what to put in the vocabulary, not just add a string.</summary>
    public const string ReasonOutsideApi = "outside /api/v1";
    public const string ReasonDenyAccessTokens = "dashboard sign-in only ([DenyAccessTokens])";
    public const string ReasonTokenForbiddenPath = "sign-in, SSO, token or push management: access tokens are refused here";
    public const string ReasonNoHttpMethod = "no HTTP method declared";

    static readonly string[] Methods = { "get", "put", "post", "delete", "patch", "head", "options" };

    /// <summary>Controller-name suffix → the tag the API reference groups operations under.
    /// Controllers not listed get a tag of their own (<see cref="Humanize"/> of the name).</summary>
    static readonly Dictionary<string, string> TagNames = new(StringComparer.Ordinal)
    {
        // These three are the same "talk to one visitor" surface under permission groups; the
        // reference presents them together.
        ["Sessions"] = "Conversations",
        ["ConversationAttributes"] = "Conversations",
        ["ConversationTools"] = "Conversations",
        ["ChannelReplies"] = "Messages",
        // Channels.
        ["ChannelWebhook"] = "Channels",
        // Account.
        ["Auth"] = "Account",
        // Agent bots.
        ["AgentBots"] = "Agent bots",
        // Offline messages.
        ["MissChats"] = "Offline messages",
        // Knowledge base.
        ["Kb"] = "Knowledge base",
        ["KnowledgeSources"] = "Knowledge base",
        // AI.
        ["AiAdmin"] = "AI",
        ["AiActionRuns"] = "AI",
        ["BotTestBench"] = "AI",
        ["Copilot"] = "AI",
        ["Chatbot"] = "AI",
        // Help center.
        ["HelpCenter"] = "Help center",
        // Blocked visitors.
        ["IpBlocks"] = "Blocked visitors",
    };

    /// <summary>Action methods whose summary needs the controller's name to mean anything.</summary>
    static readonly HashSet<string> GenericActions = new(StringComparer.Ordinal)
    {
        "Get", "GetAll", "GetById", "GetOne", "List", "Index", "Search",
        "Create", "Add",
        "Update", "Save",
        "Delete", "Remove",
        "Mine",
    };

    /// <summary>Deterministic, readable ordering for an operation's keys — not semantically
    /// meaningful in OpenAPI, but a diff is only reviewable if the serializer has no taste of
    /// its own to contribute.</summary>
    static readonly string[] KeyOrder =
    {
        "tags", "summary", "description", "operationId", "parameters", "requestBody", "responses", "security", "deprecated",
    };

    public static JsonObject LoadOverlay()
    {
        using var stream = typeof(OpenApiGenerator).Assembly.GetManifestResourceStream(OverlayResourceName)
            ?? throw new InvalidOperationException("The OpenAPI overlay is not embedded in the assembly.");
        return JsonNode.Parse(stream, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
    }

    /// <summary>
    /// Builds the description for the controllers in <paramref name="assembly"/>, reading them
    /// through the API explorer over a minimal MVC registration.
    /// </summary>
    public static OpenApiBuildResult BuildForAssembly(Assembly assembly, JsonObject? overlay = null)
    {
        using var services = ExplorerServices(assembly);
        var provider = services.GetRequiredService<IApiDescriptionGroupCollectionProvider>();
        var descriptions = provider.ApiDescriptionGroups.Items.SelectMany(g => g.Items).ToList();
        return Build(descriptions, overlay ?? LoadOverlay());
    }

    /// <summary>The minimal MVC registration the explorer needs (a logger, a diagnostic listener
    /// — controller discovery uses <c>DiagnosticSource</c> — and this assembly's controllers as
    /// the only application part). The caller disposes it.</summary>
    public static ServiceProvider ExplorerServices(Assembly assembly)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(new DiagnosticListener("Microsoft.AspNetCore"));
        services.AddSingleton<DiagnosticSource>(sp => sp.GetRequiredService<DiagnosticListener>());
        var mvc = services.AddControllers();
        mvc.PartManager.ApplicationParts.Clear();
        mvc.AddApplicationPart(assembly);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Generates the description over the endpoints the explorer reports. <paramref name="overlay"/>
    /// is copied first, so the caller's document is never modified.
    /// </summary>
    public static OpenApiBuildResult Build(IEnumerable<ApiDescription> descriptions, JsonObject overlay)
    {
        // Working on a deep copy lets the rest of this method read overlay sections freely while
        // the caller's object stays untouched.
        overlay = (JsonObject)(overlay?.DeepClone() ?? new JsonObject());
        var components = overlay["components"] as JsonObject ?? new JsonObject();
        var overlayComponentSchemas = components["schemas"] as JsonObject ?? new JsonObject();
        // Overlay schema names are reserved up front so a generated DTO with the same name is
        // qualified rather than replacing the hand-written schema.
        var schemas = new SchemaRegistry(reserved: new HashSet<string>(overlayComponentSchemas.Select(p => p.Key), StringComparer.Ordinal));
        var overlayPaths = overlay["paths"] as JsonObject ?? new JsonObject();
        var excluded = new List<ExcludedEndpoint>();

        // path (raw) -> method -> operation, merged per path so repeated routes keep one item.
        var items = new SortedDictionary<string, JsonObject>(StringComparer.Ordinal);
        var opIds = new HashSet<string>(StringComparer.Ordinal);
        var tags = new SortedSet<string>(StringComparer.Ordinal);
        var count = 0;

        // Sorting by path then method makes operationId suffixes, tag order and output identical
        // for the same controllers, whatever order the explorer reports them in.
        foreach (var d in descriptions.Where(d => d.ActionDescriptor is ControllerActionDescriptor)
                                      .OrderBy(d => d.RelativePath, StringComparer.Ordinal)
                                      .ThenBy(d => d.HttpMethod, StringComparer.Ordinal))
        {
            var action = (ControllerActionDescriptor)d.ActionDescriptor!;
            // Normalizing before the exclusion check means the "/api/v1/" prefix test and the
            // forbidden-path test both see the lowercased, leading-slash form.
            var path = NormalizePath(d.RelativePath);
            var title = action.ControllerTypeInfo.Name + "." + action.MethodInfo.Name;

            // An action with no HTTP method matches any verb, so it cannot be placed under one
            // method key; it is reported with "*" instead.
            if (d.HttpMethod is null)
            {
                excluded.Add(new ExcludedEndpoint("*", path, title, ReasonNoHttpMethod));
                continue;
            }
            var method = d.HttpMethod.ToLowerInvariant();
            var reason = ExclusionReason(d.HttpMethod, path, action);
            if (reason is not null)
            {
                excluded.Add(new ExcludedEndpoint(d.HttpMethod.ToUpperInvariant(), path, title, reason));
                continue;
            }

            var op = BuildOperation(d, action, method, schemas);
            // Every "Controller" in the type name is removed, not only a trailing one.
            var opId = action.ControllerTypeInfo.Name.Replace("Controller", "") + "_" + action.MethodInfo.Name;
            // operationIds must be unique; two routes can share an action.
            var uniqueId = opId;
            // Later duplicates get a numeric suffix starting at 2: "Sessions_Get", then
            // "Sessions_Get2", "Sessions_Get3". Because input is sorted by path then method, the
            // suffixes are stable between runs.
            for (var n = 2; !opIds.Add(uniqueId); n++)
                uniqueId = opId + n;
            op["operationId"] = uniqueId;

            // Hand-written prose for the same (path, method). Only what cannot be derived from
            // attributes lives in the overlay: summary/description/examples/security statements.
            if (overlayPaths[path] is JsonObject overlayItem && overlayItem[method] is JsonObject overlayOp)
                MergeOperation(op, overlayOp);
            // Runs after the merge so the sentence is appended to the overlay's description, and
            // reads security after the overlay may have changed it.
            AppendAccessSentence(op);
            // Ordered moves each node into a fresh object, so op must be reassigned; the old
            // object is left empty.
            op = Ordered(op);

            foreach (var t in op["tags"] as JsonArray ?? new JsonArray())
                tags.Add(t!.GetValue<string>());

            if (!items.TryGetValue(path, out var item)) items[path] = item = new JsonObject();
            // When two descriptions produce the same normalized path and method, the first one in
            // sorted order wins and the later one is dropped without being counted.
            if (!item.ContainsKey(method))
            {
                item[method] = op;
                count++;
            }
        }

        // ---- document ------------------------------------------------------------------
        var doc = new JsonObject
        {
            ["openapi"] = "3.0.3",
            ["info"] = overlay["info"]?.DeepClone() ?? new JsonObject { ["title"] = "SelriTo API" },
        };
        var info = (JsonObject)doc["info"]!;
        info["title"] ??= "SelriTo API";
        // The version always comes from the assembly, even when the overlay's info carries one.
        info["version"] = ProductVersion();

        doc["servers"] = overlay["servers"]?.DeepClone() ?? new JsonArray { new JsonObject { ["url"] = "/" } };

        // Partner integrations authenticate with an access token (a Personal Access Token a
        // person creates, or a dashboard JWT). The handful of endpoints with their own secret
        // override `security: []` per operation.
        doc["security"] = overlay["security"]?.DeepClone() ?? new JsonArray
        {
            new JsonObject { ["accessToken"] = new JsonArray() },
        };

        var tagList = new JsonArray();
        var tagSeen = new HashSet<string>(StringComparer.Ordinal);
        // Overlay tags come first, in the overlay's order, and only if some operation actually
        // uses them; tags with no overlay entry follow in ordinal order with just a name.
        foreach (var t in overlay["tags"] as JsonArray ?? new JsonArray())
        {
            var name = t?["name"]?.GetValue<string>();
            if (name is not null && tags.Contains(name) && tagSeen.Add(name))
                tagList.Add(t!.DeepClone());
        }
        foreach (var t in tags)
            if (tagSeen.Add(t))
                tagList.Add(new JsonObject { ["name"] = t });
        doc["tags"] = tagList;

        var pathsDoc = new JsonObject();
        foreach (var (path, item) in items)
        {
            var ord = new JsonObject();
            // Methods fixes the order of verbs inside each path item, independent of the order
            // they were added.
            foreach (var m in Methods)
                if (item[m] is { } node)
                {
                    // A JsonNode can have only one parent, so it is detached from item before
                    // being attached to the ordered object.
                    item.Remove(m);
                    ord[m] = node;
                }
            pathsDoc[path] = ord;
        }
        doc["paths"] = pathsDoc;

        // ---- components ----------------------------------------------------------------
        var componentsDoc = new JsonObject
        {
            ["securitySchemes"] = DefaultSecuritySchemes(),
            ["parameters"] = new JsonObject(),
            ["headers"] = new JsonObject(),
            ["responses"] = DefaultResponses(),
            ["schemas"] = new JsonObject(),
        };
        // Generated schemas go in before the overlay's components, so an overlay entry of the same
        // name in any section replaces the generated one.
        foreach (var (name, schema) in schemas.Components)
            ((JsonObject)componentsDoc["schemas"]!)[name] = schema;
        foreach (var (section, node) in components)
        {
            if (node is not JsonObject src) continue;
            var dst = componentsDoc[section] as JsonObject;
            if (dst is null) componentsDoc[section] = dst = new JsonObject();
            foreach (var (k, v) in src) dst[k] = v?.DeepClone();
        }
        // Sorting last means overlay-added schemas are interleaved by name with generated ones
        // rather than appended.
        componentsDoc["schemas"] = SortObject((JsonObject)componentsDoc["schemas"]!);
        doc["components"] = componentsDoc;

        // Top-level extension flags from the overlay.
        foreach (var (k, v) in overlay)
            if (k.StartsWith("x-", StringComparison.Ordinal))
                doc[k] = v?.DeepClone();
        doc["x-selrito-generated"] = "Generated from the server's controllers at run time; hand-written descriptions merged in.";

        return new OpenApiBuildResult(doc, excluded, count);
    }

    /// <summary>Why an endpoint is left out of the description, or <c>null</c> if it is part of
    /// /api/v1. The reasons are the ones the tests allow; anything else is a gap to close, not a
    /// string to add.</summary>
    public static string? ExclusionReason(string httpMethod, string path, ControllerActionDescriptor action)
    {
        // Paths reach here already normalized, so this is a prefix test on the lowercased form;
        // "/api/v1" with no trailing segment is outside.
        if (!path.StartsWith("/api/v1/", StringComparison.OrdinalIgnoreCase))
            return ReasonOutsideApi;
        if (HasAttribute<DenyAccessTokensAttribute>(action))
            return ReasonDenyAccessTokens;
        // GET /api/v1/auth/me is exempted so token holders can look up their own identity, while
        // the rest of the forbidden paths stay excluded.
        bool isMe = string.Equals(httpMethod, "GET", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(path, "/api/v1/auth/me", StringComparison.OrdinalIgnoreCase);
        if (!isMe && AccessTokens.IsForbiddenPath(new PathString(path)))
            return ReasonTokenForbiddenPath;
        return null;
    }

    /// <summary>How a controller action is authorized, read from its authorization attributes.</summary>
    public static (ApiAccess Access, IReadOnlyList<string> Permissions) Classify(ControllerActionDescriptor action)
    {
        var attrs = Attributes(action).ToList();
        // AllowAnonymous anywhere, on the controller or the action, wins over any Authorize,
        // matching how the attributes are read together.
        if (attrs.OfType<IAllowAnonymous>().Any())
            return (ApiAccess.Anonymous, Array.Empty<string>());
        var authorize = attrs.OfType<IAuthorizeData>().ToList();
        // No Authorize attribute at all is drawn as anonymous.
        if (authorize.Count == 0)
            return (ApiAccess.Anonymous, Array.Empty<string>());
        // Roles is a comma-separated list; "Admin" must be one exact, trimmed entry, so
        // "Administrators" does not match.
        if (authorize.Any(a => (a.Roles ?? "").Split(',').Any(r => r.Trim() == "Admin")))
            return (ApiAccess.Admin, Array.Empty<string>());
        // Only policies with the "perm:" prefix name a permission; e.g. "perm:kb.edit" becomes
        // "kb.edit". Other policies leave the action classed as Agent.
        var policies = authorize.Select(a => a.Policy)
                                .Where(p => p is not null && p.StartsWith("perm:", StringComparison.Ordinal))
                                .Select(p => p!["perm:".Length..])
                                .Distinct()
                                .ToList();
        return policies.Count > 0 ? (ApiAccess.Permission, policies) : (ApiAccess.Agent, Array.Empty<string>());
    }

    /// <summary>One operation's object. The method parameter feeds the token scope; the
    /// hand-written description is merged in after this.</summary>
    static JsonObject BuildOperation(ApiDescription d, ControllerActionDescriptor action, string method, SchemaRegistry schemas)
    {
        var (access, permissions) = Classify(action);
        var attrs = Attributes(action).ToList();
        var features = attrs.OfType<RequiresFeatureAttribute>().Select(f => f.Feature).Distinct().ToList();
        // Only the "Widget" CORS policy counts; together with anonymous access it puts the
        // operation under the public widget tag.
        var cors = attrs.OfType<EnableCorsAttribute>().Any(c => c.PolicyName == "Widget");

        var op = new JsonObject
        {
            ["tags"] = new JsonArray(TagFor(action, cors && access == ApiAccess.Anonymous)),
            ["summary"] = Summary(action, cors && access == ApiAccess.Anonymous),
        };

        // ---- parameters and request body from ApiDescriptionParameterDescription --------
        var parameters = new JsonArray();
        JsonObject? formProperties = null;
        var formRequired = new JsonArray();
        foreach (var p in d.ParameterDescriptions)
        {
            switch (p.Source)
            {
                // Services and special sources are filled by the framework, not sent by the
                // caller.
                case var s when s == BindingSource.Services || s == BindingSource.Special:
                    continue;
                default:
                    if (p.Type == typeof(CancellationToken)) continue;  // bound automatically, not an API input
                    break;
            }

            if (p.Source == BindingSource.Body)
            {
                // A body is marked optional only when its parameter is declared nullable;
                // otherwise it is required.
                var nullable = p.ParameterDescriptor is ControllerParameterDescriptor cpd && IsNullable(cpd.ParameterInfo);
                op["requestBody"] = new JsonObject
                {
                    ["required"] = !nullable,
                    ["content"] = new JsonObject
                    {
                        ["application/json"] = new JsonObject { ["schema"] = schemas.For(p.Type ?? typeof(object)) },
                    },
                };
            }
            else if (p.Source == BindingSource.Form || p.Source == BindingSource.FormFile)
            {
                formProperties ??= new JsonObject();
                formProperties[p.Name] = (p.Source == BindingSource.FormFile || IsFormFile(p.Type))
                    ? (IsFormFileCollection(p.Type) ? new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string", ["format"] = "binary" } }
                                                    : new JsonObject { ["type"] = "string", ["format"] = "binary" })
                    : schemas.For(p.Type ?? typeof(string));
                if (p.IsRequired) formRequired.Add(p.Name);
            }
            else
            {
                var location = p.Source == BindingSource.Path ? "path"
                             : p.Source == BindingSource.Header ? "header"
                             : "query";
                // Complex query models are left out; only simple values and lists of them are
                // described as query parameters.
                if (location == "query" && p.Type is not null && !SchemaRegistry.IsSimple(p.Type) && !IsEnumerableOfSimple(p.Type))
                    continue;
                // A string route value with an int or long constraint is drawn as an integer; a
                // parameter with no known type falls back to string.
                var schema = p.Type is not null && !(p.Type == typeof(string) && location == "path" && HasIntConstraint(p))
                    ? schemas.For(p.Type)
                    : new JsonObject { ["type"] = HasIntConstraint(p) ? "integer" : "string" };
                // Defaults are written only onto inline schemas of simple types; a $ref cannot
                // carry siblings in OpenAPI 3.0.
                if (p.DefaultValue is not null and not DBNull && schema is JsonObject s && !s.ContainsKey("$ref")
                    && SchemaRegistry.IsSimple(p.DefaultValue.GetType()))
                {
                    // Enum defaults are written as their numeric value, since enums without a
                    // string converter are drawn as integer enums below.
                    try { s["default"] = JsonSerializer.SerializeToNode(p.DefaultValue.GetType().IsEnum ? Convert.ToInt64(p.DefaultValue) : p.DefaultValue); }
                    catch (NotSupportedException) { }
                }
                var parameter = new JsonObject
                {
                    ["name"] = p.Name, ["in"] = location, ["required"] = location == "path" || p.IsRequired,
                    ["schema"] = schema,
                };
                // The same name and location can be reported more than once; only the first is
                // kept.
                if (!parameters.Any(x => x?["name"]?.GetValue<string>() == p.Name && x?["in"]?.GetValue<string>() == location))
                    parameters.Add(parameter);
            }
        }
        if (parameters.Count > 0) op["parameters"] = parameters;
        // A JSON body takes precedence; form fields are described only when there is none.
        if (formProperties is not null && !op.ContainsKey("requestBody"))
        {
            var schema = new JsonObject { ["type"] = "object", ["properties"] = formProperties };
            if (formRequired.Count > 0) schema["required"] = formRequired;
            op["requestBody"] = new JsonObject
            {
                ["required"] = true,
                ["content"] = new JsonObject { ["multipart/form-data"] = new JsonObject { ["schema"] = schema } },
            };
        }

        // ---- responses -----------------------------------------------------------------
        var responses = new JsonObject();
        foreach (var r in d.SupportedResponseTypes.OrderBy(r => r.StatusCode))
        {
            // Statuses are sorted first, so keys appear in numeric order; a default response is
            // keyed "default".
            var key = r.IsDefaultResponse ? "default" : r.StatusCode.ToString();
            var response = new JsonObject { ["description"] = r.StatusCode is >= 200 and < 300 ? "OK" : "Error" };
            var t = r.Type;
            // Action-result and IResult types describe nothing about the payload, so no content is
            // drawn for them.
            if (t is not null && t != typeof(void) && t != typeof(object) && !typeof(IActionResult).IsAssignableFrom(t) && !typeof(IResult).IsAssignableFrom(t))
                response["content"] = new JsonObject { ["application/json"] = new JsonObject { ["schema"] = schemas.For(t) } };
            responses[key] = response;
        }
        // Every operation gets at least one success response, even when the explorer reports none.
        if (!responses.Any(r => r.Key.StartsWith('2')))
            responses["200"] = new JsonObject { ["description"] = "OK" };

        // Error envelopes the gates produce are added once, not per action that happens to
        // mention them.
        if (op.ContainsKey("requestBody") || parameters.Count > 0)
            responses["400"] ??= new JsonObject { ["$ref"] = "#/components/responses/BadRequest" };
        if (access != ApiAccess.Anonymous)
        {
            responses["401"] ??= new JsonObject { ["$ref"] = "#/components/responses/Unauthorized" };
            responses["403"] ??= new JsonObject { ["$ref"] = "#/components/responses/Forbidden" };
        }
        if (features.Count > 0)
            responses["402"] ??= new JsonObject { ["$ref"] = "#/components/responses/PaymentRequired" };
        op["responses"] = SortObject(responses);

        // An empty security array overrides the document-wide access token requirement for
        // anonymous operations.
        op["security"] = access == ApiAccess.Anonymous ? new JsonArray() : new JsonArray { new JsonObject { ["accessToken"] = new JsonArray() } };
        op["x-selrito-access"] = access switch
        {
            ApiAccess.Agent => "agent",
            ApiAccess.Permission => "permission",
            ApiAccess.Admin => "admin",
            _ => "anonymous",
        };
        if (access != ApiAccess.Anonymous)
            op["x-selrito-token-scope"] = AccessTokens.IsReadMethod(method.ToUpperInvariant()) ? "read" : "write";

        if (permissions.Count > 0)
            op["x-selrito-permission"] = new JsonArray(permissions.Select(p => (JsonNode?)p).ToArray());
        if (access == ApiAccess.Admin)
            op["x-selrito-admin-only"] = true;
        if (features.Count > 0)
            op["x-selrito-requires"] = new JsonArray(features.Select(f => (JsonNode)new JsonObject
            {
                ["feature"] = f.ToString(),
                ["edition"] = SelriTo.Core.Licensing.PlanFeatures.RequiredTier(f).ToString(),
            }).ToArray());
        if (cors) op["x-selrito-cors"] = "any-origin";
        return op;
    }

    /// <summary>What the overlay's parameters/responses add to (or override of) the generated
    /// list: matched by name+in and by response code.</summary>
    static void MergeOperation(JsonObject op, JsonObject overlay)
    {
        // These keys are replaced wholesale by the overlay; tags and security from the overlay
        // fully override the generated ones.
        foreach (var key in new[] { "summary", "description", "tags", "security", "requestBody", "deprecated", "externalDocs" })
            if (overlay[key] is { } n) op[key] = n.DeepClone();

        // Parameters: the overlay's fields win where a generated one matches; the rest are appended.
        if (overlay["parameters"] is JsonArray ovParams)
        {
            var parameters = op["parameters"] as JsonArray ?? new JsonArray();
            var merged = new JsonArray();
            var used = new HashSet<int>();
            foreach (var generated in parameters)
            {
                var name = generated!["name"]!.GetValue<string>();
                var where = generated["in"]!.GetValue<string>();
                // Each overlay parameter is consumed at most once, so two generated parameters
                // with the same key cannot both take it.
                var match = -1;
                for (var i = 0; i < ovParams.Count; i++)
                    if (!used.Contains(i))
                    {
                        var key = ParamKey(ovParams[i]);
                        if (key.Name == name && key.In == where) { match = i; break; }
                    }
                if (match < 0) merged.Add(generated.DeepClone());
                else
                {
                    used.Add(match);
                    var ov = ovParams[match]!;
                    // A $ref entry cannot carry sibling fields, so it replaces the generated
                    // parameter rather than being merged into it.
                    if (ov["$ref"] is not null) merged.Add(ov.DeepClone());
                    else
                    {
                        var p = (JsonObject)generated.DeepClone();
                        foreach (var (k, v) in ov.AsObject()) p[k] = v?.DeepClone();
                        merged.Add(p);
                    }
                }
            }
            // Overlay parameters that matched nothing are appended after the generated ones, in
            // overlay order.
            for (var i = 0; i < ovParams.Count; i++) if (!used.Contains(i)) merged.Add(ovParams[i]?.DeepClone());
            op["parameters"] = merged;
        }
        if (overlay["responses"] is JsonObject ovResp)
        {
            var responses = op["responses"] as JsonObject ?? new JsonObject();
            foreach (var (k, v) in ovResp)
            {
                if (v is not JsonObject ov)  continue;
                // The generated schema is kept only when the overlay gives neither a $ref nor its
                // own content.
                if (responses[k] is JsonObject generated && ov["$ref"] is null && ov["content"] is null && generated["content"] is not null)
                {
                    // Keep the generated schema, take the overlay's prose and examples: prose,
                    // not type plumbing, is what the overlay owns.
                    var merged = (JsonObject)ov.DeepClone();
                    merged["content"] = generated["content"]!.DeepClone();
                    responses[k] = merged;
                }
                else
                    responses[k] = ov.DeepClone();
            }
            op["responses"] = SortObject(responses);
        }
        // Overlay extension keys are copied last, so they can override the generated x-selrito-*
        // values.
        foreach (var (k, v) in overlay)
            if (k.StartsWith("x-", StringComparison.Ordinal))
                op[k] = v?.DeepClone();
    }

    /// <summary>Name + location of a parameter node, resolving a direct <c>$ref</c> to its
    /// components entry (the conversation/contact ids the overlay points at).</summary>
    static (string? Name, string? In) ParamKey(JsonNode? p)
    {
        var r = p?["$ref"]?.GetValue<string>();
        // Only these two $refs are known to stand for the "id" path parameter; any other $ref
        // matches nothing and is appended instead.
        if (r is not null)
            return r is "#/components/parameters/ConversationId" or "#/components/parameters/ContactId"
                ? ("id", "path")
                : (null, null);
        return (p?["name"]?.GetValue<string>(), p?["in"]?.GetValue<string>());
    }

    /// <summary>The authorization sentence appended to a description, so the dashboard renders
    /// (and a reader sees) who may call what: which permission, or that only an administrator
    /// may, and which token kinds work at all.</summary>
    static void AppendAccessSentence(JsonObject op)
    {
        var access = op["x-selrito-access"]?.GetValue<string>();
        var scope = op["x-selrito-token-scope"]?.GetValue<string>();
        var who = access switch
        {
            "agent" => $"Access: any agent (access token scope: {scope}).",
            "permission" => $"Access: agents with the {string.Join(", ", (op["x-selrito-permission"] as JsonArray ?? new JsonArray()).Select(p => p!.GetValue<string>()))} permission, and administrators (access token scope: {scope}).",
            "admin" => $"Access: administrators only (an administrator's access token works; scope: {scope}).",
            _ => (op["security"] as JsonArray)?.Count > 0
                ? "Access: no access token - authenticated with this endpoint's own secret (see security)."
                : "Access: no access token needed.",
        };
        var sentence = who;
        var requires = op["x-selrito-requires"] as JsonArray;
        if (requires is { Count: > 0 })
            sentence += " Needs the " + string.Join(" or ", requires.Select(r => r!["edition"]!.GetValue<string>()).Distinct()) + " edition (402 otherwise).";

        var overlay = op["description"]?.GetValue<string>();
        op["description"] = string.IsNullOrWhiteSpace(overlay)
            ? sentence
            : overlay.TrimEnd() + "\n\n" + sentence;
    }

    /// <summary>'api/v1/conversations/{id}' → '/api/v1/conversations/{id}' — lowercased (paths
    /// are case-insensitive on the route table, and one item must not split into two).</summary>
    public static string NormalizePath(string? relativePath)
    {
        // Any query string and surrounding slashes are dropped; route parameters keep their case
        // so "{conversationId}" stays matched to its parameter name.
        var trimmed = (relativePath ?? "").Split('?')[0].Trim('/');
        return "/" + string.Join('/', trimmed.Split('/').Select(s => s.StartsWith('{') ? s : s.ToLowerInvariant()));
    }

    static IEnumerable<object> Attributes(ControllerActionDescriptor action) =>
        action.ControllerTypeInfo.GetCustomAttributes(inherit: true)
              .Concat(action.MethodInfo.GetCustomAttributes(inherit: true));

    static bool HasAttribute<T>(ControllerActionDescriptor action) where T : Attribute =>
        action.MethodInfo.GetCustomAttribute<T>(inherit: true) is not null
        || action.ControllerTypeInfo.GetCustomAttribute<T>(inherit: true) is not null;

    static bool HasIntConstraint(ApiParameterDescription p) =>
        p.RouteInfo?.Constraints?.Any(c => c is Microsoft.AspNetCore.Routing.Constraints.IntRouteConstraint or Microsoft.AspNetCore.Routing.Constraints.LongRouteConstraint) == true;

    static bool IsFormFile(Type? t) => t is not null && (typeof(IFormFile).IsAssignableFrom(t) || IsFormFileCollection(t));
    static bool IsFormFileCollection(Type? t) => t is not null && (typeof(IFormFileCollection).IsAssignableFrom(t) || typeof(IEnumerable<IFormFile>).IsAssignableFrom(t));
    /// <summary>
    /// Strings are enumerable of char and would otherwise count as a list of simple values.
    /// </summary>
    static bool IsEnumerableOfSimple(Type? t) => t != typeof(string) && SchemaRegistry.ElementType(t!) is { } e && SchemaRegistry.IsSimple(e);

    static bool IsNullable(ParameterInfo p)
    {
        // Nullable value types count as nullable; other value types never do.
        if (Nullable.GetUnderlyingType(p.ParameterType) is not null) return true;
        if (p.ParameterType.IsValueType) return false;
        return new NullabilityInfoContext().Create(p).ReadState == NullabilityState.Nullable;
    }

    /// <summary>A readable tag for an operation: the controller's own noun.</summary>
    static string TagFor(ControllerActionDescriptor action, bool widget)
    {
        if (widget) return "Widget (public)";
        var name = action.ControllerTypeInfo.Name;
        if (name.EndsWith("Controller", StringComparison.Ordinal)) name = name[..^"Controller".Length];
        // The sign-in-protected admin widget settings and widget identity are not part of the
        // public widget API.
        if (name.StartsWith("Widget", StringComparison.Ordinal) && name != "WidgetSettings" && name != "WidgetIdentity")
            return "Widget (public)";
        return TagNames.TryGetValue(name, out var tag) ? tag : Humanize(name);
    }

    static string Summary(ControllerActionDescriptor action, bool widget)
    {
        var what = Humanize(action.MethodInfo.Name);
        // E.g. "GetAll" on the Kb controller becomes "Get all (knowledge base)".
        return GenericActions.Contains(action.MethodInfo.Name) ? $"{what} ({TagFor(action, widget).ToLowerInvariant()})" : what;
    }

    public static string Humanize(string name)
    {
        if (name.EndsWith("Async", StringComparison.Ordinal)) name = name[..^"Async".Length];
        // Splits at a lower-to-upper change and before the last capital of a run, e.g.
        // "GetHTMLPage" becomes "Get HTML Page"; later words are lowercased unless they are
        // acronyms, giving "Get HTML page".
        var spaced = Regex.Replace(name, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        var words = spaced.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return name;
        return string.Join(' ', words.Select((w, i) => i == 0 ? w : (w.Length > 1 && w.All(char.IsUpper) ? w : w.ToLowerInvariant())));
    }

    static string ProductVersion()
    {
        var v = typeof(OpenApiGenerator).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? typeof(OpenApiGenerator).Assembly.GetName().Version?.ToString()
                ?? "1.0";
        var plus = v.IndexOf('+');
        // Build metadata after "+" is dropped, e.g. "2.3.1+abc123" becomes "2.3.1".
        return plus > 0 ? v[..plus] : v;
    }

    /// <summary>Orders an operation's keys as <see cref="KeyOrder"/> says (deterministic output
    /// is a reviewability requirement, not an aesthetic one).</summary>
    static JsonObject Ordered(JsonObject op)
    {
        var o = new JsonObject();
        // The key list is materialized first because the loop removes keys from op while walking
        // it.
        foreach (var k in KeyOrder.Concat(op.Select(p => p.Key).Where(k => !KeyOrder.Contains(k)).OrderBy(k => k, StringComparer.Ordinal)).ToList())
            if (op.ContainsKey(k)) { var node = op[k]; op.Remove(k); o[k] = node; }
        return o;
    }

    static JsonObject SortObject(JsonObject o)
    {
        var sorted = new JsonObject();
        foreach (var k in o.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal).ToList())
        {
            var n = o[k];
            o.Remove(k);
            sorted[k] = n;
        }
        return sorted;
    }

    static JsonObject DefaultSecuritySchemes() => new()
    {
        ["accessToken"] = new JsonObject
        {
            ["type"] = "http",
            ["scheme"] = "bearer",
            ["bearerFormat"] = "zat_... personal access token (or a dashboard JWT)",
        },
    };

    static JsonObject DefaultResponses()
    {
        JsonObject Error(string description) => new()
        {
            ["description"] = description,
            ["content"] = new JsonObject
            {
                ["application/json"] = new JsonObject
                {
                    ["schema"] = new JsonObject { ["$ref"] = "#/components/schemas/Error" },
                },
            },
        };
        return new JsonObject
        {
            ["BadRequest"] = Error("Invalid input"),
            ["Unauthorized"] = Error("No, unknown, revoked or expired token"),
            ["Forbidden"] = Error("The token's owner may not do this, or the token is read-only"),
            ["NotFound"] = new JsonObject { ["description"] = "No such item" },
            ["PaymentRequired"] = Error("The edition does not include this feature"),
        };
    }

    /// <summary>Builds JSON Schemas for the body/query/response types the controllers use.</summary>
    public sealed class SchemaRegistry
    {
        readonly HashSet<string> _reserved;
        readonly Dictionary<Type, string> _names = new();
        readonly SortedDictionary<string, JsonObject> _components = new(StringComparer.Ordinal);
        readonly NullabilityInfoContext _nullability = new();

        public SchemaRegistry(HashSet<string> reserved) => _reserved = reserved;

        public SortedDictionary<string, JsonObject> Components => _components;

        /// <summary>The schema node for a type, registering named types as components. Nullable
        /// value types and reference types are both drawn as the type itself, with
        /// <c>nullable: true</c> — the OpenAPI 3.0 form (3.1's <c>type: [x, "null"]</c> would need
        /// a document version bump).</summary>
        public JsonObject For(Type type, bool nullable = false)
        {
            var u = Nullable.GetUnderlyingType(type);
            // Nullable<T> is drawn as T with nullable: true.
            if (u is not null) { type = u; nullable = true; }

            var schema = Build(type);
            if (!nullable) return schema;
            if (schema.ContainsKey("$ref"))
                // a $ref sits next to nothing else in 3.0: wrap it
                return new JsonObject { ["allOf"] = new JsonArray(schema), ["nullable"] = true };
            schema["nullable"] = true;
            return schema;
        }

        JsonObject Build(Type t)
        {
            if (t == typeof(string) || t == typeof(char)) return new() { ["type"] = "string" };
            if (t == typeof(bool)) return new() { ["type"] = "boolean" };
            if (t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(ushort)) return new() { ["type"] = "integer", ["format"] = "int32" };
            if (t == typeof(long) || t == typeof(uint) || t == typeof(ulong)) return new() { ["type"] = "integer", ["format"] = "int64" };
            if (t == typeof(float)) return new() { ["type"] = "number", ["format"] = "float" };
            if (t == typeof(double)) return new() { ["type"] = "number", ["format"] = "double" };
            if (t == typeof(decimal)) return new() { ["type"] = "number" };
            if (t == typeof(DateTime) || t == typeof(DateTimeOffset)) return new() { ["type"] = "string", ["format"] = "date-time" };
            if (t == typeof(DateOnly)) return new() { ["type"] = "string", ["format"] = "date" };
            if (t == typeof(TimeOnly) || t == typeof(TimeSpan)) return new() { ["type"] = "string", ["example"] = "00:30:00" };
            if (t == typeof(Guid)) return new() { ["type"] = "string", ["format"] = "uuid" };
            if (t == typeof(Uri)) return new() { ["type"] = "string", ["format"] = "uri" };
            if (t == typeof(byte[])) return new() { ["type"] = "string", ["format"] = "byte" };
            if (typeof(IFormFile).IsAssignableFrom(t) || typeof(Stream).IsAssignableFrom(t)) return new() { ["type"] = "string", ["format"] = "binary" };
            // Free-form JSON and object are drawn as an empty schema, which allows any value.
            if (t == typeof(object) || t == typeof(JsonElement) || t == typeof(JsonDocument) || typeof(JsonNode).IsAssignableFrom(t)) return new();
            if (t.IsEnum) return Enum(t);

            var dictValue = DictionaryValueType(t);
            // Only dictionaries keyed by string are drawn as maps; others fall through to the
            // array rule as enumerables of pairs.
            if (dictValue is not null) return new() { ["type"] = "object", ["additionalProperties"] = For(dictValue, nullable: false) };
            if (t != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(t))
                return new() { ["type"] = "array", ["items"] = ElementType(t) is { } e ? For(e, nullable: false) : new JsonObject() };
            // Things that are not JSON-serializable shapes: described as nothing rather than as
            // a component that does not exist. `System.*`, `Microsoft.*`, delegates, and
            // interfaces/abstracts with no DTO shape behind them.
            if (t.Namespace?.StartsWith("System", StringComparison.Ordinal) == true
                || t.Namespace?.StartsWith("Microsoft", StringComparison.Ordinal) == true
                || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface
                || (t.IsAbstract && !t.IsSealed && t.GetProperties().Length == 0))
                return new();
            return new() { ["$ref"] = "#/components/schemas/" + Register(t) };
        }

        static JsonObject Enum(Type t)
        {
            var converter = t.GetCustomAttribute<JsonConverterAttribute>()?.ConverterType;
            // A string converter on the enum type means values travel as names, so the schema
            // lists names instead of numbers.
            var asString = converter is not null && (converter == typeof(JsonStringEnumConverter)
                || (converter.IsGenericType && converter.GetGenericTypeDefinition().Name.StartsWith("JsonStringEnumConverter", StringComparison.Ordinal)));
            var names = System.Enum.GetNames(t);
            if (asString)
                return new()
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(names.Select(n => (JsonNode)n).ToArray()),
                };
            // Integer enums keep their names in x-enum-varnames, in the same order as the values,
            // so generated clients can name them.
            var values = System.Enum.GetValues(t).Cast<object>().Select(v => (JsonNode)Convert.ToInt64(v)).ToArray();
            return new()
            {
                ["type"] = "integer",
                ["enum"] = new JsonArray(values),
                ["x-enum-varnames"] = new JsonArray(names.Select(n => (JsonNode)n).ToArray()),
            };
        }

        static Type? DictionaryValueType(Type t)
        {
            // The type itself is checked first, so IDictionary<string, T> declared as a property
            // type is found even though it lists no such interface of its own.
            foreach (var i in new[] { t }.Concat(t.GetInterfaces()))
                if (i.IsGenericType)
                {
                    var d = i.GetGenericTypeDefinition();
                    if (d == typeof(IDictionary<,>) || d == typeof(IReadOnlyDictionary<,>))
                        if (i.GetGenericArguments()[0] == typeof(string))
                            return i.GetGenericArguments()[1];
                }
            return null;
        }

        /// <summary>First type argument of <c>IEnumerable&lt;T&gt;</c>/<c>List&lt;T&gt;</c>…; <c>null</c> for
        /// a bare non-generic enumerable (the caller falls back to an empty item schema).</summary>
        public static Type? ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            // An IEnumerable<T> itself is checked before its interfaces.
            var g = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? t
                : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return g?.GetGenericArguments()[0];
        }

        public static bool IsSimple(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                   || t == typeof(DateTimeOffset) || t == typeof(Guid) || t == typeof(TimeSpan) || t == typeof(DateOnly)
                   || t == typeof(TimeOnly) || t == typeof(Uri);
        }

        /// <summary>A DTO as a component, named the way the code names it (and qualified by its
        /// declaring type or namespace when two unrelated DTOs share a name).</summary>
        string Register(Type t)
        {
            // The same Type always maps to the same component name, so every reference to a DTO
            // shares one schema.
            if (_names.TryGetValue(t, out var existing)) return existing;
            var name = NameFor(t);
            // A name is taken if the overlay already defines it, if a component exists, or if
            // another type claimed it; overlay schemas are never overwritten by a generated one.
            if (_reserved.Contains(name) || _components.ContainsKey(name) || _names.ContainsValue(name))
            {
                var qualified = (t.DeclaringType?.Name.Replace("Controller", "") ?? t.Namespace?.Split('.').Last() ?? "Dto") + "." + name;
                var clash = qualified;
                // The qualified name is tried first; when it is also taken, the fallback is the
                // bare name with a counter, e.g. "Message2", "Message3", not the qualified one.
                for (var n = 2; _reserved.Contains(clash) || _names.ContainsValue(clash); n++) clash = name + n;
                name = clash;
            }
            _names[t] = name;

            var schema = new JsonObject { ["type"] = "object" };
            // Registered before the properties are walked, so a type that refers to itself,
            // directly or through a collection, resolves to this $ref instead of recursing
            // forever.
            _components[name] = schema;           // registered first: recursive types refer by name
            var properties = new JsonObject();
            var required = new JsonArray();
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length > 0 || p.GetMethod is null) continue;
                var ignore = p.GetCustomAttribute<JsonIgnoreAttribute>();
                if (ignore is not null && ignore.Condition == JsonIgnoreCondition.Always) continue;
                // The wire name follows the serializer's camelCase default unless the property
                // renames itself, e.g. "CreatedAt" becomes "createdAt".
                var wireName = p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? JsonNamingPolicy.CamelCase.ConvertName(p.Name);
                // Value types are handled by Nullable<T> in For; this only reads nullable
                // reference annotations, so "string?" gets nullable: true and "string" does not.
                var nullable = !p.PropertyType.IsValueType && Nullable.GetUnderlyingType(p.PropertyType) is null
                               && _nullability.Create(p).ReadState == NullabilityState.Nullable;
                properties[wireName] = For(p.PropertyType, nullable);
                // Matched by type name so the compiler's required-member marker, the
                // data-annotations attribute and the System.Text.Json attribute all count without
                // referencing each one.
                if (p.GetCustomAttributes().Any(a =>
                {
                    var n = a.GetType().Name;
                    return n == "RequiredMemberAttribute" || n == "RequiredAttribute" || n == "JsonRequiredAttribute";
                })) required.Add(wireName);
            }
            schema["properties"] = properties;
            if (required.Count > 0) schema["required"] = required;
            return name;
        }

        static string NameFor(Type t)
        {
            var n = Trim(t.Name);
            if (t.IsGenericType)
            {
                // Generic types carry their arguments in the name, e.g. `PageOfUser`.
                n += "Of" + string.Join("And", t.GetGenericArguments().Select(a => IsSimple(a) ? Trim((Nullable.GetUnderlyingType(a) ?? a).Name) : NameFor(a)));
            }
            // Characters outside letters, digits, dot, underscore and hyphen are removed so the
            // name is usable in a $ref.
            return Regex.Replace(n, @"[^A-Za-z0-9._-]", "");
        }

        /// <summary>
        /// Removes the generic arity suffix, e.g. "Page`1" becomes "Page".
        /// </summary>
        internal static string Trim(string n) => Regex.Replace(n, @"`\d+$", "");
    }
}
