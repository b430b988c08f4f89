// TEMPORARY build skeleton (signatures only) for the order and print windows; replaced by the real files.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace SambaPOSExt
{
    enum ReprintDestination { Receipt, Kitchen, Both }
    sealed class ReprintForm : Form
    {
        internal ReprintForm(List<OrderClass> orders) { }
        internal OrderClass SelectedOrder { get; private set; }
        internal ReprintDestination SelectedDestination { get; private set; }
        internal int SelectedCopies { get; private set; }
    }
    sealed class PendingTablesForm : Form
    {
        internal PendingTablesForm(DineInQueueStore store, Action refresh, Func<string, bool> hold, Func<string, bool> cancel, Func<string, bool> processNow,
            Action<string, string> assignTable, Func<string, int, string, int> editFood, Func<List<string>> productNames, Func<int> batchWindowSeconds,
            Action<IWin32Window> exportDiagnostics, Func<string, bool> markExistingMerged) { }
    }
    sealed class OnlineProductMappingForm : Form
    {
        internal OnlineProductMappingForm(OrderClass order, List<string> productNames) { }
        internal Dictionary<string, string> Mappings { get; private set; }
    }
    sealed class SavedProductMappingsForm : Form
    {
        internal SavedProductMappingsForm(Func<IReadOnlyDictionary<string, string>> loadMappings, Func<string, bool> removeMapping) { }
    }
    static class DiagnosticsExporter
    {
        internal static string Export(string zipPath, string uiLog, string storedErrors, DineInQueueState state, List<string> productNames, bool productQuerySucceeded,
            DateTime? productQueryUtc, IEnumerable<string> sensitiveValues, string printReport) { throw new NotImplementedException(); }
    }
    public partial class FormMain
    {
        private bool QueueReviewedPrint(string scope, string ticketId, string[] orderIds, string table, ThermalReceiptModel model, List<PrintTarget> destinations, bool retryInvalidHandle, Action<List<WindowsPrintResult>> completed) { throw new NotImplementedException(); }
        private void OpenFailedPrints() { throw new NotImplementedException(); }
        private void RecordReviewNotice(string reference, string details, string affectedTicketId) { throw new NotImplementedException(); }
        private void RetryFailedOrders(bool closedPeriodOnly) { throw new NotImplementedException(); }
    }
}
