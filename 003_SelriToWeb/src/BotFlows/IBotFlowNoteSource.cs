namespace SelriTo.Web.BotFlows;

/// <summary>
/// Drains the notes an action writes but leaves to the caller to carry. One
/// inbound runs two dispatches — the bridge first, then the flow runner — and a
/// step that handed off or tagged would otherwise have nowhere durable to report
/// to, since the runner reads only the flow contract's diagnostics while the
/// bridge's contract is thrown away by the caller.
///
/// A seam in this direction rather than giving the runner a reference to the
/// bridge: the bridge already references the runner, so that would be a cycle,
/// and the notes ride the bridge's contract straight into pipeline_errors, which
/// is the field an operator is already reading.
/// </summary>
public interface IBotFlowNoteSource
{
    /// <summary>
    /// Draining hands over the notes and empties the list, so each note is reported once.
    /// </summary>
    List<string> DrainNotes();
}
