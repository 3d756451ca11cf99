/*
 * Four SLA states: on track, at risk, breached or met.
 */
namespace SelriTo.Web.Util;

public enum SlaState { OnTrack, AtRisk, Breached, Met }
