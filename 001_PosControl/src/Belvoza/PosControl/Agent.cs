/*
 * Runs a device agent that keeps a signed lease current through periodic check-ins and closes new
 * launches of one watched executable while the lease decision denies use. Run waits for saved
 * configuration and loads the journal, then loops. Each pass takes the decision, posts a check-in,
 * verifies and stores the returned lease, compares the new decision, saves the journal and uploads
 * queued enforcement reports. A WMI process-start watcher calls OnStart on its own thread, which
 * is why lease and decision state are handled under gate and the report queue under its own lock.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belvoza.PosControl;

sealed class Agent
{
    /// <summary>
    /// Stays null until config.bin can be read; Run waits for it before doing anything else.
    /// </summary>
    Configuration? config;
    Journal journal = new();
    /// <summary>
    /// emergency is a second verified lease kept in the journal; it is dropped once a checked-in
    /// lease has a higher version.
    /// </summary>
    Lease? lease, emergency;
    /// <summary>
    /// Sent with each check-in; set by watcher setup and by the outcome of the last check-in.
    /// </summary>
    string health = "unenrolled";
    readonly object gate = new();
    /// <summary>
    /// UTC time the decision last went from allow to deny, or agent start. OnStart leaves alone any
    /// process started before it, so launches already open when access was lost keep running.
    /// </summary>
    DateTime denySince;
    /// <summary>
    /// Enforcement reports waiting for upload; Record caps the queue at 100 and Run drains at most
    /// three per cycle.
    /// </summary>
    readonly Queue<object> events = new();
    ManagementEventWatcher? watcher;
    /// <summary>
    /// Set when the saved journal cannot be loaded; it is fed to Policy.Decide like a rejected
    /// authentication until a check-in succeeds.
    /// </summary>
    bool failedCache;
    /// <summary>
    /// Set from the watcher's Stopped event on another thread; the loop disposes and rebuilds the
    /// watcher on its next pass.
    /// </summary>
    volatile bool watcherStopped;

    long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    Decision Current() => Policy.Decide(lease, Now, journal.ObservedUtc, journal.AuthenticationRejected || failedCache, emergency);

    /// <summary>
    /// The stored lease is verified with the recorded highest version and no nonce. The emergency
    /// lease gets 0 there instead, so it is not held to that version. Exceptions reach Run, which
    /// marks the cache invalid.
    /// </summary>
    void Load()
    {
        journal = Storage.Read<Journal>("journal.bin") ?? new Journal();
        if (journal.Package is not null)
            lease = Policy.Verify(journal.Package, config!.PublicKey, config.ShopId, config.DeviceId, journal.HighestVersion, Now, null, false);
        if (journal.Emergency is not null)
            emergency = Policy.Verify(journal.Emergency, config!.PublicKey, config.ShopId, config.DeviceId, 0, Now, null, false);
    }

    internal async Task Run(CancellationToken stop)
    {
        Storage.Protect();
        try
        {
            // Retries every 30 seconds; if stop is requested first, config stays null and Run
            // returns.
            while (!stop.IsCancellationRequested && (config = Storage.Read<Configuration>("config.bin")) is null)
                await Task.Delay(30000, stop);
            if (config is null) return;
            // A broken journal does not stop the agent: failedCache counts as a rejection in the
            // decision, and health reports cache_invalid.
            try { Load(); } catch { failedCache = true; health = "cache_invalid"; }
            using var http = DeviceApi.Create();
            int failures = 0;
            // If the decision is deny from the start, only launches after agent start are closed.
            denySince = DateTime.UtcNow;
            StartWatcher();
            while (!stop.IsCancellationRequested)
            {
                // Taken before the check-in so that afterwards an allow-to-deny change and any
                // change of reason can be detected.
                Decision previous = Current();
                try
                {
                    // A new nonce each cycle; the same value is sent in the body and passed to
                    // Policy.Verify with the returned lease.
                    var nonce = Guid.NewGuid().ToString();
                    var p = await DeviceApi.Post(http, config.Origin, "check-in",
                        new { deviceId = config.DeviceId, nonce, health, deny = previous.Reason }, config.DeviceToken, stop);
                    var s = p.GetProperty("lease").Deserialize<SignedLease>(Policy.Json) ?? throw new InvalidDataException();
                    // Any CryptographicException or InvalidDataException from here lands in the
                    // catches below and leaves the current lease in place.
                    var v = Policy.Verify(s, config.PublicKey, config.ShopId, config.DeviceId, journal.HighestVersion, Now, nonce, true);
                    // Everything OnStart reads is updated together under gate.
                    lock (gate)
                    {
                        lease = v;
                        journal.Package = s;
                        journal.HighestVersion = v.Version;
                        journal.AuthenticationRejected = false;
                        failedCache = false;
                        failures = 0;
                        // Example: with emergency version 7, a checked-in lease of version 8 drops
                        // it from memory and journal; a version of 7 or lower keeps it.
                        if (emergency is not null && v.Version > emergency.Version) { emergency = null; journal.Emergency = null; }
                    }
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                catch (AuthenticationRejectedException) { journal.AuthenticationRejected = true; health = "credential_rejected"; failures++; }
                catch (CryptographicException) { journal.AuthenticationRejected = true; health = "signature_invalid"; failures++; }
                catch (InvalidDataException) { journal.AuthenticationRejected = true; health = "lease_invalid"; failures++; }
                catch { health = watcher is null ? "watcher_unavailable" : "offline"; failures++; }
                // Credential, signature and lease errors set AuthenticationRejected, which feeds
                // the decision; other errors only change health. Every failure raises failures,
                // lengthening the delay below.
                lock (gate)
                {
                    Decision current = Current();
                    if (previous.Allow && !current.Allow) denySince = DateTime.UtcNow;
                    if (current.Reason != previous.Reason) Storage.Log(new { at = DateTimeOffset.UtcNow, ev = "status_changed", from = previous.Reason, to = current.Reason });
                    // Only moves forward: if the clock is set back, the stored value stays at the
                    // latest time seen.
                    journal.ObservedUtc = Math.Max(journal.ObservedUtc, Now);
                    Storage.Save("journal.bin", journal);
                }
                if (watcherStopped) { watcher?.Dispose(); watcher = null; watcherStopped = false; }
                if (watcher is null) StartWatcher();
                // Queued reports are uploaded only after a successful check-in.
                if (failures == 0)
                {
                    health = watcher is null ? "watcher_unavailable" : "watcher_ready";
                    for (int i = 0; i < 3; i++)
                    {
                        object? item;
                        // Peek first and dequeue only after the post succeeds, so a failed post
                        // keeps the report at the head for the next cycle.
                        lock (events) item = events.Count == 0 ? null : events.Peek();
                        if (item is null) break;
                        try { await DeviceApi.Post(http, config.Origin, "event", new { deviceId = config.DeviceId, nonce = Guid.NewGuid().ToString(), report = item }, config.DeviceToken, stop); lock (events) events.Dequeue(); }
                        catch { break; }
                    }
                }
                // Backoff: failures 0 gives 30 s, 1 gives 60 s, 3 gives 240 s; at 5 the raw 960 s
                // is capped at 900 s, and higher counts stay there.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(900, 30 * Math.Pow(2, Math.Min(failures, 5)))), stop);
            }
        }
        finally { if (watcher is not null) { try { watcher.Stop(); } catch { } watcher.Dispose(); } }
    }

    /// <summary>
    /// Any failure leaves watcher null with health watcher_unavailable; Run retries on every pass.
    /// </summary>
    void StartWatcher()
    {
        try
        {
            watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace WHERE ProcessName = 'Samba.Presentation.exe'"));
            watcher.EventArrived += OnStart;
            // Runs on a WMI thread, so it only sets flags; disposal happens on the loop.
            watcher.Stopped += (_, _) => { watcherStopped = true; health = "watcher_unavailable"; };
            watcher.Start();
            health = "watcher_ready";
        }
        catch { watcher?.Dispose(); watcher = null; health = "watcher_unavailable"; }
    }

    /// <summary>
    /// Called on the watcher thread for each start of the watched name. It returns early when use
    /// is allowed, when the process predates the cutoff, when its path has no binding, or when its
    /// hash differs. Otherwise it closes the process and notifies its session. Any exception is
    /// logged by type name only.
    /// </summary>
    void OnStart(object sender, EventArrivedEventArgs args)
    {
        try
        {
            Decision current;
            DateTime after;
            lock (gate) { current = Current(); after = denySince; if (current.Allow) return; }
            int pid = Convert.ToInt32(args.NewEvent["ProcessID"]);
            using var process = Process.GetProcessById(pid);
            _ = process.SafeHandle;
            // Offline grace: when the lease is still active and not rejected but its offline
            // window has passed, the cutoff becomes the later of denySince and OfflineUntil.
            // Example: denySince 10:00 and OfflineUntil 10:30 spare launches before 10:30.
            if (current.Reason == "cannot_verify" && lease?.Status == "active" && !journal.AuthenticationRejected && lease.OfflineUntil < Now)
                after = new[] { after, DateTimeOffset.FromUnixTimeSeconds(lease.OfflineUntil).UtcDateTime }.Max();
            if (process.StartTime.ToUniversalTime() < after) return;
            // The resolved final path is matched case-insensitively against configured binding
            // paths.
            string path = Native.Canonical(process.MainModule?.FileName ?? throw new InvalidDataException());
            var binding = config!.Bindings.FirstOrDefault(b => string.Equals(b.Path, path, StringComparison.OrdinalIgnoreCase));
            if (binding is null) return;
            using (var file = File.OpenRead(path))
            {
                // Hashes the file on disk as lowercase hex; on a mismatch the launch is recorded
                // but left running.
                if (Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant() != binding.Sha256)
                {
                    Record(pid, path, "identity_changed_not_terminated");
                    return;
                }
            }
            // Rechecked after hashing, because a check-in may have restored access meanwhile.
            lock (gate) { current = Current(); if (current.Allow) return; }
            int session = process.SessionId;
            // Kill(false) closes only this process, not its children; the 2 s wait decides the
            // recorded result.
            process.Kill(false);
            bool exited = process.WaitForExit(2000);
            Record(pid, path, exited ? "new_launch_closed_" + current.Reason : "close_unconfirmed");
            Native.Notify(session, current.Reason, lease?.Contact ?? "");
        }
        catch (Exception ex) { try { Storage.Log(new { at = DateTimeOffset.UtcNow, ev = "enforcement_failed", error = ex.GetType().Name }); } catch { } }
    }

    /// <summary>
    /// Logs every result; once 100 reports are queued, new ones are logged but not queued.
    /// </summary>
    void Record(int pid, string path, string result)
    {
        var entry = new { pid, path, result, at = DateTimeOffset.UtcNow.ToString("O") };
        Storage.Log(entry);
        lock (events) if (events.Count < 100) events.Enqueue(entry);
    }
}

/// <summary>
/// Thrown by Post on 401 or 403; Run maps it to credential_rejected.
/// </summary>
sealed class AuthenticationRejectedException : Exception;

static class DeviceApi
{
    /// <summary>
    /// With redirects off, a 3xx reply fails EnsureSuccessStatusCode in Post; the 20 s timeout is
    /// also Post's limit for the whole call.
    /// </summary>
    internal static HttpClient Create() => new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Accepts only an absolute https URI with no user info, query, fragment or path beyond the
    /// root, and returns scheme, host and port. A trailing slash passes; any further path segment
    /// throws.
    /// </summary>
    internal static string Origin(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var u) || u.Scheme != "https" || u.UserInfo != "" || u.AbsolutePath != "/" || u.Query != "" || u.Fragment != "")
            throw new InvalidDataException("Use the HTTPS website origin only.");
        return u.GetLeftPart(UriPartial.Authority);
    }

    internal static async Task<JsonElement> Post(HttpClient http, string origin, string path, object body, string? token, CancellationToken stop = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Origin(origin) + "/api/pos-control/" + path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent(JsonSerializer.Serialize(body, Policy.Json), Encoding.UTF8, "application/json");
        // With the headers read first the client's timeout ends at the headers, so the whole call,
        // body included, is held to it here.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(http.Timeout);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) throw new AuthenticationRejectedException();
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var bounded = new MemoryStream();
        var buf = new byte[8192];
        while (true)
        {
            int n = await stream.ReadAsync(buf, timeout.Token);
            if (n == 0) break;
            // 131072 bytes (128 KiB), checked before each write so the buffer never exceeds it.
            if (bounded.Length + n > 131072) throw new InvalidDataException("Response too large.");
            bounded.Write(buf, 0, n);
        }
        using var document = JsonDocument.Parse(bounded.ToArray());
        // Cloned so the element outlives the disposed JsonDocument.
        return document.RootElement.Clone();
    }
}
