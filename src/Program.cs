/*
 * Checks the machine's video controllers for an affected integrated graphics model and, if one is
 * found, works on the game folder read from the registry. The order is fixed: getGraphicsCard
 * fills the shared static card list and primary-card name, and determineOpenGlFixMightBeNeeded
 * reads them to set intelHDGraphicsExist, which Main then branches on. On a single-card machine
 * the fix DLL is copied into the game folder directly. Otherwise the game is launched and waited
 * on, and its exit code decides whether the user is offered the fix.
 */
using System;
using System.Collections.Generic;
using System.Management; // add System.Management reference!!
using System.Diagnostics;
using DetectActiveGraphicsCardMOHAA.Classes.Helpers;

namespace DetectActiveGraphicsCardMOHAA
{
    class Program
    {
        /// <summary>
        /// Filled by detectMOHAAPath; empty means the registry lookup found nothing or failed.
        /// </summary>
        public static string MOHAAPath = string.Empty;
        /// <summary>
        /// One entry per controller reported by WMI, in query order, including inactive ones.
        /// </summary>
        public static List<string> graphicsCards = new List<string>();
        /// <summary>
        /// Left null when no controller reports a current bit depth.
        /// </summary>
        public static string primaryGraphicsCard;
        public static bool intelHDGraphicsExist = false;
        public static bool silentMode = false;

