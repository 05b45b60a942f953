/*
 * Checks that Logger appends an entry ending in "|  " and the text to the file at directory plus
 * name, and that GetDllVersion equals the assembly's informational version.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace com.valvinix.rnd.tools.dll.MeDeviceRPC.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void LoggerAppendsTheEntryToItsFile()
        {
            string dir = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;

            new Logger(dir, "test.log")._Write("first entry");

            Assert.EndsWith("|  first entry", File.ReadAllText(dir + "test.log").TrimEnd());
        }

        [Fact]
        public void GetDllVersionIsTheInformationalVersion()
        {
            Assert.Equal(typeof(BaseRpc).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, BaseRpc.GetDllVersion());
        }
    }
}
