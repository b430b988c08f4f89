using System;
using System.Collections.Generic;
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
}
