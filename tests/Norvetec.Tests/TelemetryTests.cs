/*
 * Checks the telemetry module's periodic snapshots on a live server. Each line written to the
 * day's JSONL file must reflect the connected clients, snapshot files older than the retention are
 * removed, and nothing is written while the module is disabled. Config and the stale file are
 * placed under the root before the server starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Norvetec.Tests
{
    public class TelemetryTests
    {
        private const string Guid = "com.norvetec.telemetry";

        private static string SnapshotDir(string root) { return Path.Combine(root, "BepInEx", "config", "Norvetec", "Telemetry", "snapshots"); }

        [Fact]
        public void Server_snapshots_reflect_the_joined_clients_and_old_files_are_pruned()
        {
            string root = HostProcess.NewRoot("server");
            // A 10 s interval lets a snapshot with both clients arrive within the 25 s wait below.
            HostProcess.SetConfig(root, Guid, "Telemetry", "IntervalSeconds", "10");
            Directory.CreateDirectory(SnapshotDir(root));
            string old = Path.Combine(SnapshotDir(root), "2000-01-01.jsonl");
            File.WriteAllText(old, "{}\n");
            // Backdated 30 days so that pruning treats the file as old.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-30));

            using var server = HostProcess.Server(root);
            server.WaitFor(@"\[Telemetry\] players=0");
            using var alice = server.Client("Alice", "Steam_76561198000000001");
            // Bob at (30,40) is sqrt(30² + 40²) = 50 m from the origin, which is the spreadM value
            // asserted below.
            using var bob = server.Client("Bob", "Steam_76561198000000002", null, "--pos", "30,40");
            server.WaitFor(@"\[Telemetry\] players=2", 25000);

            Assert.False(File.Exists(old));
            // Today's file is named by the UTC date.
            string today = Path.Combine(SnapshotDir(root), DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl");
            // Parses the last line, which is the newest snapshot.
            var last = JsonDocument.Parse(File.ReadAllLines(today).Last()).RootElement;
            Assert.Equal(2, last.GetProperty("players").GetInt32());
            Assert.Equal(50, last.GetProperty("spreadM").GetInt32());
            Assert.Equal(2, last.GetProperty("qPeers").GetInt32());
            Assert.Equal(2, last.GetProperty("zdoPeers").GetInt32());
            Assert.True(last.GetProperty("zdoTotal").GetInt32() >= 2);
            Assert.Equal(2, last.GetProperty("simNear").GetInt32());
        }

        [Fact]
        public void Disabled_telemetry_writes_nothing()
        {
            string root = HostProcess.NewRoot("server");
            HostProcess.SetConfig(root, Guid, "Telemetry", "Enabled", "false");
            using var server = HostProcess.Server(root);
            // Two round trips: the second command runs in a later frame than the first, so whole frames have passed.
            server.Send("!players");
            server.WaitFor(@"\[Host\] 0 peer");
            server.Send("!players");
            server.WaitFor(@"\[Host\] 0 peer");
            // The snapshot folder is never created.
            Assert.False(Directory.Exists(SnapshotDir(root)));
        }
    }
}
