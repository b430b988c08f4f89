/*
 * Runs receipt printing on one background STA thread that takes batches of printer destinations in
 * order, waits a fixed spacing before each copy, sends copies one at a time and passes one
 * aggregated result per destination to each batch's callback. Pending batches, the in-progress
 * flag and the status text are shared with callers through one lock. A separate store keeps
 * pending ticket IDs, failed or uncertain print records and incomplete batch IDs in a JSON file;
 * each change saves at once and undoes the in-memory change if the save throws. A command-line
 * test prints one test receipt by network or Windows route and writes the outcome and error text
 * to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SambaPOSExt
{
    // Single process-wide FIFO. Enqueue returns immediately; no POS click path
    // sleeps, waits for a spooler, or resends uncertain output. The configured
    // delay is enforced immediately before every submission, counted from the
    // end of the previous copy.
    internal sealed class PrintDispatchQueue
    {
        /// <summary>
        /// One unit of work: its destinations are printed in list order, then Completed is called
        /// once with one result per destination, in the same order.
        /// </summary>
        private sealed class Batch
        {
            internal List<PrintDispatchDestination> Destinations;
            internal Action<List<WindowsPrintResult>> Completed;
        }

        /// <summary>
        /// Guards pending, worker, stopping, active and status, and is also the monitor the worker
        /// waits on while the queue is empty.
        /// </summary>
        private readonly object gate = new object();
        private readonly Queue<Batch> pending = new Queue<Batch>();
        private readonly TimeSpan spacing;
        private readonly Action<Exception> onError;
        /// <summary>
        /// Created on the first accepted enqueue and never replaced; after a stop, stopping stays
        /// true, so every later enqueue returns false.
        /// </summary>
        private Thread worker;
        private bool stopping;
        /// <summary>
        /// True from dequeue until the batch's callback has returned, so OutstandingCount includes
        /// the batch being printed and TryStopWhenIdle refuses to stop during it.
        /// </summary>
        private bool active;
        /// <summary>
        /// Stays DateTime.MinValue until the first copy finishes; only the worker thread reads or
        /// writes it.
        /// </summary>
        private DateTime lastFinishedUtc;
        private string status = "Idle";

        internal string Status { get { lock (gate) return status; } }
        internal void SetStatus(string value) { lock (gate) status = value; }

        /// <summary>
        /// A zero spacing is allowed and makes the wait end at its first check.
        /// </summary>
        internal PrintDispatchQueue(TimeSpan spacing, Action<Exception> onError = null)
        {
            if (spacing < TimeSpan.Zero) throw new ArgumentOutOfRangeException("spacing");
            this.spacing = spacing;
            this.onError = onError;
        }

        internal int PendingCount { get { lock (gate) return pending.Count; } }
        /// <summary>
        /// For example, two waiting batches plus one being printed gives 3, while PendingCount
        /// gives 2.
        /// </summary>
        internal int OutstandingCount { get { lock (gate) return pending.Count + (active ? 1 : 0); } }

        internal bool EnqueueBatch(IEnumerable<PrintDispatchDestination> destinations,
            Action<List<WindowsPrintResult>> completed)
        {
            if (destinations == null) throw new ArgumentNullException("destinations");
            if (completed == null) throw new ArgumentNullException("completed");
            // Copies the sequence once, so the validation below and the later printing use the
            // same items.
            var list = new List<PrintDispatchDestination>(destinations);
            if (list.Count == 0) throw new ArgumentException("No printer destinations.", "destinations");
            foreach (var d in list)
            {
                // Every destination needs a send delegate and 1 to 20 copies; one bad entry
                // rejects the whole batch before anything is queued.
                if (d == null || d.SendOne == null || d.Copies < 1 || d.Copies > 20)
                    throw new ArgumentException("Invalid printer destination.", "destinations");
            }
            lock (gate)
            {
                // Returns false instead of throwing when the queue is stopping or already holds
                // 1000 waiting batches; the caller must handle the refusal.
                if (stopping || pending.Count >= 1000) return false;
                pending.Enqueue(new Batch { Destinations = list, Completed = completed });
                if (worker == null)
                {
                    // A background thread does not keep the process alive at exit.
                    worker = new Thread(Drain) { IsBackground = true, Name = "Receipt print queue" };
                    worker.SetApartmentState(ApartmentState.STA);
                    worker.Start();
                }
                // Wakes the worker if it is blocked in Monitor.Wait inside Drain.
                Monitor.PulseAll(gate);
                return true;
            }
        }

        /// <summary>
        /// Waiting batches are dropped without calling their callbacks. A copy already in SendOne
        /// finishes, and the worker exits at its next stop check.
        /// </summary>
        internal void Stop()
        {
            lock (gate)
            {
                stopping = true;
                pending.Clear();
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Stops only when nothing is waiting or being printed; otherwise returns false and changes
        /// nothing.
        /// </summary>
        internal bool TryStopWhenIdle()
        {
            lock (gate)
            {
                if (pending.Count > 0 || active) return false;
                stopping = true;
                Monitor.PulseAll(gate);
                return true;
            }
        }

        /// <summary>
        /// Returns true once the spacing has passed and false if a stop was requested meanwhile. It
        /// polls in sleeps of at most 100 ms, so a stop is noticed within about that long.
        /// </summary>
        private bool WaitBeforeSend()
        {
            // Before any copy has finished, the due time is a full spacing from now, so even the
            // first sheet waits; after that it counts from the end of the previous copy.
            var due = lastFinishedUtc == DateTime.MinValue
                ? DateTime.UtcNow.Add(spacing) : lastFinishedUtc.Add(spacing);
            while (true)
            {
                lock (gate) if (stopping) return false;
                var remaining = due - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) return true;
                // Shows remaining whole seconds rounded up; for example 2.3 s left is shown as 3s.
                SetStatus("Queue delay — " + Math.Ceiling(remaining.TotalSeconds).ToString()
                    + "s before next sheet");
                // The sleep is clamped to 1–100 ms; for example, 40 ms left sleeps 40 ms and 2.3 s
                // left sleeps 100 ms before the next check.
                Thread.Sleep((int)Math.Min(100, Math.Max(1, remaining.TotalMilliseconds)));
            }
        }

        /// <summary>
        /// Worker loop: waits for a batch, prints every destination copy by copy, then calls the
        /// batch's callback and clears the active flag.
        /// </summary>
        private void Drain()
        {
            while (true)
            {
                Batch item;
                lock (gate)
                {
                    while (!stopping && pending.Count == 0) Monitor.Wait(gate);
                    // Exits as soon as stopping is set.
                    if (stopping) return;
                    item = pending.Dequeue();
                    // Set under the same lock as the dequeue, so counts read by other threads
                    // never miss the batch between dequeue and printing.
                    active = true;
                }

                var results = new List<WindowsPrintResult>();
                foreach (var destination in item.Destinations)
                {
                    // Totals summed over all copies of this destination for its aggregated result.
                    int individuallySubmitted = 0, handleRetries = 0;
                    WindowsPrintResult last = null;
                    for (int copy = 0; copy < destination.Copies; copy++)
                    {
                        try
                        {
                            if (destination.Report != null)
                                destination.Report("Queue spacing up to " + spacing.TotalMilliseconds.ToString()
                                    + "ms before copy " + (copy + 1).ToString() + "/" + destination.Copies.ToString());
                            // Stop ends the worker here, without a result for this batch, and its
                            // Completed callback never runs; the batch no longer counts as active.
                            if (!WaitBeforeSend()) { lock (gate) { active = false; status = "Idle"; } return; }
                            SetStatus("Sending copy " + (copy + 1).ToString() + "/" + destination.Copies.ToString());
                            // Exactly one SendOne call per copy; a failed call is never repeated
                            // here.
                            last = destination.SendOne();
                            if (last == null)
                                throw new InvalidOperationException("Printer returned no result.");
                        }
                        catch (Exception ex)
                        {
                            // An exception or a null result becomes an Uncertain result holding
                            // the exception type and message, so one failing copy never ends the
                            // worker.
                            last = new WindowsPrintResult
                            {
                                Outcome = WindowsPrintOutcome.Uncertain,
                                Error = ex.GetType().Name + ": " + ex.Message
                            };
                        }
                        // Set after every attempt, failed ones included, so the next copy's
                        // spacing starts from here.
                        lastFinishedUtc = DateTime.UtcNow;
                        individuallySubmitted += last.CompletedCopies;
                        handleRetries += last.InvalidHandleRetries;
                        // Report is called inside its own try; an exception from it goes to
                        // onError and printing continues.
                        try
                        {
                            if (destination.Report != null)
                                destination.Report("Copy " + (copy + 1).ToString() + "/" + destination.Copies.ToString()
                                    + " final=" + last.Outcome.ToString() + "; submitted=" + last.CompletedCopies.ToString()
                                    + "; Windows invalid-handle retries=" + last.InvalidHandleRetries.ToString()
                                    + "; " + last.Error
                                    + (last.Outcome == WindowsPrintOutcome.Uncertain ? "; VERIFY PAPER BEFORE MANUAL REPRINT; no automatic resend" : ""));
                        }
                        catch (Exception ex) { if (onError != null) onError(ex); }
                        // The first copy that is not Success stops further copies for this
                        // destination; the remaining destinations are still tried.
                        if (last.Outcome != WindowsPrintOutcome.Success) break;
                    }
                    // If some copies were submitted but the last attempt failed, the destination
                    // is Uncertain. For example, 3 copies where copies 1 and 2 each submit one and
                    // copy 3 is rejected gives Uncertain with CompletedCopies 2. If nothing was
                    // submitted, the last outcome is kept.
                    results.Add(new WindowsPrintResult
                    {
                        Outcome = last == null ? WindowsPrintOutcome.Uncertain
                            : individuallySubmitted > 0 && last.Outcome != WindowsPrintOutcome.Success
                                ? WindowsPrintOutcome.Uncertain : last.Outcome,
                        Error = last == null ? "Print queue stopped before submission." : last.Error,
                        CompletedCopies = individuallySubmitted,
                        InvalidHandleRetries = handleRetries
                    });
                }
                // The callback runs on the worker thread. Its exception goes to onError, and
                // finally clears active and status whether or not it throws.
                try { item.Completed(results); }
                catch (Exception ex) { if (onError != null) onError(ex); }
                finally { lock (gate) { active = false; status = "Idle"; } }
            }
        }
    }

    /// <summary>
    /// Shape written by Save and read back by the store's constructor.
    /// </summary>
    internal sealed class PrintReviewState
    {
        public List<string> TicketIds { get; set; } = new List<string>();
        public List<PrintFailureRecord> Failures { get; set; } = new List<PrintFailureRecord>();
        public List<string> IncompleteBatches { get; set; } = new List<string>();
    }

    internal sealed class PrintFailureRecord
    {
        public string Id { get; set; }
        public string BatchId { get; set; }
        public string Scope { get; set; }
        public string TicketId { get; set; }
        public string[] OrderIds { get; set; }
        public string Table { get; set; }
        public string Destination { get; set; }
        public string Mode { get; set; }
        public string WindowsName { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public string OriginalPrintRoute { get; set; }
        public int TemplateKind { get; set; }
        public int Requested { get; set; }
        public int Submitted { get; set; }
        /// <summary>
        /// Clamped at zero, so Submitted above Requested never gives a negative remainder.
        /// </summary>
        public int Remaining { get { return Math.Max(0, Requested - Submitted); } }
        public string Reason { get; set; }
        public DateTime TimestampUtc { get; set; }
        public bool Uncertain { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same OrderIds array.
        /// </summary>
        internal PrintFailureRecord Copy() { return (PrintFailureRecord)MemberwiseClone(); }
        /// <summary>
        /// A negative completed count adds nothing, and Submitted is capped at Requested. For
        /// example, with Requested 3 and Submitted 1: completed 2 with success gives Submitted 3
        /// and "Submitted"; completed 1 leaves Remaining 1 and "Failed — needs review".
        /// </summary>
        internal void RecordSubmission(int completed, bool success, bool uncertain, string reason)
        {
            Submitted = Math.Min(Requested, Submitted + Math.Max(0, completed));
            Uncertain = uncertain; Reason = reason;
            Status = success && Remaining == 0 ? "Submitted" : "Failed — needs review";
            TimestampUtc = DateTime.UtcNow;
        }
    }

    internal sealed class PrintReviewStore
    {
        private readonly string path;
        private readonly List<string> ticketIds;
        private readonly List<PrintFailureRecord> failures;
        private readonly List<string> incompleteBatches;
        /// <summary>
        /// IDs of failure records now queued or sending; kept in memory only and never saved.
        /// </summary>
        private readonly HashSet<string> active = new HashSet<string>();
        /// <summary>
        /// False when a state file exists but neither the primary nor the backup could be read;
        /// most changes then throw, so unreadable files are not overwritten.
        /// </summary>
        internal bool IsOperational { get; private set; }

        internal bool CanCompleteBatch(string id) { return !incompleteBatches.Contains(id); }
        /// <summary>
        /// Empty or already-listed IDs are ignored; if the save throws, the ID is removed again and
        /// the exception is rethrown.
        /// </summary>
        internal void MarkBatchIncomplete(string id)
        {
            if (!IsOperational)
                throw new IOException("Print review state is unreadable.");
            if (string.IsNullOrEmpty(id) || incompleteBatches.Contains(id)) return;
            incompleteBatches.Add(id);
            try { Save(); }
            catch { incompleteBatches.Remove(id); throw; }
        }
        internal PrintFailureRecord[] Failures { get { return failures.ToArray(); } }
        internal bool IsActive(string id) { return active.Contains(id); }
        /// <summary>
        /// Returns false if the ID is already active, which lets callers refuse to start the same
        /// record twice.
        /// </summary>
        internal bool TryBegin(string id) { return active.Add(id); }
        internal void End(string id) { active.Remove(id); }

        internal static bool IsValidAffectedTicketId(string ticketId)
        {
            string normalized;
            return SyncSafety.TryNormalizePositiveIntegerId(ticketId, out normalized);
        }

        /// <summary>
        /// A popup needs both a new failed submission and a ticket ID that normalizes as a positive
        /// integer.
        /// </summary>
        internal static bool ShouldShowFailurePopup(bool newFailedSubmission, string ticketId)
        {
            return newFailedSubmission && IsValidAffectedTicketId(ticketId);
        }

        /// <summary>
        /// Replaces any record with the same Id and puts the new one at the end of the list. If the
        /// save fails, the old record is restored, also at the end of the list.
        /// </summary>
        internal void Put(PrintFailureRecord record)
        {
            if (!IsOperational)
                throw new IOException("Print review state is unreadable.");
            var old = failures.FirstOrDefault(item => item.Id == record.Id);
            if (old != null) failures.Remove(old);
            failures.Add(record);
            try { Save(); }
            catch { failures.Remove(record); if (old != null) failures.Add(old); throw; }
        }

        /// <summary>
        /// Refused while the record is queued or sending. The edit is made on a copy, so the stored
        /// record stays unchanged unless Put succeeds.
        /// </summary>
        internal void ChangePrinter(PrintFailureRecord record, string mode,
            string windowsName, string address, int port)
        {
            if (!IsOperational)
                throw new IOException("Print review state is unreadable.");
            if (record == null || IsActive(record.Id))
                throw new InvalidOperationException("This print is queued or sending.");
            var old = failures.FirstOrDefault(item => item.Id == record.Id);
            if (old == null)
                throw new InvalidOperationException("This failed print no longer exists.");
            var updated = old.Copy();
            // The original route is recorded only on the first change: "IP " plus address and port
            // for Network mode, otherwise "Windows " plus the printer name.
            if (string.IsNullOrEmpty(updated.OriginalPrintRoute))
                updated.OriginalPrintRoute = old.Mode == "Network"
                    ? "IP " + old.Address + ":" + old.Port
                    : "Windows " + old.WindowsName;
            updated.Mode = mode; updated.WindowsName = windowsName;
            updated.Address = address; updated.Port = port;
            Put(updated);
        }

        /// <summary>
        /// Adds one uncertain review record per ticket; it does nothing if the ticket already has a
        /// Dine-in or Review record. Ticket IDs are compared ordinally.
        /// </summary>
        internal void EnsureLegacyDineInReview(string ticketId, string[] orderIds, string table)
        {
            if (!IsOperational)
                throw new IOException("Print review state is unreadable.");
            if (!IsValidAffectedTicketId(ticketId))
                throw new InvalidOperationException("A valid existing SambaPOS ticket ID is required.");
            if (failures.Any(record => string.Equals(record.TicketId, ticketId, StringComparison.Ordinal)
                && record.Scope == "Dine-in"))
                return;
            if (failures.Any(record => string.Equals(record.TicketId, ticketId, StringComparison.Ordinal)
                && record.Scope == "Review"))
                return;
            Put(new PrintFailureRecord
            {
                Id = "legacy-dinein-" + ticketId,
                Scope = "Review", TicketId = ticketId, OrderIds = orderIds,
                Table = table, Destination = "Legacy Dine-in print state — destination unknown",
                Reason = "Existing SambaPOS ticket retained. Legacy print destination/copy outcome is unknown; verify the ticket and printer separately. No automatic reprint.",
                TimestampUtc = DateTime.UtcNow, Uncertain = true,
                Status = "Manual verification required"
            });
        }

        /// <summary>
        /// An unknown ID is a no-op. A record that is queued or sending cannot be deleted.
        /// </summary>
        internal void Delete(string id)
        {
            if (!IsOperational)
                throw new IOException("Print review state is unreadable.");
            if (IsActive(id))
                throw new InvalidOperationException("This print is still queued or sending.");
            var old = failures.FirstOrDefault(item => item.Id == id);
            if (old == null) return;
            failures.Remove(old);
            try { Save(); }
            catch { failures.Add(old); throw; }
        }

        /// <summary>
        /// Reads the primary file, then the backup. The store is operational if either was read, or
        /// if neither file exists (a fresh start).
        /// </summary>
        internal PrintReviewStore(string path)
        {
            this.path = path;
            PrintReviewState state;
            bool recovered = DurableJson.TryRead(path, out state)
                || DurableJson.TryRead(DineInQueueStore.BackupPath(path), out state);
            IsOperational = recovered || (!File.Exists(path)
                && !File.Exists(DineInQueueStore.BackupPath(path)));
            // Loaded ticket IDs lose blank entries and ordinal duplicates; failure records without
            // an Id are dropped.
            ticketIds = recovered && state.TicketIds != null
                ? state.TicketIds.Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal).ToList() : new List<string>();
            failures = recovered && state.Failures != null
                ? state.Failures.Where(item => item != null && !string.IsNullOrEmpty(item.Id)).ToList() : new List<PrintFailureRecord>();
            incompleteBatches = recovered && state.IncompleteBatches != null
                ? state.IncompleteBatches : new List<string>();
            // Records left Queued or Sending by a previous run are marked interrupted and
            // uncertain, never replayed. The change is in memory until the next save.
            foreach (var record in failures)
                if (record.Status == "Queued" || record.Status == "Sending")
                {
                    record.Status = "Interrupted — verify output";
                    record.Uncertain = true;
                    record.Reason = "Application closed before final submission was recorded. No automatic replay.";
                }
        }

        internal string[] PendingTicketIds { get { return ticketIds.ToArray(); } }

        /// <summary>
        /// Returns false for an ID already pending (ordinal match) and true once the new ID is
        /// saved.
        /// </summary>
        internal bool MarkPending(string ticketId)
        {
            if (!IsOperational)
                throw new IOException("Print review state is unreadable.");
            if (string.IsNullOrWhiteSpace(ticketId))
                throw new ArgumentException("A ticket ID is required.", "ticketId");
            if (ticketIds.Contains(ticketId, StringComparer.Ordinal))
                return false;
            ticketIds.Add(ticketId);
            try { Save(); }
            catch { ticketIds.Remove(ticketId); throw; }
            return true;
        }

        /// <summary>
        /// An ID that is not pending is ignored; if the save throws, the ID is added back.
        /// </summary>
        internal void MarkPrinted(string ticketId)
        {
            if (!ticketIds.Remove(ticketId)) return;
            try { Save(); }
            catch { ticketIds.Add(ticketId); throw; }
        }

        internal void ClearReviewed()
        {
            // Never overwrite a backup-protected queue after a power loss or a
            // corrupt primary file.
            if (!IsOperational)
                throw new IOException("Print review state is unreadable.");
            var old = PendingTicketIds;
            ticketIds.Clear();
            try { Save(); }
            catch { ticketIds.AddRange(old); throw; }
        }

        /// <summary>
        /// Writes copies of all three lists, so later in-memory changes do not alter the written
        /// snapshot.
        /// </summary>
        private void Save()
        {
            DurableJson.Write(path, new PrintReviewState
            {
                TicketIds = PendingTicketIds.ToList(),
                Failures = failures.ToList(),
                IncompleteBatches = incompleteBatches.ToList()
            });
        }
    }

    /// <summary>
    /// Argument layout: args[1] is the output file, args[2] the mode, args[3] the printer name or
    /// address, args[4] the port and args[5] optional leading blank lines; args[0] is not read.
    /// </summary>
    internal static class PrinterTestCommand
    {
        internal static void Run(string[] args)
        {
            // Any other argument count returns without writing an output file.
            if (args.Length != 5 && args.Length != 6) return;
            var output = args[1]; WindowsPrintResult result;
            try
            {
                var model = MergePrintSettingsForm.TestReceipt();
                if (args.Length == 6)
                {
                    int blanks;
                    // A blank-line count outside 0–20, or one that is not a number, writes a
                    // ConfigurationRejected result and stops before printing.
                    if (!int.TryParse(args[5], out blanks) || blanks < 0 || blanks > 20)
                    {
                        result = new WindowsPrintResult { Outcome = WindowsPrintOutcome.ConfigurationRejected,
                            Error = "Blank lines must be between 0 and 20." };
                        System.IO.File.WriteAllText(output, result.Outcome + "\n" + result.Error,
                            new System.Text.UTF8Encoding(false));
                        return;
                    }
                    model.LeadingBlankLinesOverride = blanks;
                }
                int port;
                // Network mode needs a numeric port. Windows mode ignores args[4]. Any other mode,
                // or a non-numeric network port, is rejected. Mode names are matched
                // case-sensitively.
                if (string.Equals(args[2], "Network", StringComparison.Ordinal)
                    && int.TryParse(args[4], out port))
                    result = NetworkEscPosPrinter.Print(model, args[3], port, 1, ThermalTemplateKind.Receipt, null);
                else if (string.Equals(args[2], "Windows", StringComparison.Ordinal))
                    result = WindowsPrintRenderer.Print(model,
                        new[] { new WindowsPrinterCopy(args[3], 1, ThermalTemplateKind.Receipt) }, false, null);
                else result = new WindowsPrintResult { Outcome = WindowsPrintOutcome.ConfigurationRejected,
                    Error = "Invalid test-printer mode or port." };
            }
            catch (Exception ex)
            {
                // Any exception while building or printing is written out as Uncertain with the
                // exception type and message.
                result = new WindowsPrintResult { Outcome = WindowsPrintOutcome.Uncertain,
                    Error = ex.GetType().Name + ": " + ex.Message };
            }
            // The file holds the outcome name, a newline and the error text; a failure to write it
            // is swallowed.
            try { System.IO.File.WriteAllText(output,
                result.Outcome + "\n" + (result.Error ?? string.Empty), new System.Text.UTF8Encoding(false)); }
            catch (Exception) { }
        }
    }
}
