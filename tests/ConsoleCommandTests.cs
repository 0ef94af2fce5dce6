using System.IO;
using Xunit;

namespace CPFUnitTests.Tests
{
    public class ConsoleCommandTests
    {
        static readonly Terminal term = Terminal.Start();

        [Fact]
        public void HelpAndUnknownCommand()
        {
            Assert.Contains("AVAILABLE COMMANDS:", term.Run("help"));
            Assert.Contains("ERROR: Unknown CMD", term.Run("foo"));
        }
    }
}
