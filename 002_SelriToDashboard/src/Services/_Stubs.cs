namespace SelriTo.Dashboard.Services;
public sealed class IntegrationsApi { }
public sealed class PlanService { }
public interface IShortcutTarget { }
public sealed class KnowledgeApi { }
public sealed class ImportApi { }
public sealed class ShortcutService { }
public sealed record ConversationViewerInfo();
public sealed record ConversationActivityEvent();
