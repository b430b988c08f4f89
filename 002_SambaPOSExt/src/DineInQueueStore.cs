/*
 * Keeps a queue of dine-in orders that must become POS tickets, along with finished orders,
 * processed order IDs and learned table aliases, all in one state object. Load reads that state
 * through DurableJson from a file, or from a ".backup" path if the file cannot be read. Most
 * changes take the single lock and end in SaveLocked, which trims every list to its cap before
 * writing. An item goes from Pending to Processing, receives a ticket ID through SetCreatedTicket
 * or SetCreatedTicketBatch, and leaves the queue for history through MarkCompleted, Cancel or a
 * merged-batch completion; its ID is then remembered so Enqueue refuses it. Orders whose ticket
 * outcome is unknown are also listed in a ".creation-uncertain" sidecar file, which the
 * constructor rereads and which ConfirmNoTicketAndRetry clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace SambaPOSExt
{
    internal sealed class DineInQueueStore
    {
        /// <summary>
        /// True when the main file could not be read and the state came from the backup. Also true
        /// when either file existed but neither could be read.
        /// </summary>
        internal bool RecoveredFromCorruption { get; private set; }
        /// <summary>
        /// Load sets this to false only when a file existed but neither could be read, so the store
        /// starts empty.
        /// </summary>
        internal bool IsOperational { get; private set; } = true;
        /// <summary>
        /// Treated as a prefix: IsRetryableFailure and IsClosedPeriodFailure accept any
        /// NeedsAttention reason that starts with this text, so callers may append detail after it.
        /// </summary>
        internal const string ClosedWorkPeriodReason = "work-period-closed: Work Period Closed. Changes not saved.";
        private readonly string path;
        private DineInQueueState state;
        /// <summary>
        /// Guards state and processedOrderIds. C# locks are reentrant, so methods that already hold
        /// it can still call SnapshotPending or UpdateItem, which lock again.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// Ordinal set that mirrors state.ProcessedOrderIds for fast lookups in Enqueue.
        /// RememberProcessedLocked, ClearProcessedHistory and TrimState keep the set and the list
        /// in step.
        /// </summary>
        private HashSet<string> processedOrderIds;

        internal DineInQueueStore(string path)
        {
            this.path = path;
            state = Load(path);
            // Each sidecar line is "orderId|ticketId", and only the text before the first '|' is
            // read. A matching queued item becomes CreationUncertain whatever status the main file
            // held, so a restart cannot retry an order whose ticket may exist. The change stays in
            // memory until the next save.
            foreach (string line in SyncSafety.ReadLines(path + ".creation-uncertain"))
            {
                string orderId = (line ?? string.Empty).Split('|')[0].Trim();
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => string.Equals(candidate.OrderId, orderId, StringComparison.Ordinal));
                if (item != null) { item.Status = DineInQueueStatus.CreationUncertain; item.FailureReason = "Ticket creation outcome is unknown; verify SambaPOS before retry."; }
            }
            // Built after Sanitize, which has already merged history IDs into the persisted list.
            processedOrderIds = new HashSet<string>(state.ProcessedOrderIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        }
        /// <summary>
        /// Deep copy made under the lock, so callers can read it later without holding the lock and
        /// without touching live state.
        /// </summary>
        internal DineInQueueState SnapshotState() { lock (sync) { return CloneState(state); } }
        /// <summary>
        /// Copies of the queued items only; history is not included.
        /// </summary>
        internal List<DineInQueueItem> SnapshotPending() { lock (sync) { return state.Items.Select(item => item.Clone()).ToList(); } }
        internal void ClearProcessedHistory()
        {
            lock (sync)
            {
                // Once both processed lists are empty, orders that were completed or cancelled
                // earlier are accepted again by Enqueue.
                state.History.Clear();
                state.ProcessedOrderIds.Clear();
                processedOrderIds.Clear();
                SaveLocked();
            }
        }
        internal bool Enqueue(DineInQueueItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.OrderId)) return false;
            lock (sync)
            {
                // The trimmed ID is compared by ordinal against queued IDs and then against
                // processed IDs. An order is therefore accepted at most once until
                // ClearProcessedHistory or trimming forgets it.
                if (state.Items.Any(existing => string.Equals(existing.OrderId, item.OrderId.Trim(), StringComparison.Ordinal))) return false;
                if (processedOrderIds.Contains(item.OrderId.Trim())) return false;
                // A full queue refuses the new item instead of evicting an older one.
                if (state.Items.Count >= DineInQueueState.MaxPending) return false;
                DineInQueueItem copy = item.Clone();
                copy.OrderId = copy.OrderId.Trim();
                // A default CreatedUtc becomes the current time, and any other value is converted
                // to UTC. Groups and TrimState order and compare items by this value.
                copy.CreatedUtc = copy.CreatedUtc == default(DateTime) ? DateTime.UtcNow : copy.CreatedUtc.ToUniversalTime();
                // Completed or Cancelled input restarts as Pending. Every other incoming status,
                // such as Held, is kept as given.
                if (copy.Status == DineInQueueStatus.Completed || copy.Status == DineInQueueStatus.Cancelled) copy.Status = DineInQueueStatus.Pending;
                state.Items.Add(copy);
                SaveLocked();
                return true;
            }
        }

        internal bool Hold(string orderId, string reason)
        {
            // The ticket check and the change hold the same lock, so a ticket recorded by the
            // worker in between is always seen; an unknown order ID falls through and UpdateItem
            // returns false.
            lock (sync)
            {
                DineInQueueItem current = SnapshotPending().FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                // Only an existing ticket blocks a hold. Any status, including CreationUncertain,
                // can be held.
                if (current != null && current.Print != null && current.Print.HasTicket) return false;
                return UpdateItem(orderId, item => { item.Status = DineInQueueStatus.Held; item.FailureReason = reason ?? "Held by operator."; });
            }
        }

        internal bool Cancel(string orderId, string reason)
        {
            lock (sync)
            {
                DineInQueueItem current = SnapshotPending().FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                // An order that already has a ticket stays queued. Otherwise it moves to history
                // and its ID becomes processed, so Enqueue refuses it later.
                if (current != null && current.Print != null && current.Print.HasTicket) return false;
                return UpdateAndMoveToHistory(orderId, DineInQueueStatus.Cancelled, reason ?? "Cancelled by operator.");
            }
        }

        internal bool ProcessNow(string orderId)
        {
            // The ticket check runs in its own lock block, and UpdateItem takes the lock again
            // afterwards.
            lock (sync) { var current = state.Items.FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal)); if (current == null) return false; if (current.Print != null && current.Print.HasTicket) return false; }
            return UpdateItem(orderId, item => {
                // A CreationUncertain item is left unchanged, yet UpdateItem still saves and
                // returns true. Only ConfirmNoTicketAndRetry releases such an item.
                if (item.Status == DineInQueueStatus.CreationUncertain) { return; }
                // The listed statuses return to Pending. Pending and Processing keep their status
                // but lose their reason.
                if (item.Status == DineInQueueStatus.Held || item.Status == DineInQueueStatus.Unmatched || item.Status == DineInQueueStatus.Ambiguous || item.Status == DineInQueueStatus.NeedsAttention) item.Status = DineInQueueStatus.Pending;
                item.FailureReason = string.Empty; });
        }
        internal static bool IsRetryableFailure(DineInQueueItem item)
        {
            // Decides whether a failed item with no ticket may be returned to Pending by
            // RetryFailedGroup.
            if (item == null || (item.Print != null && item.Print.HasTicket)) return false;
            string reason = item.FailureReason ?? string.Empty;
            // An Unmatched item is retryable only when its reason records that the POS rejected
            // the requested table.
            if (item.Status == DineInQueueStatus.Unmatched) return reason.StartsWith("SambaPOS rejected table \"", StringComparison.Ordinal);
            if (item.Status != DineInQueueStatus.NeedsAttention) return false;
            if (reason.StartsWith(ClosedWorkPeriodReason, StringComparison.Ordinal) || reason.StartsWith("SambaPOS rejected ticket creation:", StringComparison.Ordinal)) return true;
            // Gated reasons qualify only for the listed suffixes. For example,
            // "combined-ticket-gated:menu-match-ambiguous:x" leaves the suffix
            // "menu-match-ambiguous:x", which is retryable, while an unlisted suffix is not.
            if (!reason.StartsWith("combined-ticket-gated:", StringComparison.Ordinal)) return false;
            string suffix = reason.Substring("combined-ticket-gated:".Length);
            return suffix == "product-list-unavailable" || suffix.StartsWith("targeted-product-list-unavailable:", StringComparison.Ordinal) || suffix.StartsWith("menu-match-ambiguous:", StringComparison.Ordinal) ||
                   suffix.StartsWith("dish-name-missing", StringComparison.Ordinal) || suffix.StartsWith("dish-price-or-quantity-invalid:", StringComparison.Ordinal) || suffix.StartsWith("product-create-rejected:", StringComparison.Ordinal) ||
                   suffix == "no-safe-order-lines" || suffix == "table-assignment-required";
        }

        internal static bool IsClosedPeriodFailure(DineInQueueItem item)
        {
            // Narrower test used when closedPeriodOnly is set: the item must be NeedsAttention,
            // have no ticket and have a reason that starts with ClosedWorkPeriodReason.
            return item != null && item.Status == DineInQueueStatus.NeedsAttention && (item.Print == null || !item.Print.HasTicket) &&
                   (item.FailureReason ?? string.Empty).StartsWith(ClosedWorkPeriodReason, StringComparison.Ordinal);
        }

        internal bool RetryFailedGroup(IEnumerable<string> orderIds, bool closedPeriodOnly = false)
        {
            if (orderIds == null) return false;
            // Duplicate IDs are collapsed first, so the count check below compares distinct IDs
            // with queued items, which are already unique by ID.
            string[] ids = orderIds.Distinct(System.StringComparer.Ordinal).ToArray();
            if (ids.Length == 0 || ids.Any(string.IsNullOrWhiteSpace)) return false;
            lock (sync)
            {
                var currentItems = state.Items.Where(item => ids.Contains(item.OrderId, StringComparer.Ordinal)).ToList();
                // The group is refused unless every ID is queued, closedPeriodOnly holds for all
                // items when set, at least one item is retryable, none has a ticket and every
                // other item is already Pending. For example, one Pending item plus one
                // table-rejected Unmatched item passes, and the Unmatched one becomes Pending.
                // Adding a Held item refuses the whole group.
                if (currentItems.Count != ids.Length || (closedPeriodOnly && !currentItems.All(IsClosedPeriodFailure)) ||
                    !currentItems.Any(IsRetryableFailure) || currentItems.Any(item => (item.Print != null && item.Print.HasTicket) || (item.Status != DineInQueueStatus.Pending && !IsRetryableFailure(item)))) return false;
                // If the save throws, the pre-change clone replaces state so memory matches the
                // file, and the exception still reaches the caller.
                DineInQueueState rollbackState = CloneState(state);
                try
                {
                    foreach (DineInQueueItem item in currentItems.Where(IsRetryableFailure)) { item.Status = DineInQueueStatus.Pending; item.FailureReason = string.Empty; }
                    SaveLocked();
                    return true;
                }
                catch
                {
                    state = rollbackState;
                    throw;
                }
            }
        }
        internal bool ConfirmNoTicketAndRetry(string orderId)
        {
            bool released = false;
            // found is true for any queued ID, even when the item was not CreationUncertain and
            // nothing changed. UpdateItem saves in both cases.
            bool found = UpdateItem(orderId, item =>
            {
                if (item.Status != DineInQueueStatus.CreationUncertain || (item.Print != null && item.Print.HasTicket)) return;
                item.Status = DineInQueueStatus.Pending; item.FailureReason = string.Empty; released = true;
            });
            // The operator's confirmation also clears the order's sidecar line, so a restart does
            // not hold it again.
            if (released) SyncSafety.AtomicWriteLines(path + ".creation-uncertain", SyncSafety.ReadLines(path + ".creation-uncertain").Where(line => (line ?? string.Empty).Split('|')[0].Trim() != orderId));
            return found;
        }

        internal bool AssignTable(string orderId, string table)
        {
            // A blank table is refused. An unknown order ID falls through to UpdateItem, which
            // returns false.
            if (string.IsNullOrWhiteSpace(table)) return false;
            lock (sync)
            {
                DineInQueueItem current = SnapshotPending().FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                // An order whose ticket call may have reached the POS is not released by a new
                // table; only ConfirmNoTicketAndRetry may do that.
                if (current != null && ((current.Print != null && current.Print.HasTicket) || current.Status == DineInQueueStatus.CreationUncertain)) return false;
                // Any other status, including Held or NeedsAttention, becomes Pending with the new
                // label. GroupKey comes from TableMatcher.ExactKey of the trimmed label, and
                // Groups batches items by that key.
                return UpdateItem(orderId, item => { item.AssignedTable = table.Trim(); item.GroupKey = TableMatcher.ExactKey(item.AssignedTable); item.Status = DineInQueueStatus.Pending; item.FailureReason = string.Empty; });
            }
        }




        /// <summary>
        /// Gives one live table label to every queued item with no ticket whose requested table
        /// normalizes to the same key as the source order's request. Returns how many items
        /// changed, and records the alias.
        /// </summary>
        internal int AssignMatchingRequestedTables(string orderId, string table)
        {
            if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(table)) return 0;
            lock (sync)
            {
                DineInQueueItem source = state.Items.FirstOrDefault(item => string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
                if (source == null || (source.Print != null && source.Print.HasTicket)) return 0;
                string requestedKey = TableMatcher.Normalize(source.RequestedTable);
                // A source with no requested table has nothing to match, so nothing changes and
                // nothing is saved.
                if (requestedKey.Length == 0) return 0;
                string normalized = table.Trim();
                string entityKey = TableMatcher.Normalize(normalized);
                // Offline room/string aliases must never split one POS ticket. A combined batch may
                // be handled only when every ambiguous request maps to the same selected live label.
                bool conflictingKnown = state.Items.Any(item => !string.IsNullOrWhiteSpace(item.AssignedTable) &&
                                                               TableMatcher.Normalize(item.AssignedTable) == entityKey &&
                                                               TableMatcher.Normalize(item.RequestedTable) != requestedKey) ||
                                       state.Aliases.Any(alias => TableMatcher.Normalize(alias.Entity) == entityKey &&
                                                                 TableMatcher.Normalize(alias.Input) != requestedKey);
                // For example, if an item that requested a different table already holds this
                // label, or an alias maps another input to it, the call returns 0 with no change.
                if (conflictingKnown) return 0;
                int updated = 0;
                // CreationUncertain items are skipped, including the source itself. The alias is
                // still remembered and saved even when updated ends at 0.
                foreach (var item in state.Items.Where(item => TableMatcher.Normalize(item.RequestedTable) == requestedKey && (item.Print == null || !item.Print.HasTicket) && item.Status != DineInQueueStatus.CreationUncertain))
                {
                    item.AssignedTable = normalized;
                    item.GroupKey = TableMatcher.Normalize(normalized);
                    item.Status = DineInQueueStatus.Pending;
                    item.FailureReason = string.Empty;
                    updated++;
                }
                // Stores the pair from the raw request to the chosen label. ResolveTable later
                // passes state.Aliases to TableMatcher.Resolve.
                TableMatcher.RememberAlias(state.Aliases, source.RequestedTable, normalized);
                SaveLocked();
                return updated;
            }
        }

        // Remove only unprinted assignments whose original request did not name that
        // exact table; printed records remain untouched.
        internal int RepairUnsafeCrossTableAssignments()
        {
            lock (sync)
            {
                int repaired = 0;
                // An assigned label is in conflict when the items with no ticket that hold it have
                // more than one distinct non-empty requested key.
                string[] conflicts = state.Items
                    .Where(item => !string.IsNullOrWhiteSpace(item.AssignedTable) && (item.Print == null || !item.Print.HasTicket))
                    .GroupBy(item => TableMatcher.Normalize(item.AssignedTable))
                    .Where(group => group.Select(item => TableMatcher.Normalize(item.RequestedTable)).Where(key => key.Length > 0).Distinct(StringComparer.Ordinal).Count() > 1)
                    .Select(group => group.Key)
                    .ToArray();
                foreach (string entityKey in conflicts)
                {
                    // Items whose own request normalizes to the label keep it. The rest lose the
                    // label, regroup under their requested key and become Unmatched. A conflict
                    // has at least two request keys and at most one can equal the label, so each
                    // conflict clears at least one item and the alias removal below is always
                    // saved.
                    foreach (var item in state.Items.Where(item => (item.Print == null || !item.Print.HasTicket) && TableMatcher.Normalize(item.AssignedTable) == entityKey && TableMatcher.Normalize(item.RequestedTable) != entityKey))
                    {
                        item.AssignedTable = string.Empty;
                        item.GroupKey = TableMatcher.Normalize(item.RequestedTable);
                        item.Status = DineInQueueStatus.Unmatched;
                        item.FailureReason = "Unsafe cross-table assignment was removed; manually verify this table.";
                        repaired++;
                    }
                    // Aliases that map any other input onto this label are dropped along with the
                    // assignments.
                    state.Aliases.RemoveAll(alias => TableMatcher.Normalize(alias.Entity) == entityKey && TableMatcher.Normalize(alias.Input) != entityKey);
                }
                if (repaired > 0) SaveLocked();
                return repaired;
            }
        }

        // Explicitly remember the item's current assignment.
        internal bool RememberTableAlias(string orderId)
        {
            // Returns true for any queued ID, even when a label is blank and nothing is
            // remembered, and the save runs either way.
            return UpdateItem(orderId, item => {
                if (string.IsNullOrWhiteSpace(item.RequestedTable) || string.IsNullOrWhiteSpace(item.AssignedTable)) return;
                TableMatcher.RememberAlias(state.Aliases, item.RequestedTable, item.AssignedTable);
            });
        }
        /// <summary>
        /// Only Pending becomes Processing. If the process stops in Processing, Sanitize turns the
        /// item into CreationUncertain or NeedsAttention on the next load.
        /// </summary>
        internal bool MarkProcessing(string orderId) { return UpdateItem(orderId, item => { if (item.Status == DineInQueueStatus.Pending) item.Status = DineInQueueStatus.Processing; }); }
        /// <summary>
        /// An item with a ticket is left as it is, but UpdateItem still saves and returns true.
        /// </summary>
        internal bool DeferPending(string orderId, string reason) { return UpdateItem(orderId, item => { if (item.Print != null && item.Print.HasTicket) return; item.Status = DineInQueueStatus.Pending; item.FailureReason = reason ?? string.Empty; }); }
        internal bool MarkCompleted(string orderId)
        {
            // No ticket or status check here. The item moves to history and its ID is recorded as
            // processed.
            return UpdateAndMoveToHistory(orderId, DineInQueueStatus.Completed, string.Empty);
        }

        internal bool MarkNeedsAttention(string orderId, string reason)
        {
            // Saved immediately, with no ticket check, so an item that already has a ticket can be
            // flagged too.
            return UpdateItem(orderId, item => { item.Status = DineInQueueStatus.NeedsAttention; item.FailureReason = reason ?? "Manual attention required."; });
        }

        /// <summary>
        /// Same change without SaveLocked. It reaches disk only when a later call saves, and it is
        /// lost if the process stops first.
        /// </summary>
        internal bool MarkNeedsAttentionInMemory(string orderId, string reason)
        {
            lock (sync)
            {
                var item = state.Items.FirstOrDefault(candidate => string.Equals(candidate.OrderId, orderId, StringComparison.Ordinal));
                if (item == null) return false;
                item.Status = DineInQueueStatus.NeedsAttention;
                item.FailureReason = reason ?? "Manual attention required.";
                return true;
            }
        }



        // Explicit operator action after a definitive Samba dish-schema/master-data
        // rejection.  It temporarily changes only the named dish line; published product
        // masters and durable order identities are never modified.
        internal int ReplaceDishNameForCurrentErrorBatch(string orderId, int dishIndex, string replacement)
        {
            // The replacement must be non-blank and at most 200 characters after trimming, and the
            // dish index must not be negative.
            if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(replacement) || replacement.Trim().Length > 200 || dishIndex < 0) return 0;
            lock (sync)
            {
                DineInQueueItem source = state.Items.FirstOrDefault(candidate => string.Equals(candidate.OrderId, orderId, StringComparison.Ordinal));
                // The source must be NeedsAttention, have no ticket and carry a payload.
                if (source == null || source.Status != DineInQueueStatus.NeedsAttention || (source.Print != null && source.Print.HasTicket) || source.OrderPayload == null) return 0;
                JArray sourceDishes = source.OrderPayload["dishes"] as JArray;
                if (sourceDishes == null || dishIndex >= sourceDishes.Count) return 0;
                // A dish without a "name" converts to an empty string, and an empty old name
                // returns 0 below.
                string oldName = Convert.ToString(sourceDishes[dishIndex]["name"]).Trim();
                string newName = replacement.Trim();
                if (oldName.Length == 0 || string.Equals(oldName, newName, StringComparison.Ordinal)) return 0;
                // The batch key is GroupKey, or AssignedTable when GroupKey is blank. The
                // comparison ignores case, so every item in the same error batch gets the same
                // rename.
                string batchKey = string.IsNullOrWhiteSpace(source.GroupKey) ? source.AssignedTable : source.GroupKey;
                int updated = 0;
                // For example, renaming the source's dish 1 from "Pho Bo" to "Beef Pho" changes
                // every dish named "pho bo" in any case on NeedsAttention batch items with no
                // ticket. Each changed line adds one to the result.
                foreach (DineInQueueItem item in state.Items.Where(candidate =>
                    candidate.Status == DineInQueueStatus.NeedsAttention && (candidate.Print == null || !candidate.Print.HasTicket) &&
                    string.Equals(string.IsNullOrWhiteSpace(candidate.GroupKey) ? candidate.AssignedTable : candidate.GroupKey, batchKey, StringComparison.OrdinalIgnoreCase)))
                {
                    JArray dishes = item.OrderPayload == null ? null : item.OrderPayload["dishes"] as JArray;
                    if (dishes == null) continue;
                    int changedInPayload = 0;
                    foreach (JToken dish in dishes)
                        if (string.Equals(Convert.ToString(dish["name"]).Trim(), oldName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Preserve the earliest customer-visible/source name in an immutable
                            // payload. Do not overwrite an existing audit value on repeated attempts.
                            if (string.IsNullOrWhiteSpace(Convert.ToString(dish["unsync_food_name"])))
                                dish["unsync_food_name"] = oldName;
                            dish["name"] = newName;
                            updated++;
                            changedInPayload++;
                        }
                    // Status stays NeedsAttention. ProcessNow is what returns the item to Pending.
                    if (changedInPayload > 0)
                        item.FailureReason = "Temporary food-name edit applied for this error batch; press Process / Retry Now.";
                }
                if (updated > 0) SaveLocked();
                return updated;
            }
        }

        internal bool MarkUnmatched(string orderId, string reason)
        {
            // An item with a ticket is untouched. Others lose their label and get the same
            // "unassigned:" key that Groups uses for items without a table, so they are never
            // batched with another order.
            return UpdateItem(orderId, item => { if (item.Print != null && item.Print.HasTicket) return; item.AssignedTable = string.Empty; item.GroupKey = "unassigned:" + item.OrderId; item.Status = DineInQueueStatus.Unmatched; item.FailureReason = reason ?? "SambaPOS rejected the requested table."; });
        }
        internal bool MarkCreationUncertain(string orderId, string reason)
        {
            return UpdateItem(orderId, item =>
            {
                // No ticket check, so an item that already has a ticket can also be marked.
                item.Status = DineInQueueStatus.CreationUncertain;
                item.FailureReason = reason ?? "Ticket creation outcome is unknown; verify in SambaPOS before any manual action.";
            });
        }
        /// <summary>
        /// Like MarkCreationUncertain but not saved, so a restart loses the change unless a later
        /// call saves it.
        /// </summary>
        internal bool MarkCreationUncertainInMemory(string orderId, string reason)
        {
            lock (sync)
            {
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => string.Equals(candidate.OrderId, orderId, StringComparison.Ordinal));
                if (item == null) return false;
                item.Status = DineInQueueStatus.CreationUncertain;
                item.FailureReason = reason ?? "Ticket creation outcome is unknown; verify SambaPOS.";
                return true;
            }
        }

        internal TableMatchResult ResolveTable(string orderId, IEnumerable<string> entities)
        {
            lock (sync)
            {
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => candidate.OrderId == orderId);
                if (item == null) return TableMatchResult.NotFound("Queue item was not found.");
                // An assigned table takes precedence over the requested one.
                string requested = string.IsNullOrWhiteSpace(item.AssignedTable) ? item.RequestedTable : item.AssignedTable;
                TableMatchResult result = TableMatcher.Resolve(requested, entities, state.Aliases);
                if (result.Kind == TableMatchKind.Exact)
                {
                    // An exact match assigns the live label, returns the item to Pending and
                    // remembers the alias from the request.
                    item.AssignedTable = result.Entity; item.GroupKey = TableMatcher.Normalize(result.Entity);
                    item.Status = DineInQueueStatus.Pending; item.FailureReason = string.Empty;
                    TableMatcher.RememberAlias(state.Aliases, requested, result.Entity); SaveLocked();
                }
                else { item.Status = result.Kind == TableMatchKind.Ambiguous ? DineInQueueStatus.Ambiguous : DineInQueueStatus.Unmatched; item.FailureReason = result.Reason; SaveLocked(); }
                return result;
            }
        }
        internal List<DineInQueueGroup> Groups(int windowSeconds, DateTime nowUtc, string[] onlyOrderIds = null)
        {
            // The window is clamped to the range 30 to 86400 seconds. For example, 10 becomes 30
            // and 100000 becomes 86400.
            int window = Math.Max(30, Math.Min(86400, windowSeconds));
            DateTime now = nowUtc.ToUniversalTime(); lock (sync)
            {
                List<DineInQueueGroup> results = new List<DineInQueueGroup>();
                // Restricted to onlyOrderIds when given and to unfinished items. Items are sorted
                // by creation time, so each table group is processed in time order.
                foreach (var tableGroup in state.Items.Where(item => onlyOrderIds == null || onlyOrderIds.Contains(item.OrderId)).Where(item => item.Status != DineInQueueStatus.Completed && item.Status != DineInQueueStatus.Cancelled).OrderBy(item => item.CreatedUtc)
                    .GroupBy(item => string.IsNullOrWhiteSpace(item.AssignedTable) ? "unassigned:" + item.OrderId : (!string.IsNullOrWhiteSpace(item.GroupKey) ? item.GroupKey : TableMatcher.ExactKey(item.AssignedTable))))
                {
                    List<DineInQueueItem> current = new List<DineInQueueItem>(); DateTime last = default(DateTime);
                    foreach (DineInQueueItem item in tableGroup)
                    {
                        // An item joins the current run when its gap from the previous item, not
                        // from the first, is within the window. For example, with a window of 60
                        // and items at 0, 50, 100 and 200 seconds, the first three form one group
                        // and 200 starts a new one.
                        if (current.Count == 0 || item.CreatedUtc.Subtract(last).TotalSeconds <= window) { current.Add(item); last = item.CreatedUtc; }
                        else { results.Add(ToGroup(tableGroup.Key, current)); current = new List<DineInQueueItem> { item }; last = item.CreatedUtc; }
                    }
                    if (current.Count > 0) results.Add(ToGroup(tableGroup.Key, current));
                }
                // Groups are ordered by their first item. Each item list is replaced with clones,
                // so changes made through a group do not reach the queue.
                return results.OrderBy(group => group.FirstCreatedUtc).Select(group => { group.Items = group.Items.Select(item => item.Clone()).ToList(); return group; }).ToList();
            }
        }
        internal bool SetCreatedTicket(string orderId, string ticketId)
        {
            if (string.IsNullOrWhiteSpace(ticketId)) return false;
            return UpdateItem(orderId, item =>
            {
                if (item.Print == null) item.Print = new PrintRetryState();
                // The same ticket ID again is accepted. A different ID throws inside UpdateItem
                // before SaveLocked runs, so nothing is written.
                if (item.Print.HasTicket && !string.Equals(item.Print.TicketId, ticketId.Trim(), StringComparison.Ordinal)) throw new InvalidOperationException("A queue item already has a different created ticket ID.");
                item.Print.TicketId = ticketId.Trim(); item.Print.Failed = false;
            });
        }
        internal bool SetCreatedTicketBatch(IEnumerable<string> orderIds, string ticketId)
        {
            if (orderIds == null || string.IsNullOrWhiteSpace(ticketId)) return false;
            string[] ids = orderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (ids.Length == 0) return false;
            string normalizedTicketId = ticketId.Trim();
            lock (sync)
            {
                var items = state.Items.Where(item => ids.Contains(item.OrderId, StringComparer.Ordinal)).ToList();
                // Every ID must be queued, or the call returns false with no change.
                if (items.Count != ids.Length) return false;
                // The conflict check covers all items before any is changed, so the exception
                // leaves the whole batch untouched.
                if (items.Any(item => item.Print != null && item.Print.HasTicket && !string.Equals(item.Print.TicketId, normalizedTicketId, StringComparison.Ordinal))) throw new InvalidOperationException("A batch item already has a different created ticket ID.");
                foreach (DineInQueueItem item in items)
                {
                    if (item.Print == null) item.Print = new PrintRetryState();
                    item.Print.TicketId = normalizedTicketId;
                    item.Print.Failed = false;
                }
                SaveLocked();
                return true;
            }
        }
        /// <summary>
        /// This rewrites the sidecar once per ID, so each line is on disk before the next is added.
        /// Lines of orders no longer queued are dropped; the rest are deduplicated and capped at
        /// 1000, the oldest kept. The constructor rereads this file on restart.
        /// </summary>
        internal void RecordCreationUncertainDurably(IEnumerable<string> orderIds, string ticketId)
        {
            // The set of queued IDs is taken once under the lock. The sidecar rewrites below run
            // outside the lock.
            HashSet<string> queued; lock (sync) queued = new HashSet<string>(state.Items.Select(item => item.OrderId), StringComparer.Ordinal);
            foreach (string id in orderIds ?? Enumerable.Empty<string>()) SyncSafety.AtomicWriteLines(path + ".creation-uncertain", SyncSafety.ReadLines(path + ".creation-uncertain")
                .Where(line => queued.Contains((line ?? string.Empty).Split('|')[0].Trim())).Concat(new[] { (id ?? string.Empty).Trim() + "|" + (ticketId ?? string.Empty).Trim() }).Where(line => !string.IsNullOrWhiteSpace(line)).Distinct(StringComparer.Ordinal).Take(1000));
        }
        internal bool CompleteMergedBatch(IEnumerable<string> orderIds, string ticketId)
        {
            // Normal completion: every batch item must be Pending or Processing.
            return CompleteMergedTicketBatch(orderIds, ticketId, false);
        }
        internal bool ResolveExistingMergedBatch(IEnumerable<string> orderIds, string ticketId)
        {
            // Recovery completion: every batch item must be NeedsAttention, such as an item with a
            // ticket that Sanitize flagged after a restart.
            return CompleteMergedTicketBatch(orderIds, ticketId, true);
        }
        private bool CompleteMergedTicketBatch(IEnumerable<string> orderIds, string ticketId, bool requireNeedsAttention)
        {
            if (orderIds == null || string.IsNullOrWhiteSpace(ticketId)) return false;
            string[] ids = orderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (ids.Length == 0) return false;
            string normalizedTicketId = ticketId.Trim();
            lock (sync)
            {
                var batch = state.Items.Where(item => ids.Contains(item.OrderId, StringComparer.Ordinal)).ToList();
                // Collects every queued item that carries this ticket, not only the batch items.
                var printed = state.Items.Where(item => item.Print != null && item.Print.HasTicket && string.Equals(item.Print.TicketId, normalizedTicketId, StringComparison.Ordinal)).ToList();
                // For example, with IDs A and B on ticket 42, a queued item C that also carries 42
                // makes the printed count 3. The batch is refused, so a ticket is never completed
                // for only some of the orders sharing it.
                bool ready = batch.Count == ids.Length && printed.Count == ids.Length && batch.All(item => item.Print != null && item.Print.HasTicket && string.Equals(item.Print.TicketId, normalizedTicketId, StringComparison.Ordinal) && (requireNeedsAttention ? item.Status == DineInQueueStatus.NeedsAttention : (item.Status == DineInQueueStatus.Pending || item.Status == DineInQueueStatus.Processing)));
                if (!ready) return false;
                // Both state and the processed set are snapshotted because the loop changes both.
                // On failure both are restored and the exception is rethrown.
                DineInQueueState rollbackState = CloneState(state);
                HashSet<string> rollbackProcessed = new HashSet<string>(processedOrderIds, StringComparer.Ordinal);
                try
                {
                    foreach (DineInQueueItem item in batch)
                    {
                        item.Status = DineInQueueStatus.Completed;
                        item.FailureReason = "Dine-in merge completed with existing SambaPOS ticket " + normalizedTicketId + "; printing is tracked separately and paper is not confirmed.";
                        RememberProcessedLocked(item.OrderId);
                        // batch is a separate list, so removing from state.Items inside this loop
                        // is allowed.
                        state.Items.Remove(item);
                        state.History.Add(item);
                    }
                    TrimState();
                    SaveLocked();
                    return true;
                }
                catch
                {
                    state = rollbackState;
                    processedOrderIds = rollbackProcessed;
                    throw;
                }
            }
        }
        internal static string BackupPath(string path) { return path + ".backup"; }
        private DineInQueueGroup ToGroup(string key, List<DineInQueueItem> items)
        {
            // The table name comes from the first item with an assigned table, then from the first
            // item's requested table, and is otherwise empty.
            return new DineInQueueGroup { TableKey = key, TableName = items.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.AssignedTable))?.AssignedTable ?? items.FirstOrDefault()?.RequestedTable ?? string.Empty, FirstCreatedUtc = items.Min(i => i.CreatedUtc), LastCreatedUtc = items.Max(i => i.CreatedUtc), Items = items };
        }
        private bool UpdateItem(string orderId, Action<DineInQueueItem> update)
        {
            if (string.IsNullOrWhiteSpace(orderId) || update == null) return false;
            lock (sync)
            {
                // Exact ordinal match with no trimming, so callers must pass the trimmed ID that
                // Enqueue stored.
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => candidate.OrderId == orderId);
                if (item == null) return false;
                // Saves even when update changed nothing. If update throws, nothing is saved and
                // the exception propagates.
                update(item); SaveLocked(); return true;
            }
        }
        private bool UpdateAndMoveToHistory(string orderId, DineInQueueStatus status, string reason)
        {
            lock (sync)
            {
                DineInQueueItem item = state.Items.FirstOrDefault(candidate => candidate.OrderId == orderId); if (item == null) return false;
                // Shared by Cancel and MarkCompleted, and it checks neither ticket nor status. The
                // ID becomes processed before the item moves to history, and the save trims the
                // history cap.
                item.Status = status; item.FailureReason = reason ?? string.Empty; RememberProcessedLocked(item.OrderId); state.Items.Remove(item); state.History.Add(item); TrimState(); SaveLocked(); return true;
            }
        }
        private void TrimState()
        {
            // Items and history keep the newest by CreatedUtc. For example, a history with
            // MaxHistory plus 3 entries loses its 3 oldest. Processed IDs and aliases keep the
            // most recently added by list order, and the lookup set is rebuilt to match.
            if (state.Items.Count > DineInQueueState.MaxPending) state.Items = state.Items.OrderBy(item => item.CreatedUtc).Skip(state.Items.Count - DineInQueueState.MaxPending).ToList();
            if (state.History.Count > DineInQueueState.MaxHistory) state.History = state.History.OrderBy(item => item.CreatedUtc).Skip(state.History.Count - DineInQueueState.MaxHistory).ToList();
            if (state.ProcessedOrderIds.Count > DineInQueueState.MaxProcessedOrderIds) { state.ProcessedOrderIds = state.ProcessedOrderIds.Skip(state.ProcessedOrderIds.Count - DineInQueueState.MaxProcessedOrderIds).ToList(); processedOrderIds = new HashSet<string>(state.ProcessedOrderIds, StringComparer.Ordinal); }
            if (state.Aliases.Count > DineInQueueState.MaxAliases) state.Aliases = state.Aliases.Skip(state.Aliases.Count - DineInQueueState.MaxAliases).ToList();
        }
        /// <summary>
        /// Every write is trimmed first. Callers must already hold sync.
        /// </summary>
        private void SaveLocked() { TrimState(); DurableJson.Write(path, state); }
        /// <summary>
        /// Blank IDs and IDs already in the set are ignored, so the list holds no duplicates.
        /// </summary>
        private void RememberProcessedLocked(string orderId) { string id = (orderId ?? string.Empty).Trim(); if (id.Length == 0 || !processedOrderIds.Add(id)) return; state.ProcessedOrderIds.Add(id); }
        private DineInQueueState Load(string file)
        {
            DineInQueueState loaded;
            // Tries the main file, then the backup, then falls back to empty state. Sanitize runs
            // on whichever file succeeds.
            if (DurableJson.TryRead(file, out loaded)) return Sanitize(loaded);
            if (DurableJson.TryRead(BackupPath(file), out loaded)) { RecoveredFromCorruption = true; return Sanitize(loaded); }
            // With neither file present this is a fresh start and stays operational.
            RecoveredFromCorruption = File.Exists(file) || File.Exists(BackupPath(file)); if (RecoveredFromCorruption) IsOperational = false; return new DineInQueueState();
        }
        private static DineInQueueState Sanitize(DineInQueueState loaded)
        {
            DineInQueueState result = loaded ?? new DineInQueueState();
            result.Version = DineInQueueState.CurrentVersion;
            // Items without an ID are dropped, and duplicate IDs keep the copy with the latest
            // CreatedUtc.
            result.Items = (result.Items ?? new List<DineInQueueItem>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.OrderId)).GroupBy(item => item.OrderId, StringComparer.Ordinal).Select(group => group.OrderByDescending(item => item.CreatedUtc).First()).Select(item =>
            {
                if (item.Status == DineInQueueStatus.Processing)
                {
                    if (item.Print != null && item.Print.HasTicket)
                    {
                        // A paper copy cannot be confirmed after an abrupt stop, so the
                        // operator must verify before retry.
                        item.Print.Failed = true; item.Status = DineInQueueStatus.NeedsAttention; item.FailureReason = "Print queue stopped during restart. Verify paper output before manual reprint; the ticket already exists.";
                    }
                    else { item.Status = DineInQueueStatus.CreationUncertain; item.FailureReason = "Batch may have sent addTicket before restart; verify SambaPOS before recovery."; }
                }
                return item;
            }).OrderBy(item => item.CreatedUtc).Take(DineInQueueState.MaxPending).ToList();
            // History is loaded newest first and capped.
            result.History = (result.History ?? new List<DineInQueueItem>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.OrderId)).OrderByDescending(item => item.CreatedUtc).Take(DineInQueueState.MaxHistory).ToList();
            // History IDs are merged in so completed orders stay refused by Enqueue. IDs are
            // trimmed and deduplicated before the cap.
            result.ProcessedOrderIds = (result.ProcessedOrderIds ?? new List<string>()).Concat(result.History.Select(item => item.OrderId)).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.Ordinal).Take(DineInQueueState.MaxProcessedOrderIds).ToList();
            result.Aliases = (result.Aliases ?? new List<TableAlias>()).Where(alias => alias != null && !string.IsNullOrWhiteSpace(alias.Input) && !string.IsNullOrWhiteSpace(alias.Entity)).Take(DineInQueueState.MaxAliases).ToList();
            return result;
        }
        private static DineInQueueState CloneState(DineInQueueState original)
        {
            // New lists are built and items are copied through Clone. Snapshots and rollbacks use
            // this so later changes to live state do not reach the copy.
            return new DineInQueueState { Version = original.Version, Aliases = original.Aliases.Select(alias => new TableAlias { Input = alias.Input, Entity = alias.Entity }).ToList(), Items = original.Items.Select(item => item.Clone()).ToList(), History = original.History.Select(item => item.Clone()).ToList(), ProcessedOrderIds = original.ProcessedOrderIds.ToList() };
        }
    }
}
