using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Loader;
using Reader;
using Xunit;

namespace ValriVo.Tests
{
    // Each test runs the program's entry point as a fresh start (its own load of ValriVo.dll, so
    // its static defaults are new), in the test folder, where it writes log.txt.
    public class ProgramTests
    {
        private static string Run(params string[] args)
        {
            // Deleted first so that the log read at the end holds only this run.
            File.Delete("log.txt");
            string path = Path.Combine(AppContext.BaseDirectory, "ValriVo.dll");
            new AssemblyLoadContext(null).LoadFromAssemblyPath(path).EntryPoint.Invoke(null, new object[] { args });
            return File.ReadAllText("log.txt");
        }

        private static TcpListener StartReader(params string[] tags)
        {
            File.WriteAllLines("tags.txt", tags);
            return ReaderStandIn.Start("tags.txt");
        }

        [Fact]
        public void Inventory_WritesFirstSightingOfEachTag()
        {
            File.Delete("inventory.txt");
            // The first and third lines carry the same EPC, on antennas 1 and 2, and the second
            // line has no antenna. So only two lines are expected: the first sighting on antenna
            // 1, then the 16-digit EPC with the program's unknown-antenna text.
            TcpListener reader = StartReader("E2003411B802011526370494;1", "3034257BF7194E40", "E2003411B802011526370494;2");
            try
            {
                string log = Run("127.0.0.1", "1000", "inventory.txt", "0");
                Assert.Contains(" : recuperation arguments : 127.0.0.1 ; 1000 ; inventory.txt ; 0\r\n", log);
                string[] lines = File.ReadAllLines("inventory.txt");
                Assert.Equal(2, lines.Length);
                Assert.Matches("^E2003411B802011526370494;1;.+$", lines[0]);
                Assert.Matches("^3034257BF7194E40;antenne inconnue;.+$", lines[1]);
            }
            finally
            {
                reader.Stop();
            }
        }

        [Fact]
        public void NoReader_LogsDefaultReadTimeAndFailureStatus()
        {
            File.Delete("none.txt");
            string log = Run("127.0.0.1", "abc", "none.txt", "0");
            Assert.Contains("127.0.0.1 ; 5000 ; none.txt ; 0", log);
            Assert.Contains(" : ouverture lecteur : Failed_Reason_Other_Than_A_Connection_Already_Exists", log);
            Assert.False(File.Exists("none.txt"));
        }

        [Fact]
        public void OutputInMissingFolder_LogsTheException()
        {
            TcpListener reader = StartReader("E2003411B802011526370494;1");
            try
            {
                // No folder named missing exists under the test folder, so writing out.txt fails
                // and the exception's type name lands in the log.
                string log = Run("127.0.0.1", "0", Path.Combine("missing", "out.txt"), "0");
                Assert.Contains("System.IO.DirectoryNotFoundException", log);
            }
            finally
            {
                reader.Stop();
            }
        }
    }
}
