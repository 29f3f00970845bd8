/*
 * A plain mutable holder for one pending device operation with its arguments, priority, coalesce
 * key, callback and counters; it has no behaviour of its own.
 */
namespace Torsaren.Crestron.Core
{
    internal sealed class QueuedOperation
    {
        public DeviceOperation Operation;
        public JsonValue Arguments;
        public QueuePriority Priority;
        public string CoalesceKey;
        public OperationCompletedHandler Callback;
        public int Attempts;
        public long Sequence;
        public bool Prepared;
    }
}
