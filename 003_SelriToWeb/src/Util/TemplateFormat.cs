/*
 * Names the three formats a template can use: Text, Html and WhatsApp.
 */
namespace SelriTo.Web.Util;

public enum TemplateFormat { Text, Html, WhatsApp }
