/*
 * Serves a documentation page and an OpenAPI JSON document, both generated from the app's own
 * ApiExplorer descriptions. The JSON comes from passing every ApiDescription in every group to
 * OpenApiGenerator.Build along with a loaded overlay. It is serialized indented and kept in one
 * static cache that is shared by every controller instance and by any direct caller of the static
 * Document method. The cache is keyed by the description collection's Version, so it is rebuilt
 * only when that number changes. The page script fetches the JSON and does all grouping, sample
 * bodies and filtering in the browser.
 */
using System.Linq;
using System.Text.Json;
using SelriTo.Web.ApiDocs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;

namespace SelriTo.Web.Controllers;

/// <summary>Serves the API documentation page and its OpenAPI 3.0 source.</summary>
[ApiController]
[AllowAnonymous]
[Route("api/docs")]
public class ApiDocsController : ControllerBase
{
    /// <summary>
    /// Lock object for reading and replacing _cached. ASP.NET Core creates controllers per request
    /// by default, so the cache must live in static fields and be guarded against concurrent
    /// requests.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// Null until the first build. After that it holds the route-set version and the JSON text
    /// produced for it. It is read and written only while CacheGate is held.
    /// </summary>
    private static (int Version, string Json)? _cached;

    /// <summary>
    /// The provider is read on each call to Document rather than captured once, so newer route sets
    /// are seen.
    /// </summary>
    private readonly IApiDescriptionGroupCollectionProvider _descriptions;
    /// <summary>
    /// The page has no server-side data in it. Its script fetches openapi.json and renders from
    /// that, so any change to the document's shape or its x-selrito-* extensions must be matched in
    /// this script.
    /// </summary>
    private const string Html = @"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>SelriTo API</title>
<style>
  :root { --fg:#0f172a; --muted:#64748b; --line:#e2e8f0; --bg:#f8fafc; --card:#fff; --accent:#72c02c; }
  body { margin:0; font:15px/1.5 system-ui,-apple-system,""Segoe UI"",sans-serif; color:var(--fg); background:var(--bg); }
  header { background:#0f172a; color:#fff; padding:20px 24px; }
  header h1 { margin:0; font-size:22px; }
  header a { color:#bef264; }
  main { max-width:1000px; margin:0 auto; padding:16px; }
  .intro { background:var(--card); border:1px solid var(--line); border-radius:8px; padding:16px; white-space:pre-wrap; }
  h2 { margin:28px 0 8px; font-size:18px; }
  details { background:var(--card); border:1px solid var(--line); border-radius:8px; margin:8px 0; }
  summary { cursor:pointer; padding:10px 14px; display:flex; gap:10px; align-items:center; flex-wrap:wrap; }
  .m { font:600 12px ui-monospace,monospace; padding:2px 8px; border-radius:4px; color:#fff; min-width:52px; text-align:center; }
  .get{background:#2563eb}.post{background:#16a34a}.put{background:#d97706}.delete{background:#dc2626}
  code, pre { font-family:ui-monospace,SFMono-Regular,Consolas,monospace; font-size:13px; }
  .path { font-weight:600; word-break:break-all; }
  .body { padding:0 14px 14px; border-top:1px solid var(--line); }
  table { border-collapse:collapse; width:100%; margin:8px 0; }
  td, th { text-align:left; padding:4px 8px; border-bottom:1px solid var(--line); vertical-align:top; }
  pre { background:#f1f5f9; padding:10px; border-radius:6px; overflow:auto; }
  .muted { color:var(--muted); }
  .badge { font:600 11px system-ui,sans-serif; padding:1px 7px; border-radius:10px; border:1px solid var(--line); color:var(--muted); white-space:nowrap; }
  .badge.admin { color:#b91c1c; border-color:#fecaca; background:#fef2f2; }
  .badge.anon { color:#1d4ed8; border-color:#bfdbfe; background:#eff6ff; }
  .badge.paid { color:#92400e; border-color:#fde68a; background:#fffbeb; }
  .webhook { background:#7c3aed; }
  #filter { width:100%; box-sizing:border-box; padding:8px 10px; border:1px solid var(--line); border-radius:6px; font:inherit; margin:12px 0 0; }
  nav.toc { margin:12px 0 0; display:flex; flex-wrap:wrap; gap:6px; }
  nav.toc a { font-size:13px; color:var(--fg); text-decoration:none; border:1px solid var(--line); border-radius:12px; padding:1px 8px; background:var(--card); }
</style>
</head>
<body>
<header><h1>SelriTo API</h1><div>Machine-readable: <a href=""/api/docs/openapi.json"">openapi.json</a> (OpenAPI 3.0) - import it into Postman, Insomnia or a client generator.</div></header>
<main id=""root""><p class=""muted"">Loading...</p></main>
<script>
(async function () {
  const root = document.getElementById('root');
  const esc = (s) => String(s ?? '').replace(/[&<>""']/g, (c) => ({ '&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;' }[c]));
  let spec;
  try { spec = await (await fetch('/api/docs/openapi.json')).json(); }
  catch (e) { root.innerHTML = '<p>Could not load openapi.json.</p>'; return; }
  const ref = (r) => r.split('/').slice(1).reduce((o, k) => o[k], spec);
  const resolve = (x) => (x && x.$ref ? ref(x.$ref) : x);
  const sample = (schema, depth = 0) => {
    schema = resolve(schema) || {};
    if (depth > 4) return null;
    if (schema.allOf) return Object.assign({}, ...schema.allOf.map((s) => sample(s, depth + 1)));
    if (schema.example !== undefined) return schema.example;
    if (schema.enum) return schema.enum[0];
    switch (schema.type) {
      case 'object': { const o = {}; for (const [k, v] of Object.entries(schema.properties || {})) o[k] = sample(v, depth + 1); return o; }
      case 'array': return [sample(schema.items, depth + 1)];
      case 'integer': return 0;
      case 'boolean': return false;
      case 'string': return schema.format === 'date-time' ? '2026-01-01T00:00:00Z' : schema.format === 'binary' ? '(file)' : 'string';
      default: return null;
    }
  };
  const byTag = {};
  let count = 0;
  for (const t of spec.tags || []) byTag[t.name] = [];
  for (const [path, ops] of Object.entries(spec.paths)) {
    for (const [method, op] of Object.entries(ops)) {
      const tag = (op.tags || ['Other'])[0];
      (byTag[tag] = byTag[tag] || []).push({ path, method, op });
      count++;
    }
  }
  const hooks = Object.entries(spec['x-webhooks'] || {});
  const anchor = (t) => 'tag-' + t.replace(/[^A-Za-z0-9]+/g, '-');
  let html = '<div class=""intro"">' + esc(spec.info.description) + '</div>';
  html += '<p class=""muted"">' + count + ' operations, version ' + esc(spec.info.version) + '.</p>';
  html += '<nav class=""toc"">' + Object.keys(byTag).filter((t) => byTag[t].length).map((t) => '<a href=""#' + anchor(t) + '"">' + esc(t) + '</a>').join('') + (hooks.length ? '<a href=""#webhooks"">Webhooks</a>' : '') + '</nav>';
  html += '<input id=""filter"" type=""search"" placeholder=""Filter by path, summary or tag"" aria-label=""Filter operations"">';
  const badges = (op) => {
    let b = '';
    if (op['x-selrito-admin-only']) b += '<span class=""badge admin"">admin only</span>';
    else if (op['x-selrito-access'] === 'permission') b += '<span class=""badge"">' + esc((op['x-selrito-permission'] || []).join(', ')) + '</span>';
    if (op['x-selrito-access'] === 'anonymous') b += '<span class=""badge anon"">' + ((op.security || []).length ? 'own secret' : 'no token') + '</span>';
    else if (op['x-selrito-token-scope']) b += '<span class=""badge"">scope: ' + esc(op['x-selrito-token-scope']) + '</span>';
    for (const r of op['x-selrito-requires'] || []) b += '<span class=""badge paid"">' + esc(r.edition) + '</span>';
    return b;
  };
  for (const [tag, list] of Object.entries(byTag)) {
    if (!list.length) continue;
    html += '<h2 id=""' + anchor(tag) + '"">' + esc(tag) + '</h2>';
    for (const { path, method, op } of list) {
      html += '<details data-text=""' + esc((method + ' ' + path + ' ' + op.summary + ' ' + tag).toLowerCase()) + '""><summary><span class=""m ' + method + '"">' + method.toUpperCase() + '</span><span class=""path"">' + esc(path) + '</span><span class=""muted"">' + esc(op.summary) + '</span>' + badges(op) + '</summary><div class=""body"">';
      if (op.description) html += '<p>' + esc(op.description) + '</p>';
      const params = (op.parameters || []).map(resolve);
      if (params.length) {
        html += '<table><tr><th>Parameter</th><th>In</th><th>Type</th><th>Notes</th></tr>';
        for (const p of params) {
          const s = resolve(p.schema) || {};
          html += '<tr><td><code>' + esc(p.name) + '</code>' + (p.required ? ' *' : '') + '</td><td>' + esc(p.in) + '</td><td>' + esc(s.enum ? s.enum.join(' | ') : s.type) + '</td><td>' + esc(p.description) + '</td></tr>';
        }
        html += '</table>';
      }
      const content = op.requestBody && op.requestBody.content;
      if (content) {
        const [type, media] = Object.entries(content)[0];
        html += '<div><strong>Body</strong> <span class=""muted"">' + esc(type) + '</span><pre>' + esc(JSON.stringify(sample(media.schema), null, 2)) + '</pre></div>';
      }
      html += '<div><strong>Responses</strong><ul>';
      for (const [code, resp] of Object.entries(op.responses || {})) {
        const r = resolve(resp);
        html += '<li><code>' + esc(code) + '</code> ' + esc(r.description) + '</li>';
      }
      html += '</ul></div></div></details>';
    }
  }
  if (hooks.length) {
    html += '<h2 id=""webhooks"">Webhooks</h2><p class=""muted"">What SelriTo POSTs to your URLs. Verify the signature before trusting a body.</p>';
    for (const [name, item] of hooks) {
      const op = item.post || {};
      html += '<details data-text=""' + esc(('webhook ' + name + ' ' + op.summary).toLowerCase()) + '""><summary><span class=""m webhook"">EVENT</span><span class=""path"">' + esc(name) + '</span><span class=""muted"">' + esc(op.summary) + '</span></summary><div class=""body"">';
      if (op.description) html += '<p>' + esc(op.description) + '</p>';
      const headers = (op.parameters || []).map(resolve);
      if (headers.length) {
        html += '<table><tr><th>Header</th><th>Notes</th></tr>';
        for (const h of headers) html += '<tr><td><code>' + esc(h.name) + '</code></td><td>' + esc(h.description) + '</td></tr>';
        html += '</table>';
      }
      const content = op.requestBody && op.requestBody.content;
      if (content) html += '<div><strong>Body</strong><pre>' + esc(JSON.stringify(sample(Object.values(content)[0].schema), null, 2)) + '</pre></div>';
      html += '</div></details>';
    }
  }
  html += '<h2>Example</h2><pre>curl -H ""Authorization: Bearer zat_..."" ' + esc(location.origin) + '/api/v1/sessions?status=open</pre>';
  root.innerHTML = html;
  const filter = document.getElementById('filter');
  filter.addEventListener('input', () => {
    const q = filter.value.trim().toLowerCase();
    for (const d of root.querySelectorAll('details')) d.style.display = !q || d.dataset.text.includes(q) ? '' : 'none';
    for (const h of root.querySelectorAll('h2[id]')) {
      let el = h.nextElementSibling, any = false;
      while (el && el.tagName !== 'H2') { if (el.tagName === 'DETAILS' && el.style.display !== 'none') any = true; el = el.nextElementSibling; }
      h.style.display = any || !q ? '' : 'none';
    }
  });
})();
</script>
</body>
</html>";

    /// <summary>
    /// The description provider comes from dependency injection and is only stored here.
    /// </summary>
    public ApiDocsController(IApiDescriptionGroupCollectionProvider descriptions)
    {
        // Kept so that Spec can pass the provider to the static Document method.
        _descriptions = descriptions;
    }

    /// <summary>
    /// Returns the cached or freshly built document text as-is, with an explicit UTF-8 charset. The
    /// page's script fetches this same route.
    /// </summary>
    [HttpGet("openapi.json")]
    public ContentResult Spec() => Content(Document(_descriptions), "application/json; charset=utf-8");

    /// <summary>The OpenAPI 3.0 document for the running routes, cached by route-set version.</summary>
    public static string Document(IApiDescriptionGroupCollectionProvider descriptions)
    {
        // Read once, so the Version compared below and the Items used for the build come from the
        // same collection object.
        ApiDescriptionGroupCollection groups = descriptions.ApiDescriptionGroups;
        // Holding the lock during the build makes concurrent requests wait for one build. After it
        // finishes, they hit the cache instead of each generating the document.
        lock (CacheGate)
        {
            // The property pattern unwraps the nullable tuple. For example, if the cached version
            // is 3 and the collection now reports 4, the check fails and the document is rebuilt;
            // if both are 3, the stored text is returned unchanged.
            if (_cached is { } hit && hit.Version == groups.Version) return hit.Json;
            // Flattens the groups into one sequence of descriptions. The overlay is loaded only on
            // a rebuild, never on a cache hit.
            OpenApiBuildResult built = OpenApiGenerator.Build(groups.Items.SelectMany(g => g.Items), OpenApiGenerator.LoadOverlay());
            // Indented output keeps the document readable when opened directly from the page's
            // link.
            string json = built.Document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            // Overwrites any older entry, so only the latest version's JSON is kept.
            _cached = (groups.Version, json);
            return json;
        }
    }

    /// <summary>
    /// Returns the constant page with no per-request data. Its script resolves "#/..." $ref strings
    /// by walking the spec, and caps sample bodies at depth 4, after which it emits null. Samples
    /// merge allOf parts and prefer a schema's example, then its first enum value, then a
    /// placeholder per type. Operations are grouped by their first tag, with "Other" as the
    /// fallback, and tags listed in spec.tags come first. The filter hides entries whose lowercased
    /// text lacks the query, and hides headings left with no visible entries.
    /// </summary>
    [HttpGet]
    public ContentResult Page() => Content(Html, "text/html; charset=utf-8");
}
