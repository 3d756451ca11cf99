/*
 * Three kinds an imported message can take: Visitor, Agent or Note.
 */
namespace SelriTo.Web.Import;

public enum ImportMessageKind { Visitor, Agent, Note }
