/*
 * Holds the saved state of a queue of dine-in orders. Each item carries its requested and assigned
 * tables, a status, the order JSON and its print retry progress. The state also keeps history,
 * processed order ids and table aliases, with a cap constant named for each list. DineInQueueGroup
 * bundles items under one table key with their first and last creation times. DineInOperationGate
 * is a non-blocking flag that lets one caller at a time hold a disposable lease.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace SambaPOSExt
{
    internal sealed class DineInQueueItem
    {
        public string OrderId { get; set; }
        public string RequestedTable { get; set; }
        public string AssignedTable { get; set; }
        public string GroupKey { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DineInQueueStatus Status { get; set; }
        public string FailureReason { get; set; }
        public JObject OrderPayload { get; set; }
        public PrintRetryState Print { get; set; }

        /// <summary>
        /// Scalar fields are copied and the JSON payload is deep-cloned. The print state is rebuilt
        /// field by field, so changing the copy's payload or print progress leaves the original
        /// untouched. HasTicket needs no copy because it is derived from TicketId.
        /// </summary>
        internal DineInQueueItem Clone()
        {
            return new DineInQueueItem
            {
                OrderId = OrderId,
                RequestedTable = RequestedTable,
                AssignedTable = AssignedTable,
                GroupKey = GroupKey,
                CreatedUtc = CreatedUtc,
                Status = Status,
                FailureReason = FailureReason,
                OrderPayload = OrderPayload == null ? null : (JObject)OrderPayload.DeepClone(),
                Print = Print == null
                    ? null
                    : new PrintRetryState
                    {
                        TicketId = Print.TicketId,
                        Attempts = Print.Attempts,
                        LastAttemptUtc = Print.LastAttemptUtc,
                        NextAttemptUtc = Print.NextAttemptUtc,
                        Completed = Print.Completed,
                        Failed = Print.Failed,
                        Skipped = Print.Skipped
                    }
            };
        }
    }

    internal sealed class DineInQueueState
    {
        internal const int CurrentVersion = 753;
        internal const int MaxPending = 1000;
        internal const int MaxHistory = 500;
        internal const int MaxProcessedOrderIds = 100000;
        internal const int MaxAliases = 500;
        /// <summary>
        /// A newly constructed state reports CurrentVersion. When Json.NET deserializes a state
        /// that includes Version, the stored value replaces that default.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
        public List<DineInQueueItem> Items { get; set; } = new List<DineInQueueItem>();
        public List<DineInQueueItem> History { get; set; } = new List<DineInQueueItem>();
        public List<string> ProcessedOrderIds { get; set; } = new List<string>();
        public List<TableAlias> Aliases { get; set; } = new List<TableAlias>();
    }

    internal sealed class DineInQueueGroup
    {
        public string TableKey { get; internal set; }
        public string TableName { get; internal set; }
        public DateTime FirstCreatedUtc { get; internal set; }
        public DateTime LastCreatedUtc { get; internal set; }
        public IReadOnlyList<DineInQueueItem> Items { get; internal set; }
    }

    /// <summary>
    /// Where a queued dine-in order stands. Completed and Cancelled move it to history.
    /// </summary>
    internal enum DineInQueueStatus
    {
        Pending,
        Processing,
        Held,
        Unmatched,
        Ambiguous,
        NeedsAttention,
        CreationUncertain,
        Completed,
        Cancelled
    }

    /// <summary>
    /// The POS ticket made for a queued order and its print progress. An order has a ticket once
    /// TicketId is set, so HasTicket follows from it and is not stored.
    /// </summary>
    internal sealed class PrintRetryState
    {
        public string TicketId { get; set; }
        public int Attempts { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        public DateTime? NextAttemptUtc { get; set; }
        public bool Completed { get; set; }
        public bool Failed { get; set; }
        public bool Skipped { get; set; }

        /// <summary>
        /// JsonIgnore keeps the derived flag out of saved JSON. A TicketId that is null, empty or
        /// only whitespace counts as having no ticket.
        /// </summary>
        [JsonIgnore]
        public bool HasTicket { get { return !string.IsNullOrWhiteSpace(TicketId); } }
    }

    /// <summary>
    /// Lets one dine-in operation run at a time. TryEnter never waits: it fails while another
    /// operation holds the lease, and disposing the lease frees the gate.
    /// </summary>
    internal sealed class DineInOperationGate
    {
        private int active;

        /// <summary>
        /// This is only a snapshot that may change right after it is read. Acquire the gate through
        /// TryEnter rather than checking IsActive first.
        /// </summary>
        public bool IsActive { get { return Volatile.Read(ref active) != 0; } }

        public bool TryEnter(out IDisposable lease)
        {
            lease = null;
            // CompareExchange atomically moves active from 0 to 1. If it was already 1, another
            // lease is outstanding, so the call returns false at once with lease left null.
            if (Interlocked.CompareExchange(ref active, 1, 0) != 0) return false;
            lease = new Lease(this);
            return true;
        }

        private sealed class Lease : IDisposable
        {
            private DineInOperationGate owner;
            internal Lease(DineInOperationGate owner) { this.owner = owner; }

            public void Dispose()
            {
                // Exchange clears owner, so a second Dispose of the same lease finds null and does
                // nothing. Without this, a repeated dispose could release the gate while a later
                // lease holds it.
                var gate = Interlocked.Exchange(ref owner, null);
                if (gate != null) Volatile.Write(ref gate.active, 0);
            }
        }
    }
}
