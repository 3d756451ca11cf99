using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SelriTo.Infrastructure.Data;

/// <summary>Persistência das pesquisas enviadas e respondidas via WhatsApp (ADR-025).</summary>
public sealed class ChannelSurveyRepository : IChannelSurveyRepository
{
    private readonly SelriToDbContext _db;

    public ChannelSurveyRepository(SelriToDbContext db) => _db = db;

    /// <summary>Consulta só-leitura → <c>AsNoTracking</c> (sem change tracker).</summary>
    public Task<ChannelSurvey?> GetAsync(int surveyId, CancellationToken ct = default)
        => _db.ChannelSurveys.AsNoTracking().FirstOrDefaultAsync(s => s.SurveyId == surveyId, ct);

    public Task<ChannelSurvey?> GetBySessionAsync(int sessionId, CancellationToken ct = default)
        => _db.ChannelSurveys.AsNoTracking().FirstOrDefaultAsync(s => s.SessionId == sessionId, ct);

    /// <summary>
    /// Returns false when a survey already exists for the session, whether found by the pre-check
    /// or by a failed insert. The tracker is cleared either way, so the caller's entity is not left
    /// attached.
    /// </summary>
    public async Task<bool> TryAddAsync(ChannelSurvey survey, CancellationToken ct = default)
    {
        // Dedup 1ª camada: já existe pesquisa desta sessão (leitura barata com AsNoTracking, sem entrar no change tracker).
        var exists = await _db.ChannelSurveys.AsNoTracking().AnyAsync(s => s.SessionId == survey.SessionId, ct);
        if (exists) return false;
        try
        {
            _db.ChannelSurveys.Add(survey);
            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            // Dedup 2ª camada: corrida — a inserção venceu na frente (índice único em SessionId).
            return false;
        }
        finally
        {
            // Não manter a entidade rastreada (ADR-029).
            _db.ChangeTracker.Clear();
        }
    }

    public Task DeleteAsync(int surveyId, CancellationToken ct = default) =>
        _db.ChannelSurveys.Where(s => s.SurveyId == surveyId).ExecuteDeleteAsync(ct);

    /// <summary>Links the survey to the message that asked it.</summary>
    public Task SetMessageAsync(int surveyId, int messageId, CancellationToken ct = default) =>
        _db.ChannelSurveys.Where(s => s.SurveyId == surveyId)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.MessageId, (int?)messageId), ct);

    /// <summary>Registra a nota do cliente (ADR-029): atualiza a pesquisa ainda não respondida e grava o recibo na mesma transação. <paramref name="receiptExternalId"/> nulo = sem recibo.</summary>
    public async Task<bool> TryRecordScoreAsync(int surveyId, int score, string source, DateTime nowUtc,
                                                string? receiptExternalId, CancellationToken ct = default)
    {
        // This only fills surveys that have no RespondedAt yet, so a second score for the same
        // survey is ignored and returns false.
        return await WithReceiptAsync(surveyId, receiptExternalId, ct, async () =>
            await _db.ChannelSurveys.AsNoTracking()
                .Where(s => s.SurveyId == surveyId && s.RespondedAt == null)
                .ExecuteUpdateAsync(u => u
                    .SetProperty(s => s.Score, (int?)score)
                    .SetProperty(s => s.RespondedAt, nowUtc)
                    .SetProperty(s => s.Source, source), ct));
    }

    /// <summary>Registra o comentário do cliente (ADR-029): atualiza a pesquisa respondida ainda sem comentário e grava o recibo na mesma transação. <paramref name="receiptExternalId"/> nulo = sem recibo.</summary>
    public async Task<bool> TryRecordCommentAsync(int surveyId, string comment, DateTime nowUtc, string? receiptExternalId, CancellationToken ct = default)
    {
        // A comment requires a prior score (RespondedAt set) and is accepted once. Later comments
        // return false.
        return await WithReceiptAsync(surveyId, receiptExternalId, ct, async () =>
            await _db.ChannelSurveys.AsNoTracking()
                .Where(s => s.SurveyId == surveyId && s.RespondedAt != null && s.Comment == null)
                .ExecuteUpdateAsync(u => u
                    .SetProperty(s => s.Comment, comment)
                    .SetProperty(s => s.CommentAt, nowUtc), ct));
    }

    /// <summary>Aplica a mutação da pesquisa e, se produziu alteração e há recibo, grava o recibo (ADR-029) — atômico: o commit só acontece com as duas coisas; se gravar o recibo falhar (concorrência), desfaz tudo.</summary>
    private async Task<bool> WithReceiptAsync(int surveyId, string? receiptExternalId, CancellationToken ct, Func<Task<int>> update)
    {
        // Providers that are not relational get no transaction, so the update and the receipt are
        // not atomic there. Only relational providers get rollback.
        IDbContextTransaction? tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            // Zero rows affected means the WHERE guard filtered the survey out. It may already be
            // answered or commented, or it may not exist. Nothing is written and the result is
            // false.
            if (await update() == 0)
            {
                if (tx is not null) await tx.RollbackAsync(ct);
                return false; // já respondida → saída silenciosa
            }
            // A null receipt id commits the update alone. A non-null id must be unique, or the
            // catch below rolls back the survey update too.
            if (receiptExternalId is not null)
            {
                // This re-reads the MessageId after the update. A survey without a message stores
                // receipt MessageId 0, not null.
                var survey = await _db.ChannelSurveys.AsNoTracking().Where(s => s.SurveyId == surveyId)
                                     .Select(s => new { s.MessageId, s.InboxId }).FirstOrDefaultAsync(ct);
                _db.ChannelMessageReceipts.Add(new ChannelMessageReceipt
                {
                    ExternalMessageId = receiptExternalId,
                    MessageId = survey?.MessageId ?? 0,
                    InboxId = survey?.InboxId,
                    CreatedAt = DateTime.UtcNow
                });
                await _db.SaveChangesAsync(ct);
            }
            // The commit runs only after the update and the receipt save have both succeeded.
            // Moving it earlier would let a duplicate receipt leave a recorded score.
            if (tx is not null) await tx.CommitAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            // ExecuteUpdate runs inside the transaction, so this rollback also undoes the score or
            // comment change.
            if (tx is not null) await tx.RollbackAsync(ct);
            return false; // recibo duplicado (webhook repetido) → saída silenciosa
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
            // Clearing the tracker drops the receipt entity added above when its save failed.
            // Without this, the next SaveChanges on this context would retry it.
            _db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Returns null when the contact has never received an "nps" survey.
    /// </summary>
    public Task<DateTime?> LastNpsSentAsync(string contactKeyHash, CancellationToken ct = default) =>
        _db.ChannelSurveys.AsNoTracking()
            .Where(s => s.ContactKeyHash == contactKeyHash && s.Kind == "nps")
            .OrderByDescending(s => s.SentAt)
            .Select(s => (DateTime?)s.SentAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// The range is half-open, [fromUtc, toUtc). max is clamped to 1..50000, so 0 or a negative
    /// value still returns one row.
    /// </summary>
    public async Task<IReadOnlyList<ChannelSurvey>> GetAnsweredAsync(string kind, DateTime fromUtc, DateTime toUtc, int max, CancellationToken ct = default) =>
        await _db.ChannelSurveys.AsNoTracking()
            .Where(s => s.Kind == kind && s.Score != null && s.RespondedAt >= fromUtc && s.RespondedAt < toUtc)
            .OrderByDescending(s => s.RespondedAt)
            .Take(Math.Clamp(max, 1, 50000))
            .ToListAsync(ct);
}