        static void Main(string[] args)
        {
            // Only an exact, case-sensitive "silent" as the first argument counts. It skips only
            // the final pause, not the y/n prompt in tryLaunchingMOHAA.
            if (args.Length > 0)
            {
                if (args[0] == "silent")
                    silentMode = true;
            }
            getGraphicsCard();
            determineOpenGlFixMightBeNeeded();
            if (intelHDGraphicsExist)
            {
                Console.WriteLine();
                Console.WriteLine("Intel HD Integrated Graphics detected! A fix may be needed to run Medal of Honor: Allied Assault (MOHAA).");

                tryLaunchingMOHAA();
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine("Intel HD Integrated Graphics were not detected. This is great! There is nothing more to do!");
            }
            if (!silentMode)
            {
                Console.WriteLine();
                Console.WriteLine("Operations completed. Press any key to exit.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Registry.GetValue returns null when the key is absent, so ToString throws there. The
        /// catch turns that, and any other failure, into an empty path.
        /// </summary>
        public static void detectMOHAAPath()
        {
            try
            {
                String name = @"HKEY_CURRENT_USER\Software\2015\MOHAA";

                MOHAAPath = Microsoft.Win32.Registry.GetValue(name, "basepath", "").ToString();
                MOHAAPath = GenericHelper.stripInvalidCharsFromRegistryStr(MOHAAPath);
            }
            catch
            {
                MOHAAPath = "";
            }
        }

        private static void tryLaunchingMOHAA()
        {
            detectMOHAAPath();
            // Both the single-card fix and the launch test need the game folder, so nothing is
            // attempted without it.
            if (!string.IsNullOrEmpty(MOHAAPath))
            {
                // A count of one means the only controller is the flagged one, so the fix is
                // applied without a test launch.
                if (graphicsCards.Count == 1) // uh oh, we only have Intel HD Integrated graphics on this computer, apply the fix without any checks :(
                {
                    Console.WriteLine();
                    Console.WriteLine(@"Applying OpenGL fix since your computer only has Intel HD Integrated Graphics...");
                    applyOpenGlFix();
                }
                else // yippee, maybe the game will work! or we have a discrete graphics card
                {
                    string mohaaExePath = MOHAAPath + "\\MOHAA.exe";
                    string sm000LogPath = MOHAAPath + "\\sm.000";

                    // Any existing sm.000 in the game folder is deleted before the launch.
                    if(System.IO.File.Exists(sm000LogPath))
                         System.IO.File.Delete(sm000LogPath);

                    if (System.IO.File.Exists(mohaaExePath))
                    {
                        Console.WriteLine();
                        Console.WriteLine(@"Launching MOHAA now to see if it starts...");

                        ProcessStartInfo mohaa = new ProcessStartInfo();
                        mohaa.WorkingDirectory = MOHAAPath;
                        mohaa.FileName = mohaaExePath;

                        // WaitForExit blocks this tool until the game closes, so the exit code
                        // reflects the whole session.
                        Process p = Process.Start(mohaa);
                        p.WaitForExit();

                        // Only exit code 0 counts as success. Any other value, such as a crash
                        // code, leads to the advice and the prompt below.
                        if(p.ExitCode == 0)
                        {
                            Console.WriteLine();
                            Console.WriteLine(@"MOHAA launched successfully and continued to run. The OpenGL fix will not be applied.");
                        }

                        if (p.ExitCode != 0)
                        {
                            Console.WriteLine();
                            Console.WriteLine(@"MOHAA exited with an exit code of: " + p.ExitCode);
                            Console.WriteLine();
                            Console.WriteLine(@"Medal of Honor: Allied Assault (MOHAA) did NOT start properly. Intel HD Integrated Graphics were detected on your system. An OpenGL fix may need to be applied to your MOHAA installation in order for your computer to successfully play the game.");
                            Console.WriteLine();
                            Console.WriteLine(@"Your computer has a video card other than Intel Integrated Graphics. As such, it is recommended you configure your system to default to a graphics card that supports MOHAA without the fix.");
                            Console.WriteLine();
                            Console.WriteLine(@"Opening a link in your default browser to a forum thread that describes how to get MOHAA working without the OpenGL fix...");

                            Process.Start("http://www.x-null.net/forums/showthread.php/1604-Fix-for-MOHAA-1-11-Windows-7-x64-Crash-to-Desktop-Newer-i7-Processors");

                            Console.WriteLine();
                            Console.WriteLine(@"Do you want to apply the OpenGL fix anyways? (y/n): ");

                            string r = Console.ReadLine();

                            // ReadLine returns null at end of input; otherwise any answer starting
                            // with y or Y, such as "Yes", applies the fix.
                            if (r != null && r.ToLower().StartsWith("y"))
                            {
                                applyOpenGlFix();
                                Console.WriteLine(@"If you want to remove this fix later after defaulting to another video card, please delete the opengl32.dll file from " + MOHAAPath);
                            }
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine(@"Unable to determine MOHAA Path automatically from the registry.");
            }
        }

        /// <summary>
        /// Looks for the DLL first under the game's utilities folder, then beside this tool's
        /// executable. An opengl32.dll already in the game folder is never overwritten.
        /// </summary>
        private static void applyOpenGlFix()
        {
            bool copied = false;

            string openglFix = MOHAAPath + "\\utilities\\intel_graphics_opengl_fix\\opengl32.dll";

            if (System.IO.File.Exists(openglFix))
            {
                if (!System.IO.File.Exists(MOHAAPath + "\\opengl32.dll")) // if file does not already exist, copy it over
                    System.IO.File.Copy(openglFix, MOHAAPath + "\\opengl32.dll");
                // Set even when the destination already existed and nothing was copied, so the
                // success message still appears.
                copied = true;
            }
            else // utilities/intel_graphics_opengl_fix/opengl32.dll wasn't found in the MOHAA path
            {
                // This replacement only happens when the first source is missing. Otherwise the
                // check below re-tests the same file, finds the destination now present, and
                // copies nothing.
                openglFix = AppDomain.CurrentDomain.BaseDirectory + "\\opengl32.dll";
            }

            if (System.IO.File.Exists(openglFix))
            {
                if (!System.IO.File.Exists(MOHAAPath + "\\opengl32.dll")) // if file does not already exist, copy it over
                    System.IO.File.Copy(openglFix, MOHAAPath + "\\opengl32.dll");
                copied = true;
            }
        
            // If neither source exists, the method prints nothing.
            if(copied)
            {
                Console.WriteLine();
                Console.WriteLine(@"OpenGL fix successfully applied. MOHAA should now work on your computer");
            }
        }

        private static void determineOpenGlFixMightBeNeeded()
        {
            Console.WriteLine("Primary video card has been detected as: " + primaryGraphicsCard);

            Console.WriteLine();

            if (graphicsCards.Count > 0)
            {
                Console.WriteLine(@"Full list of detected video cards:");

                Console.WriteLine();
            }

            foreach(string graphicsCard in graphicsCards)
            {
                Console.WriteLine(graphicsCard);

                // The match is case-insensitive, so "Intel(R) HD Graphics 4000" qualifies.
                if(graphicsCard.ToLower().Contains("intel") && graphicsCard.ToLower().Contains("hd graphics"))
                {
                    // The model is taken as the last space-separated token. "... HD Graphics 4000"
                    // parses to 4000 and is flagged. "... HD Graphics 620" parses to 620 and is
                    // not. A name ending in "Graphics" fails to parse and is skipped.
                    string[] splitted = graphicsCard.Split(' ');
                    string lastpart = splitted[splitted.Length - 1];
                    int modelNumber;
                    if (int.TryParse(lastpart, out modelNumber))
                    {
                        if (modelNumber >= 3000) // 3000 and above contain the offending graphics card :(
                        {
                            intelHDGraphicsExist = true;
                        }
                    }
                }
            }
        }

        private static void getGraphicsCard()
        {
            // Both the searcher and the result collection are disposed when the loop ends.
            using (ManagementObjectSearcher query = new ManagementObjectSearcher(@"SELECT * FROM Win32_VideoController"))
            using (ManagementObjectCollection results = query.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    PropertyData CurrentBitsPerPixel = mo.Properties["CurrentBitsPerPixel"];
                    PropertyData Description = mo.Properties["Description"];

                    // Every controller is listed whether or not it is active, which is what the
                    // single-card count depends on; one with no description is listed as "".
                    graphicsCards.Add(Convert.ToString(Description.Value));

                    // Every controller with a non-null current bit depth overwrites the primary
                    // card, so the last such one in query order wins.
                    if (CurrentBitsPerPixel != null && Description != null)
                    {
                        if (CurrentBitsPerPixel.Value != null)
                            primaryGraphicsCard = Convert.ToString(Description.Value);
                    }
                }
            }
        }
    }
}
