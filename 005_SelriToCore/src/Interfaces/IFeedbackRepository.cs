/*
 * Stores support feedback entries.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IFeedbackRepository
{
    Task<SupportFeedback?> GetByIdAsync(int feedbackId, CancellationToken ct = default);
    /// <summary>
    /// The history flag is the only filter passed to the list read.
    /// </summary>
    Task<IReadOnlyList<SupportFeedback>> GetAllAsync(bool history, CancellationToken ct = default);
    Task AddAsync(SupportFeedback feedback, CancellationToken ct = default);
    Task UpdateAsync(SupportFeedback feedback, CancellationToken ct = default);
    Task DeleteAsync(int feedbackId, CancellationToken ct = default);
}
