/*
 * Parsed HTML page: its title, plain text, outgoing links, and no-index and no-follow flags.
 */
using AngleSharp;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
namespace SelriTo.Web.Services.Knowledge;
public sealed record HtmlPage(string Title, string Text, IReadOnlyList<Uri> Links, bool NoIndex, bool NoFollow);
