/*
 * Entity for one translation within a conversation: the source and translated text, the target
 * language, an optional source language and a TextHash of up to 64 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SelriTo.Core.Domain;

[Table("MessageTranslation")]
public class MessageTranslation
{
    [Key] public int MessageTranslationId { get; set; }
    public int SessionId { get; set; }
    public int? MessageId { get; set; }
    /// <summary>
    /// At most 3 characters.
    /// </summary>
    [MaxLength(3)] public string Direction { get; set; } = "";
    [MaxLength(64)] public string TextHash { get; set; } = "";
    /// <summary>
    /// Nullable, unlike TargetLanguage, which defaults to an empty string.
    /// </summary>
    [MaxLength(10)] public string? SourceLanguage { get; set; }
    [MaxLength(10)] public string TargetLanguage { get; set; } = "";
    public string SourceText { get; set; } = "";
    public string TranslatedText { get; set; } = "";
    [MaxLength(60)] public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
