/*
 * Talks HTTP to the Hugin land for the game mod. It posts link offers, game events and chunked map
 * images, polls for instructions, and acknowledges them. Every public entry point returns at once
 * and does its request inside Task.Run. It then enqueues a closure on MainThreadResults, and
 * PumpMainThread, called from the game's update loop, runs those closures on the game thread.
 * Build is the single place requests are formed, so every call shares the trimmed base URL and the
 * auth header. InstructionBatch.next_cursor is the value to pass as sinceCursor on the next poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace Norvetec.Access.Bridge;

/// <summary>
/// The .NET side of the Norvetec.Access ↔ Hugin bridge. The token travels as the
/// <c>X-Norvetec-Auth</c> header (NOT a query parameter), and instructions come back polled.
///
/// Calls never block the game thread: each entry point returns immediately and runs its
/// HTTP call on the thread pool. <c>onResult</c> is handed BACK to the game thread through
/// <see cref="MainThreadResults"/>, which the mod drains with PumpMainThread -
/// the caller decides what the result does there, so this class touches no game state.
/// </summary>
public class HuginBridge
{
    /// <summary>
    /// One client per bridge, reused for every request. The 10-second timeout applies to each send,
    /// and a timeout surfaces as an exception that each entry point's catch block handles.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ManualLogSource _log;

    private readonly string _baseUrl;
    private readonly string _secret;

    /// <summary>
    /// Both values must be non-empty. When false, OfferLinkCode and the post methods report failure
    /// through the queue without any network call, while FetchInstructions and AckInstructions do
    /// nothing.
    /// </summary>
    public bool Configured => !string.IsNullOrEmpty(_baseUrl) && !string.IsNullOrEmpty(_secret);

    /// <summary>Completions waiting for the main thread; drained by PumpMainThread.</summary>
    public readonly ConcurrentQueue<Action> MainThreadResults = new();

    public HuginBridge(string baseUrl, string secret, ManualLogSource log)
    {
        // Trailing slashes are trimmed because every path passed to Build starts with a slash, so
        // a base ending in '/' would otherwise produce a doubled slash before the path.
        _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
        _secret = secret ?? string.Empty;
        _log = log;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    // -- Registry: mod -> land ------------------------------------------------

    /// <summary>
    /// Offers a link code to the land; the result reports success and a reason.
    /// </summary>
    public void OfferLinkCode(string code, string stablePlayerId, string characterName,
                              int ttlMinutes, Action<bool, string> onResult)
    {
        // The not-configured failure also goes through the queue rather than calling onResult
        // directly, so the callback runs only from PumpMainThread and never inline in the caller.
        if (!Configured) { MainThreadResults.Enqueue(() => onResult(false, "bridge_not_configured")); return; }

        _ = Task.Run(async () =>
        {
            // These defaults describe the exception path: if SendAsync throws, the catch only
            // logs, and the enqueued result is (false, "bridge_unreachable").
            var ok = false;
            var reason = "bridge_unreachable";
            try
            {
                var body = JsonConvert.SerializeObject(new
                {
                    @event = "link_offer",
                    code,
                    stable_player_id = stablePlayerId,
                    character_name = characterName,
                    ttl_minutes = ttlMinutes
                });
                using var response = await _http.SendAsync(Build(HttpMethod.Post, "/event", body));
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status becomes a reason carrying the numeric code; for
                    // example, a 403 reply yields "bridge_http_403".
                    reason = $"bridge_http_{(int)response.StatusCode}";
                }
                else
                {
                    ok = true;
                    reason = "ok";
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning($"[Access] Bridge unreachable registering link offer: {ex.Message}");
            }

            // ok and reason are captured here after their last assignment, so the game thread sees
            // the final values.
            MainThreadResults.Enqueue(() => onResult(ok, reason));
        });
    }

    // -- Instructions: land -> mod --------------------------------------------

    /// <summary>
    /// Polls the land for instructions addressed to THIS room, advancing past
    /// <paramref name="sinceCursor"/> (0 = "from the top"). Only a non-empty batch
    /// reaches <paramref name="onResult"/>.
    /// </summary>
    public void FetchInstructions(long sinceCursor, Action<InstructionBatch> onResult)
    {
        // Unlike the other entry points, nothing is enqueued here, so onResult is never invoked
        // while unconfigured.
        if (!Configured) return;

        _ = Task.Run(async () =>
        {
            try
            {
                using var response = await _http.SendAsync(Build(HttpMethod.Get, $"/instructions?since={sinceCursor}", null));
                if (!response.IsSuccessStatusCode)
                {
                    _log.LogWarning($"[Access] Bridge returned {(int)response.StatusCode} polling instructions");
                    return;
                }

                var body = await response.Content.ReadAsStringAsync();
                var batch = JsonConvert.DeserializeObject<InstructionBatch>(body);
                // A null body, a missing array or zero instructions produce no callback, so the
                // next_cursor of such a reply is never handed to the game thread.
                if (batch == null || batch.instructions == null || batch.instructions.Length == 0) return;

                MainThreadResults.Enqueue(() => onResult(batch));
            }
            catch (Exception ex)
            {
                // Poll failures, including a body Newtonsoft cannot parse, are logged at debug
                // level only and produce no callback.
                _log.LogDebug($"[Access] Instruction poll failed (will retry): {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Acknowledges BACK to the room that these instructions were applied. Fire-and-
    /// forget on purpose: the worst a lost ack costs is one redelivery.
    /// </summary>
    public void AckInstructions(string[] instructionIds)
    {
        // A null or empty id list sends nothing.
        if (!Configured || instructionIds == null || instructionIds.Length == 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                var body = JsonConvert.SerializeObject(new { instruction_ids = instructionIds });
                // The response is disposed without its status being read, so a rejected ack looks
                // the same as an accepted one here.
                using var _ = await _http.SendAsync(Build(HttpMethod.Post, "/instructions/ack", body));
            }
            catch (Exception ex)
            {
                _log.LogDebug($"[Access] Ack failed (instruction will be redelivered): {ex.Message}");
            }
        });
    }

    // -- Publications: mod -> land --------------------------------------------

    /// <summary>
    /// Posts a game event the mod originated to the land.
    /// </summary>
    /// <param name="eventName">The wire's <c>event</c> field.</param>
    /// <param name="fields">Event fields - these become TOP-LEVEL keys on the wire.</param>
    /// <param name="onResult">Receives delivery success.</param>
    public void PostGameEvent(string eventName, Dictionary<string, object> fields, Action<bool> onResult)
    {
        if (!Configured) { MainThreadResults.Enqueue(() => onResult(false)); return; }

        _ = Task.Run(async () =>
        {
            var ok = false;
            try
            {
                // Top-level keys - not an "args" envelope.
                var payload = new Dictionary<string, object> { ["event"] = eventName };
                // Each field is copied to the top level. A field keyed "event" replaces eventName,
                // because indexer assignment overwrites an existing key.
                if (fields != null) foreach (var kv in fields) payload[kv.Key] = kv.Value;

                var body = JsonConvert.SerializeObject(payload);
                using var response = await _http.SendAsync(Build(HttpMethod.Post, "/event", body));
                // Only the HTTP status decides success; the response body is not read.
                ok = response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _log.LogWarning($"[Access] Bridge unreachable posting {eventName}: {ex.Message}");
            }

            MainThreadResults.Enqueue(() => onResult(ok));
        });
    }

    /// <summary>
    /// Posts one resolved web-map terrain image to the land, chunked. Chunks are sent
    /// in order; the first rejected chunk aborts the transfer, and the overall result
    /// comes back as MainThreadResults work.
    /// </summary>
    public void PostWebmapTerrainChunked(
        string transferId,
        string pngBase64,
        int worldSeed,
        int pixelWidth,
        int pixelHeight,
        float worldExtent,
        Action<bool> onResult)
    {
        if (!Configured)
        {
            MainThreadResults.Enqueue(() => onResult(false));
            return;
        }

        _ = Task.Run(async () =>
        {
            // Ceiling division. With ChunkChars at 4,194,304, a 10,000,000-character string gives
            // (10,000,000 + 4,194,303) / 4,194,304 = 3 chunks.
            var total = (pngBase64.Length + ChunkChars - 1) / ChunkChars;
            var ok = true;
            try
            {
                for (var i = 0; i < total; i++)
                {
                    // The last slice is cut to what remains. In the example above, chunk 2 starts
                    // at 8,388,608 and takes 10,000,000 - 8,388,608 = 1,611,392 characters.
                    var slice = pngBase64.Substring(i * ChunkChars,
                        Math.Min(ChunkChars, pngBase64.Length - (i * ChunkChars)));
                    // Every chunk repeats the transfer id, index, total and image metadata, so
                    // each POST body carries all of them, not only the first one.
                    var payload = new Dictionary<string, object>
                    {
                        ["event"] = "webmap_terrain_chunk",
                        ["transfer_id"] = transferId,
                        ["chunk_index"] = i,
                        ["chunk_total"] = total,
                        ["png_base64_chunk"] = slice,
                        ["world_seed"] = worldSeed,
                        ["pixel_width"] = pixelWidth,
                        ["pixel_height"] = pixelHeight,
                        ["world_extent"] = worldExtent
                    };
                    var body = JsonConvert.SerializeObject(payload);
                    // Sends are awaited one at a time, so chunks leave in index order, and a
                    // rejection stops the loop before any later chunk is sent.
                    using var response = await _http.SendAsync(Build(HttpMethod.Post, "/event", body));
                    if (!response.IsSuccessStatusCode)
                    {
                        _log.LogWarning(
                            $"[Access] webmap_terrain chunk {i}/{total} rejected ({(int)response.StatusCode})"
                            + $" - transfer {transferId} aborted.");
                        ok = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning($"[Access] Bridge unreachable posting webmap_terrain chunks: {ex.Message}");
                // An exception partway through also counts as failure; chunks already accepted are
                // not retracted.
                ok = false;
            }

            MainThreadResults.Enqueue(() => onResult(ok));
        });
    }

    /// <summary>Runs every waiting completion on the calling (game) thread. Call from the mod's Update.</summary>
    public void PumpMainThread()
    {
        // Drains until the queue is empty, which includes work that background tasks enqueue while
        // the loop is running.
        while (MainThreadResults.TryDequeue(out var work))
        {
            // Each handler is isolated: a throwing callback is logged and the remaining ones still
            // run.
            try { work(); }
            catch (Exception ex) { _log.LogError($"[Access] Bridge result handler threw: {ex}"); }
        }
    }

    /// <summary>
    /// jsonBody is null for the GET poll, and then no content is attached; the auth header is added
    /// in every case.
    /// </summary>
    private HttpRequestMessage Build(HttpMethod method, string path, string jsonBody)
    {
        var request = new HttpRequestMessage(method, _baseUrl + path);

        // The token belongs in the HEADER, not the query string, where access logs
        // would record it.
        request.Headers.Add("X-Norvetec-Auth", _secret);

        if (jsonBody != null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        return request;
    }

    /// <summary>
    /// Wire shape of one instruction. The field names serve as the JSON keys Newtonsoft binds to,
    /// so renaming a field changes what gets filled.
    /// </summary>
    public class Instruction
    {
        /// <summary>
        /// The instruction's place in the room's instruction stream.
        /// </summary>
        public long cursor;
        /// <summary>
        /// The id form that AckInstructions expects in its array.
        /// </summary>
        public string instruction_id;

        /// <summary>
        /// What to do about it (the instruction verb).
        /// </summary>
        public string action;

        public string stable_player_id;
        public string reason;
        public string discord_id;
        public bool purge_builds;

        // --- chat_relay only ---

        public string guild_id;

        public string discord_name;

        public string message_text;

        /// <summary>Rendering tier, forwarded verbatim.</summary>
        public string tier;

        // --- give_drink ---

        public long amount;
    }

    /// <summary>
    /// FetchInstructions delivers only a batch whose instructions array is non-null and non-empty.
    /// </summary>
    public class InstructionBatch
    {
        public Instruction[] instructions;

        /// <summary>The land's cursor to pass as ?since= next time.</summary>
        public long next_cursor;
    }

    /// <summary>
    /// Chunk size, in characters, for <see cref="PostWebmapTerrainChunked"/>.
    /// </summary>
    private const int ChunkChars = 4 * 1024 * 1024;
}
