using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SambaPOSExt
{
    /// <summary>
    /// One archived order tagged with its local date string.
    /// </summary>
    internal sealed class DailyOrderArchiveEntry
    {
        public string OrderId { get; set; }
        public string LocalDate { get; set; }
        public JObject Payload { get; set; }
    }

    /// <summary>
    /// The Version field lets readers tell archive formats apart.
    /// </summary>
    internal sealed class DailyOrderArchiveFile
    {
        public int Version { get; set; }
        public List<DailyOrderArchiveEntry> Orders { get; set; }
    }

    /// <summary>
    /// Today's downloaded orders, kept in daily-orders.json for the reprint picker. Entries of
    /// earlier local days are dropped on the next archive, so the file holds one day only.
    /// </summary>
    internal sealed class DailyOrderArchive
    {
        private const int CurrentVersion = 1;
        private readonly string path;

        internal DailyOrderArchive(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Adds the downloaded orders under today's local date; an order seen again replaces its
        /// entry. A null list (nothing downloaded) changes nothing and succeeds.
        /// </summary>
        internal bool Archive(List<OrderClass> orders, DateTime now, out string failure)
        {
            failure = null;
            if (orders == null) return true;
            try
            {
                string today = DateKey(now);
                var entries = ReadToday(today);
                foreach (OrderClass order in orders)
                {
                    if (order == null || string.IsNullOrWhiteSpace(order._id)) continue;
                    string id = order._id.Trim();
                    entries.RemoveAll(entry => string.Equals(entry.OrderId, id, StringComparison.Ordinal));
                    entries.Add(new DailyOrderArchiveEntry { OrderId = id, LocalDate = today, Payload = JObject.FromObject(order) });
                }
                DurableJson.Write(path, new DailyOrderArchiveFile { Version = CurrentVersion, Orders = entries });
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The orders archived on now's local date, in archive order. Never throws: an unreadable
        /// archive or entry gives fewer orders.
        /// </summary>
        internal List<OrderClass> Today(DateTime now)
        {
            var orders = new List<OrderClass>();
            try
            {
                foreach (DailyOrderArchiveEntry entry in ReadToday(DateKey(now)))
                {
                    try { if (entry.Payload != null) orders.Add(entry.Payload.ToObject<OrderClass>()); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return orders;
        }

        private List<DailyOrderArchiveEntry> ReadToday(string today)
        {
            DailyOrderArchiveFile file;
            if (!DurableJson.TryRead(path, out file) || file.Orders == null) return new List<DailyOrderArchiveEntry>();
            return file.Orders.Where(entry => entry != null && entry.LocalDate == today && !string.IsNullOrWhiteSpace(entry.OrderId)).ToList();
        }

        private static string DateKey(DateTime now)
        {
            return now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
