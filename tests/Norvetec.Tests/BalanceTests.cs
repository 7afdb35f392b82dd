/*
 * Checks that the Balance plugin applies its tuning when the server starts, that the tuned game
 * values read back through the host's !value command, and that a client's own cfg decides its
 * carry bonus.
 */
using Xunit;

namespace Norvetec.Tests
{
    public class BalanceTests
    {
        [Fact]
        public void Tuning_runs_on_server_and_client_and_follows_the_cfg()
        {
            using var server = HostProcess.Server();
            // Counts over content other parts share (pieces, recipes, weapons, foods) are left open.
            foreach (var step in new[] { @"Swamp damage retuned on 9/9", @"Resource yield scaled x1\.35 on \d+", @"scaled x0\.8 on \d+ pieces and \d+ recipes",
                         @"Carry weight: 300 -> 350", @"Stamina drain scaled x0\.75", @"Weapon attack stamina cost scaled x0\.75 on \d+",
                         @"teleportable on 8/8", @"Sail speed scaled x1\.2 on \d+", @"Food buffs scaled x1\.15 on \d+" })
                server.WaitFor(@"\[Balance\] .*" + step);
            // !value walks a dotted path of components and fields on the named prefab, with
            // numbers taken as list indexes.
            server.Send("!value forge Piece.m_resources.2.m_amount");
            server.WaitFor(@"\[Host\] forge .* = 8$");
            server.Send("!value Copper ItemDrop.m_itemData.m_shared.m_teleportable");
            server.WaitFor(@"\[Host\] Copper .* = True");
            server.Send("!value Bonemass Humanoid.m_defaultItems.0.ItemDrop.m_itemData.m_shared.m_damages.m_blunt");
            server.WaitFor(@"\[Host\] Bonemass .* = 50$");

            // Alice's cfg sets a bonus of 100 before she starts, so her carry weight reads 300 +
            // 100 = 400, where the server's run shows 350.
            string root = HostProcess.NewRoot("alice");
            HostProcess.SetConfig(root, "com.norvetec.balance", "Balance", "CarryWeightBonus", "100");
            using var alice = server.Client("Alice", "Steam_76561198000000001", root);
            alice.Send("!value Player Player.m_maxCarryWeight");
            alice.WaitFor(@"\[Host\] Player .* = 400$");
            Assert.True(alice.Saw(@"\[Balance\] Carry weight: 300 -> 400"));
        }
    }
}
