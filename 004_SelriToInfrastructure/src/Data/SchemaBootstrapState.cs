using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SelriTo.Infrastructure.Data
{
    /// <summary>
    /// Schema bootstrap state. <see cref="IsHealthy"/> reports whether the
    /// bootstrap completed without any recorded step failure.
    /// </summary>
    public class SchemaBootstrapState
    {
        private readonly ConcurrentDictionary<string, string> _failures = new();

        public bool Completed { get; private set; }
        public IReadOnlyDictionary<string, string> Failures => _failures;
        public int SucceededCount { get; private set; }

        /// <summary>
        /// Healthy needs both: a bootstrap that never called MarkCompleted reports unhealthy even
        /// with no failures, and one failure keeps it unhealthy after completion.
        /// </summary>
        public bool IsHealthy => Completed && _failures.IsEmpty;

        /// <summary>
        /// The increment is not atomic, unlike the failure dictionary.
        /// </summary>
        public void RecordSuccess() => SucceededCount++;
        /// <summary>
        /// Recording the same step again overwrites its earlier error, so each step keeps only its
        /// latest failure.
        /// </summary>
        public void RecordFailure(string step, string error) => _failures[step] = error;
        public void MarkCompleted() => Completed = true;

        /// <summary>
        /// Indicates whether snapshot reads are available on the DB.
        /// </summary>
        public bool SnapshotReads { get; private set; }
        public void MarkSnapshotReads(bool available) => SnapshotReads = available;
    }
}
