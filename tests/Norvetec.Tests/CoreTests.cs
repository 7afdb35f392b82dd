using Xunit;

namespace Norvetec.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Chat_from_a_client_reaches_every_client_through_the_server()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", "Steam_76561198000000001");
            using var bob = server.Client("Bob", "Steam_76561198000000002");
            alice.Send("hello bob");
            bob.WaitFor(@"\[Chat\] Alice: hello bob");
        }
    }
}
