// TEMPORARY build skeleton (signatures only) for the storage and log types; replaced by the real files.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace SambaPOSExt
{
    static class DurableJson
    {
        internal static void Write<T>(string path, T value) { throw new NotImplementedException(); }
        internal static bool TryRead<T>(string path, out T value) { throw new NotImplementedException(); }
    }
    sealed class DailyOrderArchive
    {
        internal DailyOrderArchive(string path) { }
        internal List<OrderClass> Today(DateTime now) { throw new NotImplementedException(); }
        internal bool Archive(List<OrderClass> orders, DateTime now, out string failure) { throw new NotImplementedException(); }
    }
    sealed class DailyPrintReport
    {
        internal DailyPrintReport(string folder, Func<DateTime> clock) { }
        internal void Maintain() { throw new NotImplementedException(); }
        internal string Read() { throw new NotImplementedException(); }
        internal void Write(string id, string scope, string ticketId, string[] orderIds, string mode, string destination, string message) { throw new NotImplementedException(); }
        internal static void MaintainBoundedLog(string path, DateTime now) { throw new NotImplementedException(); }
        internal static void DeleteOldError(string path, DateTime now) { throw new NotImplementedException(); }
    }
    static class RuntimeErrorLogger { internal static void Write(string context, Exception error) { throw new NotImplementedException(); } }
    static class UiStyle { internal static void Apply(Form form) { throw new NotImplementedException(); } }
}
