/*
 * Checks a resolver that maps kernel device paths to drive names listed in a "dosdevices" table of
 * drive=device lines. It tests both direct calls and the built program run as a child process.
 * Each test writes the table and then either calls Resolve and FixPath or starts the program with
 * the table's folder as its working folder. Within a test, each table rewrite sets up the
 * expectation of the calls that follow it.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace vdstester.Tests
{
    // One class, so the tests run one at a time: the resolver's cache is static and the
    // table file "dosdevices" in the current folder is shared.
    public class DevicePathResolverTests
    {
        private static void WriteTable(string folder, params string[] lines)
        {
            // The whole file is replaced, so entries from an earlier write disappear.
            File.WriteAllLines(Path.Combine(folder, "dosdevices"), lines);
        }

        private static (int ExitCode, string Output) RunProgram(string folder, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            // Starts the assembly that holds DevicePathResolver through dotnet.
            start.ArgumentList.Add(typeof(DevicePathResolver).Assembly.Location);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (var program = Process.Start(start))
            {
                // The error text is appended after the standard output, so the usage check expects
                // its text at the start.
                string output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output);
            }
        }

        [Fact]
        public void ProgramTracesTheDriveTableItBuilds()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            WriteTable(folder, @"/=\Device\HarddiskVolume3");
            var run = RunProgram(folder, @"\Device\HarddiskVolume3");
            var bare = RunProgram(folder);
            // The folder is removed before the asserts, so it is cleaned up even when an assert
            // fails.
            Directory.Delete(folder, true);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains(@"resolving \Device\HarddiskVolume3", run.Output);
            Assert.Contains(@"adding drive name \Device\HarddiskVolume3", run.Output);
            Assert.Equal(1, bare.ExitCode);
            Assert.StartsWith("usage: vdstester", bare.Output);
        }

        [Fact]
        public void ResolveRefreshesOnceOnlyForAnUnknownBareVolume()
        {
            WriteTable(".", @"/=\Device\HarddiskVolume3");
            Assert.True(DevicePathResolver.Resolve(@"\Device\HarddiskVolume3", out string drive));
            Assert.Equal("/", drive);

            WriteTable(".", @"/=\Device\HarddiskVolume3", @"/proc=\Device\Floppy0");
            // Floppy0 is now listed, yet it is expected to fail, because only a bare
            // HarddiskVolume name triggers a re-read.
            Assert.False(DevicePathResolver.Resolve(@"\Device\Floppy0", out _));

            WriteTable(".", @"/=\Device\HarddiskVolume3", @"/proc=\Device\HarddiskVolume1");
            // Volume 1 is unknown, so the table is read again and /proc is found.
            Assert.True(DevicePathResolver.Resolve(@"\Device\HarddiskVolume1", out drive));
            Assert.Equal("/proc", drive);
            Assert.False(DevicePathResolver.Resolve(@"\Device\HarddiskVolume9", out _));

            // Volume 3 is gone and its drive now stands for volume 5.
            WriteTable(".", @"/=\Device\HarddiskVolume5");
            Assert.True(DevicePathResolver.Resolve(@"\Device\HarddiskVolume5", out drive));
            // Volume 3 fails after the re-read, so a refresh replaces the old entries instead of
            // merging with them.
            Assert.False(DevicePathResolver.Resolve(@"\Device\HarddiskVolume3", out _));
        }

        [Fact]
        public void FixPathTurnsKernelPathsIntoOrdinaryOnes()
        {
            WriteTable(".", @"/=\Device\HarddiskVolume3");
            Assert.Equal(@"\\srv\share", DevicePathResolver.FixPath(@"\Device\Mup\srv\share"));
            // Worked example: the drive "/" replaces the volume prefix and the rest "\dir\a.txt"
            // is kept, giving "/\dir\a.txt".
            Assert.Equal(@"/\dir\a.txt", DevicePathResolver.FixPath(@"\Device\HarddiskVolume3\dir\a.txt"));
            Assert.Equal(@"/\a.txt", DevicePathResolver.FixPath(@"\\?\GLOBALROOT\Device\HarddiskVolume3\a.txt"));
            // A volume missing from the table is returned unchanged.
            Assert.Equal(@"\Device\HarddiskVolume9\a.txt", DevicePathResolver.FixPath(@"\Device\HarddiskVolume9\a.txt"));
            Assert.Equal("", DevicePathResolver.FixPath(null));
            Assert.Equal("", DevicePathResolver.FixPath(""));
        }
    }
}
