// The start: does the host program's part through the host stand-in (stubs/MalTester), the way
// the measurement host loads the plug-in, so that each job of the plug-in can be run by hand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IPETRONIK.IPEmotion.Acquisition.MalApi;
using IPETRONIK.IPEmotion.Acquisition.MalTestApi;
using IPETRONIK.IPEmotion.Acquisition.MalTester;

namespace SiemensPlc.Example
{
    /// <summary>
    /// Each run works on one system the tool adds itself, or one configuration it loads, and exits
    /// with 2 for a usage error or unknown system type, 1 when a plug-in call reports an error, and
    /// 0 otherwise.
    /// </summary>
    static class Program
    {
        const string Usage = "usage: SiemensPlc.Example.exe symboltable|s7project|tiaproject \"<system type>\" FILE [entry name ...]\n" +
            "       SiemensPlc.Example.exe add \"<system type>\" TYPE ...\n" +
            "       SiemensPlc.Example.exe export CONFIGURATION OUTPUT";

        static int Main(string[] args)
        {
            var tester = new MalTester();
            // LoadMal is given the folder of this executable, with a trailing separator, so the
            // plug-in is looked for next to the tool.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            // Every command needs at least three arguments, and nothing can run if the plug-in
            // fails to load, so both cases print the usage and exit with 2.
            if (args.Length < 3 || !tester.LoadMal(directory, "32495045-0001-14F7-5337-504C43202020"))
            {
                Console.WriteLine(Usage);
                return 2;
            }
            if (args[0] == "export")
            {
                // For export, args[1] is a saved configuration and args[2] the output, and the
                // first child of the loaded root is taken as the system.
                IMalTestNode root = tester.LoadConfiguration(args[1]);
                var system = (SiemensPlcObject)root.ChildTestMalNodeList[0].Extension;
                return Failed(system.ExportSelectTiaProject(args[2], new MalSelection())) ? 1 : 0;
            }

            IMalTestNode systemNode = tester.MalConfiguration.AddSubSystem(args[1], null);
            // AddSubSystem gives null for a system type the plug-in does not know, which is
            // reported instead of failing on the cast below.
            if (systemNode == null)
            {
                Console.WriteLine("unknown system type: " + args[1]);
                return 2;
            }
            // Systems with a child named "S7" keep their device there, and other systems are the
            // device themselves, as in the import tests.
            IMalTestNode deviceNode = systemNode.ChildTestMalNodeList.Find(x => x.Name == "S7") ?? systemNode;
            var device = (SiemensPlcObject)deviceNode.Extension;
            string file = args[2];
            switch (args[0])
            {
                // For "add", the list of types starts at args[2], so the FILE position holds the
                // first type and the variable file goes unused.
                case "add":
                    IMalTestNode blocks = deviceNode.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
                    IMalTestNode block = null;
                    foreach (string type in args.Skip(2))
                    {
                        // A DataModule goes under "Datenbausteine" and any other type under the
                        // last DataModule added, so "add \"S7 TCP-IP\" DataModule DataModuleInt"
                        // makes a block and then a channel in it. A channel type before any
                        // DataModule has no parent and stops the run with "cannot add".
                        IMalTestNode parent = type == "DataModule" ? blocks : block;
                        IMalTestNode node = parent == null ? null : parent.AddSubSystem(type, null);
                        if (node == null)
                        {
                            Console.WriteLine("cannot add " + type);
                            return 1;
                        }
                        block = type == "DataModule" ? node : block;
                    }
                    break;
                case "symboltable":
                case "s7project":
                case "tiaproject":
                    var selection = new MalSelection();
                    string error = args[0] == "symboltable" ? device.SelectSymbolTable(file, selection)
                        : args[0] == "s7project" ? device.SelectS7Project(file, selection)
                        : device.SelectTiaProject(file, selection);
                    if (Failed(error))
                    {
                        return 1;
                    }
                    // Entry names follow the file, and when none are given every entry is
                    // selected.
                    string[] names = args.Skip(3).ToArray();
                    foreach (IMalSelectionNode entry in selection.SelectionNodeList)
                    {
                        entry.Selected = names.Length == 0 || names.Contains(entry.Name);
                    }
                    // Only the symbol table has its own import call, while S7 and TIA projects
                    // both go through ImportS7Project, after the Selected flags have been set.
                    if (Failed(args[0] == "symboltable" ? device.ImportSymbolTable(file) : device.ImportS7Project(file)))
                    {
                        return 1;
                    }
                    var channels = new List<IMalChannel>();
                    CollectChannels(device.MalNode, channels);
                    Console.WriteLine("{0}: {1} entries", selection.Name, selection.SelectionNodeList.Count);
                    foreach (IMalSelectionNode entry in selection.SelectionNodeList)
                    {
                        // An entry gets "[x]" when any channel found below the device compares
                        // equal to it. Tabs in the reference become spaces so each entry prints on
                        // one line.
                        Console.WriteLine("{0} {1}  {2}  {3}  {4}", channels.Any(entry.Compare) ? "[x]" : "[ ]",
                            entry.Name, entry.Reference.Replace('\t', ' '), entry.DataType, entry.Comment);
                    }
                    break;
                default:
                    Console.WriteLine(Usage);
                    return 2;
            }
            // The tree is printed after both "add" and a successful import. The other paths have
            // already returned.
            PrintTree(device.MalNode, 0);
            return 0;
        }

        /// <summary>
        /// A null or empty text means success, and any other text is printed as the error.
        /// </summary>
        static bool Failed(string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                return false;
            }
            Console.WriteLine(error);
            return true;
        }

        /// <summary>
        /// Depth-first, so channels inside data blocks are collected as well as those directly
        /// below an area node.
        /// </summary>
        static void CollectChannels(IMalNode node, List<IMalChannel> channels)
        {
            foreach (IMalNode child in node.ChildMalNodeList)
            {
                if (child is IMalChannel)
                {
                    channels.Add((IMalChannel)child);
                }
                CollectChannels(child, channels);
            }
        }

        static void PrintTree(IMalNode node, int depth)
        {
            // Only the parameters whose value gives a non-empty string are printed, always in this
            // order, behind the node indented two spaces per level.
            string parameters = string.Concat(new[] { "address", "byteAddress", "bitAddress", "path" }
                .Where(name => !string.IsNullOrEmpty(node.GetParameter(name)?.ToString()))
                .Select(name => " " + name + "=" + node.GetParameter(name)));
            Console.WriteLine("{0}{1} [{2}]{3}", new string(' ', depth * 2), node.Name, node.TypeName, parameters);
            foreach (IMalNode child in node.ChildMalNodeList)
            {
                PrintTree(child, depth + 1);
            }
        }
    }
}
