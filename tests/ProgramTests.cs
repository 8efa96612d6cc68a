using System;
using System.Diagnostics;
using System.IO;
using DetectActiveGraphicsCardMOHAA.Classes.Helpers;
using Xunit;

namespace DetectActiveGraphicsCardMOHAA.Tests
{
    /// <summary>
    /// Runs the built program through stubs/run, each case with its own HOME, WMI_DATA and game folder.
    /// </summary>
    public class ProgramTests
    {
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        const string Intel4000 = "Intel(R) HD Graphics 4000\t32";
        const string Discrete = "NVIDIA GeForce GTX 660M\t32";

        static string FindRoot(string dir)
        {
            // Trailing slashes are trimmed first because GetDirectoryName of "/a/b/" is "/a/b",
            // which would test the same folder again.
            return File.Exists(Path.Combine(dir, "stubs", "run")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        class Case
        {
            /// <summary>
            /// A new GUID per Case, in "N" form (32 hex digits), keeps each case's HOME, WMI table
            /// and game folder apart; the folder is not removed afterwards.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            public string Game { get { return Path.Combine(Dir, "game"); } }
            public string Dll { get { return Path.Combine(Game, "opengl32.dll"); } }

            // cards: "Description<TAB>CurrentBitsPerPixel" lines; basepath in the registry: the game
            // folder followed by registryTail, none when registryTail is null.
            public Case(string registryTail, params string[] cards)
            {
                Directory.CreateDirectory(Game);
                // A card line with an empty second field, such as "Microsoft Basic Display
                // Adapter\t", reaches the program as a null CurrentBitsPerPixel.
                File.WriteAllText(Path.Combine(Dir, "Win32_VideoController.tsv"), "Description\tCurrentBitsPerPixel\n" + string.Join("\n", cards) + "\n");
                if (registryTail == null)
                    return;
                // This is Mono's file-backed registry layout for the current user's
                // software\2015\mohaa key; Start sets HOME to Dir/home so the program reads it
                // there.
                string key = Path.Combine(Dir, "home", ".mono", "registry", "CurrentUser", "software", "2015", "mohaa");
                Directory.CreateDirectory(key);
                // With registryTail "\0junk", basepath becomes the game folder, a NUL, then
                // "junk", so the program only finds the folder if it cuts the value at the NUL.
                File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"basepath\"\ntype=\"string\">" + Game + registryTail + "</value>\n</values>\n");
            }

            public void WriteFix(string text)
            {
                string folder = Path.Combine(Game, "utilities", "intel_graphics_opengl_fix");
                Directory.CreateDirectory(folder);
                // The file's text marks its source, so a test can read the game folder's
                // opengl32.dll and tell which copy was placed there.
                File.WriteAllText(Path.Combine(folder, "opengl32.dll"), text);
            }

            // The game stand-in, with the fix in its utilities folder.
            public void InstallGame()
            {
                WriteFix("utilities");
                File.Copy(Path.Combine(Root, "stubs", "MOHAA", "bin", "Debug", "net48", "MOHAA.exe"), Path.Combine(Game, "MOHAA.exe"));
            }

            public Process Start(string args, int gameExitCode = 0)
            {
                // Standard error is not redirected, so only standard output is compared.
                var info = new ProcessStartInfo(Path.Combine(Root, "stubs", "run"), args)
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Dir
                };
                info.EnvironmentVariables["HOME"] = Path.Combine(Dir, "home");
                info.EnvironmentVariables["WMI_DATA"] = Dir;
                info.EnvironmentVariables["MOHAA_EXIT_CODE"] = gameExitCode.ToString();
                return Process.Start(info);
            }

            public string Run(string input = "", int gameExitCode = 0)
            {
                // Always passes "silent", so the program ends without waiting for a key.
                Process p = Start("silent", gameExitCode);
                p.StandardInput.Write(input);
                // Closing stdin after the input lets any further read see end of input, which is
                // how the "" answer below gives no reply.
                p.StandardInput.Close();
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while the test waits.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // On a non-zero exit code, the output becomes the failure message.
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }

        [Fact]
        public void NoIntelHdCard_ListsCardsAndStops()
        {
            string output = new Case(null, "Microsoft Basic Display Adapter\t", Discrete).Run();

            Assert.Contains("Primary video card has been detected as: NVIDIA GeForce GTX 660M", output);
            // Cards are listed in table order, one per line, after a blank line.
            Assert.Contains("Full list of detected video cards:\n\nMicrosoft Basic Display Adapter\nNVIDIA GeForce GTX 660M\n", output);
            Assert.Contains("were not detected. This is great!", output);
        }

        [Fact]
        public void DetectionRule_FlagsIntelHdNumbered3000OrMore()
        {
            // Per the test name, an HD card without a number, or one numbered 2000, is not
            // flagged; 4000 is.
            Assert.Contains("were not detected", new Case(null, "Intel(R) HD Graphics\t32").Run());
            Assert.Contains("were not detected", new Case(null, "Intel(R) HD Graphics 2000\t32").Run());

            // Flagged, and with no basepath in the registry the game folder is not found.
            string output = new Case(null, Intel4000).Run();
            Assert.Contains("Intel HD Integrated Graphics detected!", output);
            Assert.Contains("Unable to determine MOHAA Path automatically from the registry.", output);
        }

        [Fact]
        public void OnlyIntelCard_AppliesFixAtOnce()
        {
            // A fix placed beside the built program is the source when the game's utilities folder
            // has none.
            string beside = Path.Combine(Root, "src", "bin", "Debug", "net48", "opengl32.dll");
            var fromUtilities = new Case("\0junk", Intel4000);
            fromUtilities.WriteFix("utilities");
            Assert.Contains("OpenGL fix successfully applied", fromUtilities.Run());
            Assert.Equal("utilities", File.ReadAllText(fromUtilities.Dll));

            var existing = new Case("", Intel4000);
            existing.WriteFix("utilities");
            File.WriteAllText(existing.Dll, "old");
            existing.Run();
            // An opengl32.dll already in the game folder is kept unchanged.
            Assert.Equal("old", File.ReadAllText(existing.Dll));

            var fromBeside = new Case("", Intel4000);
            try
            {
                File.WriteAllText(beside, "beside");
                Assert.Contains("OpenGL fix successfully applied", fromBeside.Run());
                Assert.Equal("beside", File.ReadAllText(fromBeside.Dll));
            }
            finally
            {
                // Deleted even on failure, so no other case picks up this copy.
                File.Delete(beside);
            }
        }

        [Fact]
        public void SilentArgument_SkipsFinalKeyWait()
        {
            var c = new Case(null, Discrete);
            Process p = c.Start("");
            while (p.StandardOutput.ReadLine() != "Operations completed. Press any key to exit.")
            {
            }
            // After the prompt, the program must still be running a second later, which shows it
            // waits for a key; the WriteLine below releases it.
            Assert.False(p.WaitForExit(1000));
            p.StandardInput.WriteLine();
            Assert.True(p.WaitForExit(30000));

            p = c.Start("silent");
            p.StandardInput.Close();
            Assert.DoesNotContain("Press any key", p.StandardOutput.ReadToEnd());
            Assert.True(p.WaitForExit(30000));
        }

        [Fact]
        public void SeveralCards_GameStarts_NoFix()
        {
            var c = new Case("", Intel4000, Discrete);
            c.InstallGame();
            // The program is expected to delete this old log before it starts the game.
            File.WriteAllText(Path.Combine(c.Game, "sm.000"), "old log");

            Assert.Contains("MOHAA launched successfully and continued to run. The OpenGL fix will not be applied.", c.Run());
            Assert.False(File.Exists(Path.Combine(c.Game, "sm.000")));
            Assert.False(File.Exists(c.Dll));
        }

        [Fact]
        public void SeveralCards_GameFails_OpensForumAndAsks()
        {
            foreach (string answer in new[] { "Y\n", "n\n", "" })
            {
                var c = new Case("", Intel4000, Discrete);
                c.InstallGame();

                string output = c.Run(answer, 3);
                Assert.Contains("MOHAA exited with an exit code of: 3", output);
                Assert.Contains("Browser stand-in opened: http://www.x-null.net/forums/showthread.php/1604-Fix-for-MOHAA", output);
                Assert.Contains("(y/n)", output);
                // Only "Y" installs the fix and prints the hint to delete it from the game folder.
                Assert.Equal(answer == "Y\n", File.Exists(c.Dll));
                Assert.Equal(answer == "Y\n", output.Contains("please delete the opengl32.dll file from " + c.Game + "\n"));
            }
        }

        [Fact]
        public void StripInvalidCharsFromRegistryStr_CutsAtFirstNul()
        {
            // Everything from the first NUL on is dropped, and a string with no NUL comes back
            // unchanged.
            Assert.Equal("C:\\Games\\MOHAA", GenericHelper.stripInvalidCharsFromRegistryStr("C:\\Games\\MOHAA\0x\0y"));
            Assert.Equal("C:\\Games\\MOHAA", GenericHelper.stripInvalidCharsFromRegistryStr("C:\\Games\\MOHAA"));
        }
    }
}
