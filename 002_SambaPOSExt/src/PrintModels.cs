using System;
using System.Collections.Generic;

namespace SambaPOSExt
{
    /// <summary>
    /// Which template a slip prints with. The values follow the template editor's list, so Receipt
    /// is 0 and Kitchen is 1. Printer 1's jobs name Service, which is the same slip as Receipt.
    /// </summary>
    public enum ThermalTemplateKind
    {
        Receipt = 0,
        Kitchen = 1,
        ProductionLabel = 2,
        Service = Receipt
    }

    /// <summary>
    /// What one slip shows, whatever printer or template renders it.
    /// </summary>
    public sealed class ThermalReceiptModel
    {
        public string Header { get; set; }
        public string OrderType { get; set; }
        public string Table { get; set; }
        public string TimeText { get; set; }
        public string TableOrTime { get; set; }
        public string DateTimeText { get; set; }
        public string OrderNumber { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerAddress { get; set; }
        public string OverallNote { get; set; }
        /// <summary>
        /// Set by a test print to use its own blank lines instead of the saved setting.
        /// </summary>
        public int? LeadingBlankLinesOverride { get; set; }
        public List<ThermalReceiptLine> Lines { get; } = new List<ThermalReceiptLine>();
    }

    /// <summary>
    /// One dish on a slip.
    /// </summary>
    public sealed class ThermalReceiptLine
    {
        public string Quantity { get; set; }
        public string Name { get; set; }
        public string Options { get; set; }
        public string Notes { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// How a print ended. A good print is one value under three names: the printers return
    /// Printed, the print queue reads Success and a network printer's text reads Submitted.
    /// </summary>
    public enum WindowsPrintOutcome
    {
        Success = 0,
        Printed = Success,
        Submitted = Success,
        Uncertain,
        NotDelivered,
        BlockedBeforeCompletedCopy,
        ConfigurationRejected
    }

    public sealed class WindowsPrintResult
    {
        public WindowsPrintOutcome Outcome { get; set; }
        public string Error { get; set; }
        public int CompletedCopies { get; set; }
        public int InvalidHandleRetries { get; set; }
    }

    /// <summary>
    /// One Windows printer, how many copies it prints and with which template.
    /// </summary>
    public sealed class WindowsPrinterCopy
    {
        public WindowsPrinterCopy(string printerName, int copies, ThermalTemplateKind templateKind)
        {
            PrinterName = printerName;
            Copies = copies;
            TemplateKind = templateKind;
        }

        public string PrinterName { get; }
        public int Copies { get; }
        public ThermalTemplateKind TemplateKind { get; }
    }

    /// <summary>
    /// One destination of a print batch: SendOne sends exactly one copy and the queue calls it
    /// Copies times; Report, when set, receives progress text.
    /// </summary>
    internal sealed class PrintDispatchDestination
    {
        public int Copies { get; set; }
        public Func<WindowsPrintResult> SendOne { get; set; }
        public Action<string> Report { get; set; }
    }
}
