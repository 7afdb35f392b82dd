/*
 * Samples server load in a game process and appends one JSON object per interval to a per-day
 * file. Awake binds three config entries and attaches a Ticker component. The Ticker's Update
 * forwards each frame to TelemetryService.Tick, but only once networking exists and this process
 * is the server. Tick collects frame times in a shared static list and, when the scheduled time
 * passes, calls Sample. Sample summarises and clears that list, reads player, socket-queue and
 * reflected ZDOMan and simulation-distance values, writes the line, logs a summary and prunes old
 * files. All state is static, and each stage catches its own exceptions, so a failed read yields
 * zero or null instead of stopping the sample.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Persistence;
using Newtonsoft.Json;
using UnityEngine;

namespace Norvetec.Telemetry
{
    // ================================================================================
    //  Norvetec.Telemetry v0.1 - OBSERVER ONLY. This build changes NO gameplay and
    //  draws NO UI. It samples server load on an interval and writes JSONL snapshots.
    //
    //  What it samples, once per IntervalSeconds, ONLY on the server:
    //   - frame-time avg/p95 and an FPS estimate from the average frame time
    //   - players / spread metres (as-the-crow-flies between the two most separated players)
    //   - per-peer socket send-queue bytes MAX and AVG
    //   - ZDO counts via reflection (total, sent/sec, recv/sec, per-peer dispatch idx)
    //   - near/far simulation distance
    //
    //  All reflection is optional: fields that cannot be read on this build log as
    //  null rather than aborting a sample.
    //
    //  Config : BepInEx/config/com.norvetec.telemetry.cfg
    //  Output : <storage root>/Telemetry/snapshots/YYYY-MM-DD.jsonl
    // ================================================================================
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.norvetec.core")]
    public class TelemetryPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.norvetec.telemetry";
        public const string PluginName = "Norvetec.Telemetry";
        public const string PluginVersion = "0.1.0";
        public const string Category = "Telemetry";

        /// <summary>
        /// Assigned first in Awake so the Core readiness error can still be logged, and read
        /// through a property by TelemetryService.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These stay null if Awake returns early, which is why readers check for null and fall
        /// back to defaults (60 seconds, 14 days).
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> IntervalSeconds;
        public static ConfigEntry<int> KeepDays;

        private void Awake()
        {
            Log = Logger;
            // On this early return no config is bound and no Ticker is added, so nothing samples
            // or writes for the life of the process.
            if (!NorvetecCore.IsReady)
            {
                Log.LogError("[Telemetry] Norvetec.Core is present but not initialised. Telemetry will not start.");
                return;
            }
            Enabled = Config.Bind(Category, "Enabled", true,
                "Master switch. When off, nothing samples and nothing is written.");
            IntervalSeconds = Config.Bind(Category, "IntervalSeconds", 60,
                "Seconds between snapshots. Clamped 10-600. Each snapshot is one JSONL line plus one log line.");
            KeepDays = Config.Bind(Category, "KeepDays", 14,
                "Retain per-day snapshot files this long (checked daily). Clamped 1-90.");
            // The Ticker lives on the plugin's own GameObject, so its Update runs every frame from
            // here on.
            gameObject.AddComponent<Ticker>();
            Log.LogInfo("[Telemetry] Norvetec.Telemetry v" + PluginVersion + " ready (observer only - no behavior change).");
        }

        internal class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Ensures the dormant message is logged once, and only after ZNet.instance exists, so
            /// the normal startup window before networking comes up stays silent.
            /// </summary>
            private bool _announcedDormant;
            private void Update()
            {
                try
                {
                    // Enabled is re-read every frame, so turning it off stops sampling at once
                    // without a restart.
                    if (Enabled != null && !Enabled.Value) return;
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        if (!_announcedDormant && ZNet.instance != null)
                        {
                            _announcedDormant = true;
                            Log.LogInfo("[Telemetry] Dormant on this process (server-only observer).");
                        }
                        return;
                    }
                    TelemetryService.Tick();
                }
                catch (Exception)
                {
                    // Observer must never destabilise the game it observes.
                }
            }
        }
    }

    internal static class TelemetryService
    {
        /// <summary>
        /// Written as "v" in every snapshot so readers can tell line layouts apart.
        /// </summary>
        private const int SchemaVersion = 1;

        /// <summary>
        /// Starts at 0, so the first server-side Tick samples immediately, usually with only one
        /// frame of timing data.
        /// </summary>
        private static float _nextSample;
        private static bool _headerLogged;
        private static bool _reflectionResolved;
        /// <summary>
        /// Frame times in milliseconds since the last sample; Sample consumes and clears it, so its
        /// size is roughly interval × frame rate.
        /// </summary>
        private static readonly List<float> _frameMs = new List<float>(4096);

        // Cached reflection (resolved once, null-safe: a missing field just reports null).
        private static FieldInfo _fObjectsById;
        private static FieldInfo _fZdosSentLastSec;
        private static FieldInfo _fZdosRecvLastSec;
        private static FieldInfo _fNextSendPeer;
        private static FieldInfo _fZdoPeers;
        private static FieldInfo _fSimNear;
        private static FieldInfo _fSimFar;
        /// <summary>
        /// Set only when resolving fields throws; ReadInt and ReadCount then report null even for
        /// fields that did resolve.
        /// </summary>
        private static bool _reflectionDead;
        /// <summary>
        /// Holds a UTC day-of-year; -1 guarantees the first sample after load runs a prune pass.
        /// </summary>
        private static int _lastPruneDay = -1;

        private static ManualLogSource Log { get { return TelemetryPlugin.Log; } }

        internal static void Tick()
        {
            // Unscaled time keeps the schedule and frame times independent of any time-scale
            // changes.
            float now = Time.unscaledTime;
            float delta = Time.unscaledDeltaTime;
            // Keeps only deltas between 0 and 10 seconds. A 0.016 s frame is stored as 16 ms,
            // while a zero delta or a stall of 10 s or more is left out of the averages.
            if (delta > 0f && delta < 10f) _frameMs.Add(delta * 1000f);
            if (now < _nextSample) return;

            // The next due time is set before sampling, so a sample that throws still waits a full
            // interval before retrying.
            _nextSample = now + IntervalSeconds();
            Sample();
        }

        private static int IntervalSeconds()
        {
            try
            {
                // Clamped here rather than in the config, so a configured 5 becomes 10 and 900
                // becomes 600; any read failure falls back to 60.
                int seconds = TelemetryPlugin.IntervalSeconds != null ? TelemetryPlugin.IntervalSeconds.Value : 60;
                if (seconds < 10) seconds = 10;
                if (seconds > 600) seconds = 600;
                return seconds;
            }
            catch (Exception) { return 60; }
        }

        private static void ResolveReflection()
        {
            if (_reflectionResolved) return;
            // Marked resolved before the attempt, so a failing resolution is tried once per
            // process, not once per sample.
            _reflectionResolved = true;
            try
            {
                Type zdoManType = typeof(ZDOMan);
                // GetField returns null for a name this build lacks, and the readers turn a null
                // FieldInfo into a null value instead of an error.
                _fObjectsById = zdoManType.GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic);
                _fZdosSentLastSec = zdoManType.GetField("m_zdosSentLastSec", BindingFlags.Instance | BindingFlags.NonPublic);
                _fZdosRecvLastSec = zdoManType.GetField("m_zdosRecvLastSec", BindingFlags.Instance | BindingFlags.NonPublic);
                _fNextSendPeer = zdoManType.GetField("m_nextSendPeer", BindingFlags.Instance | BindingFlags.NonPublic);
                _fZdoPeers = zdoManType.GetField("m_peers", BindingFlags.Instance | BindingFlags.NonPublic);
                Type simDistanceType = typeof(SimulationDistance);
                if (simDistanceType != null)
                {
                    _fSimNear = simDistanceType.GetField("m_nearSimulationDistance", BindingFlags.Instance | BindingFlags.NonPublic);
                    _fSimFar = simDistanceType.GetField("m_farSimulationDistance", BindingFlags.Instance | BindingFlags.NonPublic);
                }
            }
            catch (Exception ex)
            {
                _reflectionDead = true;
                if (Log != null) Log.LogWarning("[Telemetry] Reflection resolve failed (reads will report unavailable): " + ex.Message);
            }
        }

        private static void Sample()
        {
            try
            {
                // Rechecked here, not only in Ticker, because Sample reads server-only state and
                // the role may change between frames.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                ResolveReflection();

                // Tick / frame time ------------------------------------------
                float avgMs = 0f, p95Ms = 0f, fps = 0f;
                if (_frameMs.Count > 0)
                {
                    double sum = 0;
                    foreach (float m in _frameMs) sum += m;
                    avgMs = (float)(sum / _frameMs.Count);
                    var sorted = new List<float>(_frameMs);
                    sorted.Sort();
                    // The index is the truncated 95% position capped to the last element. With 10
                    // frames, (int)(10 × 0.95) is 9, the slowest frame; with a single frame it is
                    // index 0.
                    p95Ms = sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.95f))];
                    // The FPS figure is derived from the average frame time: an average of 20 ms
                    // gives 50 fps.
                    if (avgMs > 0f) fps = 1000f / avgMs;
                }
                // Cleared after the summary so each snapshot covers only its own interval. If an
                // exception escapes before this point, the frames carry into the next sample.
                _frameMs.Clear();

                // Players + spread -------------------------------------------
                int players = 0;
                float maxDist = 0f;
                try
                {
                    var list = ZNet.instance.GetPlayerList();
                    if (list != null)
                    {
                        players = list.Count;
                        // Checks every pair once, so the cost grows with the square of the player
                        // count. With fewer than two players, the spread stays 0.
                        for (int i = 0; i < list.Count; i++)
                        {
                            for (int j = i + 1; j < list.Count; j++)
                            {
                                float distance = Vector3.Distance(list[i].m_position, list[j].m_position);
                                if (distance > maxDist) maxDist = distance;
                            }
                        }
                    }
                }
                catch (Exception) { }

                // Per-peer socket send-queue ---------------------------------
                int qMaxB = 0, peerCount = 0;
                long qSumB = 0;
                try
                {
                    List<ZNetPeer> peers = ZNet.instance.GetConnectedPeers();
                    if (peers != null)
                    {
                        foreach (ZNetPeer peer in peers)
                        {
                            // Peers without a socket, or whose queue size throws, are left out of
                            // both the maximum and peerCount, so the average only covers readable
                            // peers.
                            if (peer == null || peer.m_socket == null) continue;
                            int queueSize = 0;
                            try { queueSize = peer.m_socket.GetSendQueueSize(); }
                            catch (Exception) { continue; }
                            // Negative sizes are floored to 0 so they cannot pull the sum down.
                            if (queueSize < 0) queueSize = 0;
                            if (queueSize > qMaxB) qMaxB = queueSize;
                            qSumB += queueSize;
                            peerCount++;
                        }
                    }
                }
                catch (Exception) { }

                // ZDO counts (reflection, optional) --------------------------
                int? zTotal = ReadCount(_fObjectsById);
                // Each read is independent; a missing or mistyped field gives null for that key
                // only.
                int? zTx = ReadInt(_fZdosSentLastSec);
                int? zRx = ReadInt(_fZdosRecvLastSec);
                int? zIdx = ReadInt(_fNextSendPeer);
                int? zPeers = ReadCount(_fZdoPeers);

                int? simNear = null, simFar = null;
                try
                {
                    // Unlike the ZDOMan fields, this field is looked up on every sample; the near
                    // and far fields cached earlier are then read from the object it holds.
                    FieldInfo simDistanceField = typeof(ZNet).GetField("m_simulationDistance", BindingFlags.Instance | BindingFlags.NonPublic);
                    object simDistance = simDistanceField != null && ZNet.instance != null ? simDistanceField.GetValue(ZNet.instance) : null;
                    if (simDistance != null)
                    {
                        // The unboxing cast throws if the field is not an int, so a later failure
                        // can leave simNear set and simFar null.
                        if (_fSimNear != null) simNear = (int?)_fSimNear.GetValue(simDistance);
                        if (_fSimFar != null) simFar = (int?)_fSimFar.GetValue(simDistance);
                    }
                }
                catch (Exception) { }

                // Emit ----------------------------------------------------------
                var snapshot = new Dictionary<string, object>
                {
                    { "v", SchemaVersion },
                    { "t", DateTime.UtcNow.ToString("o") },
                    { "players", players },
                    { "spreadM", (int)maxDist },
                    { "fps", Round1(fps) },
                    { "frameAvgMs", Round2(avgMs) },
                    { "frameP95Ms", Round2(p95Ms) },
                    { "qMaxB", qMaxB },
                    { "qAvgB", peerCount > 0 ? (int)(qSumB / peerCount) : 0 },
                    { "qPeers", peerCount },
                    { "zdoTotal", zTotal },
                    { "zdoTxPs", zTx },
                    { "zdoRxPs", zRx },
                    { "sendPeerIdx", zIdx },
                    { "zdoPeers", zPeers },
                    { "simNear", simNear },
                    { "simFar", simFar }
                };
                // Null values from unreadable fields serialise as JSON null, keeping every key on
                // every line.
                string line = JsonConvert.SerializeObject(snapshot);
                AppendLine(line);

                // The field legend is logged once per process, after the first line is written,
                // not on every interval.
                if (!_headerLogged)
                {
                    _headerLogged = true;
                    if (Log != null)
                        Log.LogInfo("[Telemetry] Sampling every " + IntervalSeconds() + "s. Fields: players, spreadM, fps, frameAvgMs, frameP95Ms, qMaxB/qAvgB (socket send-queue bytes), zdoTotal, zdoTxPs/zdoRxPs, sendPeerIdx, zdoPeers, simNear/simFar. Null = unreadable this build, never fatal.");
                }
                if (Log != null)
                    Log.LogInfo("[Telemetry] players=" + players + " spreadM=" + (int)maxDist
                        + " fps=" + Round1(fps) + " p95ms=" + Round2(p95Ms) + " qMaxB=" + qMaxB
                        + " zdoTotal=" + Nul(zTotal) + " txPs=" + Nul(zTx) + " sim=" + Nul(simNear) + "/" + Nul(simFar));

                // Runs after the write, so today's file is not only present but also freshly
                // updated and therefore newer than the cutoff.
                PruneIfDue();
            }
            catch (Exception ex)
            {
                // Exceptions from the reads, serialisation or logging end up here; the next
                // attempt still waits a full interval, because the due time was already advanced.
                if (Log != null) Log.LogWarning("[Telemetry] Sample skipped (retried next interval): " + ex.Message);
            }
        }

        private static int? ReadInt(FieldInfo f)
        {
            // The (int) unboxing throws for any other field type, which the catch turns into null.
            try { return _reflectionDead || f == null || ZDOMan.instance == null ? (int?)null : (int)f.GetValue(ZDOMan.instance); }
            catch (Exception) { return null; }
        }

        private static int? ReadCount(FieldInfo f)
        {
            try
            {
                if (_reflectionDead || f == null || ZDOMan.instance == null) return null;
                // Any field holding a non-generic ICollection reports its Count; anything else
                // reports null.
                var collection = f.GetValue(ZDOMan.instance) as System.Collections.ICollection;
                return collection != null ? collection.Count : (int?)null;
            }
            catch (Exception) { return null; }
        }

        private static void AppendLine(string line)
        {
            try
            {
                string dir = SnapshotDir();
                Directory.CreateDirectory(dir);
                // The file name uses the UTC date, so snapshots roll into a new file at UTC
                // midnight, not local midnight.
                string file = Path.Combine(dir, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl");
                // UTF-8 without a byte-order mark and a fixed "\n" keep every line a standalone
                // JSON object on any platform.
                File.AppendAllText(file, line + "\n", new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Telemetry] Snapshot write failed (data kept to log only): " + ex.Message);
            }
        }

        private static string SnapshotDir()
        {
            return Path.Combine(StoragePaths.Root, "Telemetry", "snapshots");
        }

        private static void PruneIfDue()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                int day = now.DayOfYear;
                // Only the first sample of each UTC day does any pruning work; later samples that
                // day return here.
                if (day == _lastPruneDay) return;
                _lastPruneDay = day;
                int keep = TelemetryPlugin.KeepDays != null ? TelemetryPlugin.KeepDays.Value : 14;
                if (keep < 1) keep = 1;
                if (keep > 90) keep = 90;
                string dir = SnapshotDir();
                if (!Directory.Exists(dir)) return;
                // The cutoff is today's UTC midnight minus keep days. With keep = 14 on the 20th,
                // files last written before 00:00 on the 6th are deleted. The file's last write
                // time decides this, not the date in its name.
                DateTime cutoff = DateTime.UtcNow.Date.AddDays(-keep);
                foreach (string f in Directory.GetFiles(dir, "*.jsonl"))
                {
                    try
                    {
                        // Each delete failure is caught per file, so one locked file does not stop
                        // the rest of the pass.
                        if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Used only in the log line, where "-" marks an unreadable value; the JSON line uses null
        /// instead.
        /// </summary>
        private static string Nul(int? v) { return v.HasValue ? v.Value.ToString() : "-"; }
        private static float Round1(float v) { return (float)Math.Round(v, 1); }
        private static float Round2(float v) { return (float)Math.Round(v, 2); }
    }
}
