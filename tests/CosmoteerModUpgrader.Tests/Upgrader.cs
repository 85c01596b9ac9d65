/*
 * Drives the upgrader inside the test process: it finds the private static SubMain by reflection
 * and calls it with the mod folder as the only argument. During the call, console input is a
 * reader holding the two typed answers, and output and error both go to one writer whose text is
 * returned. Test mods come from beside the test assembly and are copied into a new temp folder
 * each time, so every run starts from the same files.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.VisualBasic.FileIO;
using Xunit;

// The tests share the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CosmoteerModUpgrader.Tests
{
    /// <summary>Runs the upgrader's own flow on a mod in a fresh temp folder, with the IDs typed in.</summary>
    static class Upgrader
    {
        /// <summary>
        /// If the assembly-qualified name does not resolve, GetType gives null and the GetMethod
        /// call throws during type initialization, so every test that uses Upgrader fails.
        /// </summary>
        static readonly MethodInfo s_subMain = Type.GetType("CosmoteerModUpgrader.Program, CosmoteerModUpgrader").GetMethod("SubMain", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// AppContext.BaseDirectory is the test output folder, so Mods and Expected are read from
        /// beside the test assembly.
        /// </summary>
        public static String Data(String relativePath) => Path.Combine(AppContext.BaseDirectory, relativePath);

        /// <summary>A copy of the test mod Mods/name in a fresh temp folder.</summary>
        public static String CopyMod(String name)
        {
            // The mod sits one level under a new, uniquely named temp folder, so name plus
            // "_upgraded" also lands in that temp folder. CopyDirectory copies the whole tree.
            String folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            FileSystem.CopyDirectory(Data(Path.Combine("Mods", name)), folder);
            return folder;
        }

        /// <summary>A mod in a fresh temp folder that holds only this mod.txt.</summary>
        public static String NewMod(String modTxt)
        {
            String folder = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "Mod")).FullName;
            File.WriteAllText(Path.Combine(folder, "mod.txt"), modTxt);
            return folder;
        }

        /// <summary>Starts the upgrade with the folder as its argument, and gives what it printed.</summary>
        public static String Run(String folder)
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            TextWriter error = Console.Error;
            StringWriter printed = new StringWriter();
            // The two lines are read as the upgrader's answers, and the tests expect them to
            // become the ID "tester.mymod".
            Console.SetIn(new StringReader("tester\nmymod\n"));
            Console.SetOut(printed);
            // Error output goes to the same writer, so refusal messages show up in the returned
            // text whichever stream prints them.
            Console.SetError(printed);
            try
            {
                // Any exception from SubMain comes out wrapped in a TargetInvocationException, and
                // the finally block restores the console even then.
                s_subMain.Invoke(null, new Object[] { new[] { folder } });
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
                Console.SetError(error);
            }
            return printed.ToString();
        }

        /// <summary>Upgrades a copy of the test mod and gives the text of one file of the upgraded copy.</summary>
        public static String Upgraded(String mod, String file)
        {
            String folder = CopyMod(mod);
            Run(folder);
            return File.ReadAllText(Path.Combine(folder + "_upgraded", file));
        }
    }
}
