/*
 * Stores automation rules, their run log, macros, per-session conversation attributes and SLA
 * breaches through one injected EF Core context. Queries that return entities use AsNoTracking, so
 * callers get objects the context does not watch. Writes save at once, and most then detach the
 * saved entity so no tracked copy stays in the shared context. Deletes first load the row tracked,
 * because Remove needs an attached instance. TryAddBreachAsync reports whether a new breach row
 * was actually inserted, so a breach is recorded only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

namespace SelriTo.Infrastructure.Data
{
    /// <summary>
    /// EF-Core implementation of <see cref="IAutomationRepository"/>: automation rules and their
    /// runs, macros, conversation attributes and SLA breaches, all on the injected context.
    /// </summary>
    public class AutomationRepository : IAutomationRepository
    {
        /// <summary>
        /// Every method shares this context. Detaching after saves keeps a later Update of an
        /// entity with the same key from failing because another instance is already tracked.
        /// </summary>
        private readonly SelriToDbContext _db;

        public AutomationRepository(SelriToDbContext db) => _db = db;

        /// <summary>
        /// RuleId breaks ties, so rules that share a SortOrder still come back in a fixed order.
        /// </summary>
        public async Task<IReadOnlyList<AutomationRule>> GetRulesAsync(CancellationToken ct = default)
            => await _db.AutomationRules.AsNoTracking()
                     .OrderBy(r => r.SortOrder).ThenBy(r => r.RuleId)
                     .ToListAsync(ct);

        /// <summary>
        /// Returns null when no rule has this id.
        /// </summary>
        public async Task<AutomationRule?> GetRuleAsync(int ruleId, CancellationToken ct = default)
            => await _db.AutomationRules.AsNoTracking()
                     .FirstOrDefaultAsync(r => r.RuleId == ruleId, ct);

        /// <summary>
        /// Returns the same instance it was given, saved but no longer tracked.
        /// </summary>
        public async Task<AutomationRule> CreateRuleAsync(AutomationRule rule, CancellationToken ct = default)
        {
            _db.AutomationRules.Add(rule);
            await _db.SaveChangesAsync(ct);
            _db.Entry(rule).State = EntityState.Detached;   // no tracked instance left behind
            return rule;
        }

        /// <summary>
        /// Update marks every column as modified, so all values on the passed rule are written. A
        /// rule whose key has no row makes SaveChangesAsync throw DbUpdateConcurrencyException.
        /// </summary>
        public async Task UpdateRuleAsync(AutomationRule rule, CancellationToken ct = default)
        {
            _db.AutomationRules.Update(rule);
            await _db.SaveChangesAsync(ct);
            _db.Entry(rule).State = EntityState.Detached;
        }

        public async Task DeleteRuleAsync(int ruleId, CancellationToken ct = default)
        {
            // Loaded with tracking because Remove needs an attached entity.
            var rule = await _db.AutomationRules.FirstOrDefaultAsync(r => r.RuleId == ruleId, ct);
            if (rule is null) return;                       // idempotent: deleting a missing rule is a no-op
            _db.AutomationRules.Remove(rule);
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Each listed rule gets SortOrder = position × 10. For example, [7, 3, 9] gives 7→10, 3→20
        /// and 9→30. Rules not in the list keep their old value, and unknown ids are skipped. With
        /// a duplicate id the last position wins: [7, 3, 7] leaves 7 at 30.
        /// </summary>
        public async Task ReorderRulesAsync(IReadOnlyList<int> ruleIds, CancellationToken ct = default)
        {
            var rules = await _db.AutomationRules.Where(r => ruleIds.Contains(r.RuleId)).ToListAsync(ct);
            for (int i = 0; i < ruleIds.Count; i++)
            {
                var r = rules.FirstOrDefault(x => x.RuleId == ruleIds[i]);
                if (r != null) r.SortOrder = (i + 1) * 10;
            }
            await _db.SaveChangesAsync(ct);
            // All loaded rules are detached, including any whose SortOrder did not change.
            foreach (var r in rules) _db.Entry(r).State = EntityState.Detached;
        }

        public async Task AddRunAsync(AutomationRuleRun run, CancellationToken ct = default)
        {
            _db.AutomationRuleRuns.Add(run);
            await _db.SaveChangesAsync(ct);
            _db.Entry(run).State = EntityState.Detached;
        }

        // Newest runs first, optionally filtered by rule and/or session; max is clamped to 1..500.
        public async Task<IReadOnlyList<AutomationRuleRun>> GetRunsAsync(int? ruleId, int? sessionId, int max, CancellationToken ct = default)
        {
            IQueryable<AutomationRuleRun> q = _db.AutomationRuleRuns.AsNoTracking();
            // The nullable values are copied into plain locals, so the query compares against an
            // int.
            if (ruleId.HasValue) { var r = ruleId.Value; q = q.Where(x => x.RuleId == r); }
            if (sessionId.HasValue) { var s = sessionId.Value; q = q.Where(x => x.SessionId == s); }
            // The clamp turns max 0 into 1 and max 1000 into 500.
            return await q.OrderByDescending(x => x.RunId).Take(Math.Clamp(max, 1, 500)).ToListAsync(ct);
        }

        // Only an acted outcome (applied/partial) counts as the rule having acted on the session.
        public Task<bool> HasActedAsync(int ruleId, int sessionId, CancellationToken ct = default)
            => _db.AutomationRuleRuns.AnyAsync(
                x => x.RuleId == ruleId && x.SessionId == sessionId && (x.Outcome == "applied" || x.Outcome == "partial"), ct);

        /// <summary>
        /// Only runs with At strictly before the cutoff are removed. A return of 5000 means more
        /// old rows may remain, so a caller has to repeat until it gets fewer. With nothing to
        /// prune it returns 0.
        /// </summary>
        public async Task<int> PruneRunsAsync(DateTime olderThanUtc, CancellationToken ct = default)
        {
            var old = await _db.AutomationRuleRuns.Where(x => x.At < olderThanUtc)
                          .Take(5000)                                   // cap per call
                          .ToListAsync(ct);
            _db.AutomationRuleRuns.RemoveRange(old);
            await _db.SaveChangesAsync(ct);
            return old.Count;
        }

        // Visible macros: Visibility='team' OR owned by the caller, ordered by Name.
        public async Task<IReadOnlyList<Macro>> GetMacrosVisibleToAsync(string ownerId, CancellationToken ct = default)
            => await _db.Macros.AsNoTracking()
                     .Where(m => m.Visibility == "team" || m.OwnerId == ownerId)
                     .OrderBy(m => m.Name)
                     .ToListAsync(ct);

        /// <summary>
        /// Returns null when no macro has this id.
        /// </summary>
        public async Task<Macro?> GetMacroAsync(int macroId, CancellationToken ct = default)
            => await _db.Macros.AsNoTracking().FirstOrDefaultAsync(m => m.MacroId == macroId, ct);

        /// <summary>
        /// Follows the same save-then-detach pattern as CreateRuleAsync.
        /// </summary>
        public async Task<Macro> CreateMacroAsync(Macro macro, CancellationToken ct = default)
        {
            _db.Macros.Add(macro);
            await _db.SaveChangesAsync(ct);
            _db.Entry(macro).State = EntityState.Detached;
            return macro;
        }

        /// <summary>
        /// Like UpdateRuleAsync, this overwrites every column of the stored macro.
        /// </summary>
        public async Task UpdateMacroAsync(Macro macro, CancellationToken ct = default)
        {
            _db.Macros.Update(macro);
            await _db.SaveChangesAsync(ct);
            _db.Entry(macro).State = EntityState.Detached;
        }

        /// <summary>
        /// The macro is loaded tracked so that Remove can delete it.
        /// </summary>
        public async Task DeleteMacroAsync(int macroId, CancellationToken ct = default)
        {
            var macro = await _db.Macros.FirstOrDefaultAsync(m => m.MacroId == macroId, ct);
            if (macro is null) return;                      // idempotent: deleting a missing macro is a no-op
            _db.Macros.Remove(macro);
            await _db.SaveChangesAsync(ct);
        }

        // AsNoTracking projection of a session's attributes into a dictionary keyed by AttrKey.
        public async Task<IReadOnlyDictionary<string, string?>> GetConversationAttributesAsync(int sessionId, CancellationToken ct = default)
            => await _db.ConversationAttributes.AsNoTracking()
                     .Where(a => a.SessionId == sessionId)
                     .ToDictionaryAsync(a => a.AttrKey, a => a.Value, ct);

        // changes[key] = (Value, NumValue); a null Value removes the attribute. Existing rows are
        // updated, missing ones added; afterwards every attribute entry is detached.
        public async Task SetConversationAttributesAsync(
            int sessionId, IReadOnlyDictionary<string, (string? Value, double? NumValue)> changes, CancellationToken ct = default)
        {
            // An empty change set returns before any query or save.
            if (changes.Count == 0) return;

            // The keys are materialized into a list, so Contains becomes a SQL IN filter and only
            // rows for the changed keys are loaded.
            var keys = changes.Keys.ToList();
            var existing = await _db.ConversationAttributes
                                    .Where(a => a.SessionId == sessionId && keys.Contains(a.AttrKey))
                                    .ToListAsync(ct);

            foreach (var (key, (value, numValue)) in changes)
            {
                // Matches are found in memory against the rows loaded above. Keys with no row give
                // null and take the insert or no-op branches.
                var row = existing.FirstOrDefault(a => a.AttrKey == key);
                if (value is null)
                {
                    // null = removal → delete the row (no-op if absent).
                    if (row != null) _db.ConversationAttributes.Remove(row);
                }
                else if (row is null)
                {
                    // The new row stays attached until the detach loop below.
                    _db.ConversationAttributes.Add(new ConversationAttribute
                    {
                        SessionId = sessionId, AttrKey = key, Value = value, NumValue = numValue,
                    });
                }
                else
                {
                    // This row is tracked, so its new values are written by the single save that
                    // follows.
                    row.Value = value;
                    row.NumValue = numValue;
                }
            }

            // One SaveChangesAsync applies every removal, insert and update together.
            await _db.SaveChangesAsync(ct);
            // The entries are copied to a list first, because detaching changes the tracker while
            // it is being enumerated. Every tracked ConversationAttribute is detached, not only
            // those touched here.
            foreach (var entry in _db.ChangeTracker.Entries<ConversationAttribute>().ToList())
                entry.State = EntityState.Detached;
        }

        // Candidate set: sessions begun at/after sinceUtc whose status is open, pending or snoozed,
        // oldest first; max is clamped to 1..5000.
        public async Task<IReadOnlyList<SupportSession>> GetSlaCandidatesAsync(DateTime sinceUtc, int max, CancellationToken ct = default)
            => await _db.SupportSessions.AsNoTracking()
                     .Where(s => s.BeginTime >= sinceUtc
                              && (s.Status == "open" || s.Status == "pending" || s.Status == "snoozed"))
                     .OrderBy(s => s.BeginTime).Take(Math.Clamp(max, 1, 5000))
                     .ToListAsync(ct);

        // Returns true only when the breach was newly inserted; false when it was already recorded
        // or the save failed with a DbUpdateException. The entry is detached in every case.
        public async Task<bool> TryAddBreachAsync(SlaBreach breach, CancellationToken ct = default)
        {
            // A row with the same SessionId, Kind and DueAt counts as already recorded.
            var already = await _db.SlaBreaches.AnyAsync(
                b => b.SessionId == breach.SessionId && b.Kind == breach.Kind && b.DueAt == breach.DueAt, ct);
            if (already) return false;

            // Between this check and the save another writer may insert the same breach. Any
            // DbUpdateException from the save is then reported as false.
            _db.SlaBreaches.Add(breach);
            try
            {
                await _db.SaveChangesAsync(ct);
                return true;
            }
            catch (DbUpdateException)
            {
                // The exception is swallowed, so callers cannot tell a duplicate from any other
                // failed save.
                return false;
            }
            finally
            {
                // Without this detach, a breach that failed to insert would stay Added and be
                // retried by the next SaveChangesAsync on this context.
                _db.Entry(breach).State = EntityState.Detached;
            }
        }

        /// <summary>
        /// Breaches come back earliest DueAt first, and a session without breaches gives an empty
        /// list.
        /// </summary>
        public async Task<IReadOnlyList<SlaBreach>> GetBreachesAsync(int sessionId, CancellationToken ct = default)
            => await _db.SlaBreaches.AsNoTracking()
                     .Where(b => b.SessionId == sessionId).OrderBy(b => b.DueAt)
                     .ToListAsync(ct);
    }
}
