/*
 * Enums for an inbound email's outcome and its sender check, where Unknown sits beside Pass and
 * Fail.
 */
namespace SelriTo.Web.Util;

public enum InboundEmailOutcome { Accepted, Ignored, Rejected }

public enum SenderVerification { Unknown, Pass, Fail }
