// TEMPORARY build skeleton (signatures only) for SyncSafety; replaced by the real file.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
namespace SambaPOSExt
{
    static class SyncSafety
    {
        internal static string EscapeGraphQlString(string value) { throw new NotImplementedException(); }
        internal static bool IsNeedsAttention(string stateFile, string orderId) { throw new NotImplementedException(); }
        internal static string NeedsAttentionCategory(string stateFile, string orderId) { throw new NotImplementedException(); }
        internal static bool ClearNeedsAttention(string stateFile, string orderId) { throw new NotImplementedException(); }
        internal static void MarkNeedsAttention(string pendingFile, string stateFile, string orderId, string category) { throw new NotImplementedException(); }
        internal static bool RecordAttempt(string pendingFile, string stateFile, string orderId) { throw new NotImplementedException(); }
        internal static bool TryMarkProcessed(string historyFile, string pendingFile, string orderId) { throw new NotImplementedException(); }
        internal static bool TryNormalizePositiveIntegerId(string value, out string normalized) { throw new NotImplementedException(); }
        internal static bool TryGetNonEmptyScalarId(JToken value, out string id) { throw new NotImplementedException(); }
        internal static string TicketId(JToken data) { throw new NotImplementedException(); }
        internal static bool HasId(JToken data) { throw new NotImplementedException(); }
        internal static string OrderReference(string orderId) { throw new NotImplementedException(); }
        internal static string ResolveProductName(JToken products, string onlineName, string menuName, out bool exact, out bool manual) { throw new NotImplementedException(); }
        internal static void RememberProductName(JToken products, string productName, string menuName) { throw new NotImplementedException(); }
        internal static bool TryResolveSavedProductMapping(JToken products, string onlineName, out string productName) { throw new NotImplementedException(); }
        internal static bool TryConfirmExistingProductFromResolver(string errorMessage, string productName, out string existingName) { throw new NotImplementedException(); }
        internal static bool RememberProductMapping(string onlineName, string productName) { throw new NotImplementedException(); }
        internal static bool RemoveProductMapping(string onlineName) { throw new NotImplementedException(); }
        internal static Dictionary<string, string> ProductMappingsForDiagnostics() { throw new NotImplementedException(); }
        internal static string NormalizeForComparison(string value) { throw new NotImplementedException(); }
        internal static bool TryAcquireLock(string path, string purpose, out string token) { throw new NotImplementedException(); }
        internal static void ReleaseLock(string path, string token) { throw new NotImplementedException(); }
        internal static bool ClearStaleLock(string path, DateTime now) { throw new NotImplementedException(); }
        internal static List<string> ReadLines(string path) { throw new NotImplementedException(); }
        internal static void AtomicWriteLines(string path, IEnumerable<string> lines) { throw new NotImplementedException(); }
        internal static bool IsInflightMarker(string path, string orderId) { throw new NotImplementedException(); }
        internal static bool RecordInflightMarker(string path, string orderId) { throw new NotImplementedException(); }
        internal static bool ClearInflightMarker(string path, string orderId) { throw new NotImplementedException(); }
        internal static bool IsKnownTicketHold(string path, string orderId) { throw new NotImplementedException(); }
        internal static void RecordKnownTicketHold(string path, string orderId, string ticketId) { throw new NotImplementedException(); }
        internal static bool IsClosedWorkPeriodRejection(string errorMessage) { throw new NotImplementedException(); }
        internal static bool HasValidMergeOrder(JArray orders) { throw new NotImplementedException(); }
        internal static string BuildTerminalTicketCommand(string ticketId, string terminalId, string state) { throw new NotImplementedException(); }
        internal static string DineInCalculations(bool stripFees, decimal tip, decimal fees) { throw new NotImplementedException(); }
    }
}
