using System.Collections.Generic;
using System.Linq;
using IPETRONIK.IPEmotion.Acquisition.MalApi;
using IPETRONIK.IPEmotion.Acquisition.MalTestApi;
using NUnit.Framework;

namespace SiemensPlc.Configuration.Tests
{
  /// <summary>
  /// Select and import of symbol tables, S7 projects and TIA projects on a system that the host
  /// builds, and Compare of the entries with the channels the import made.
  /// </summary>
  [TestFixture]
  public class ImportTests
  {
    IMalTestNode systemNode;

    /// <summary>The device of a new system: its child "S7" where it has one, else the system.</summary>
    SiemensPlcObject Device(string systemTypeName)
    {
      systemNode = MalTesterHandler.Tester.MalConfiguration.AddSubSystem(systemTypeName, null);
      IMalTestNode device = systemNode.ChildTestMalNodeList.Find(x => x.Name == "S7") ?? systemNode;
      return (SiemensPlcObject)device.Extension;
    }

    [TearDown]
    public void Teardown()
    {
      MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(systemNode);
    }

    static IEnumerable<IMalNode> All(IMalNode node)
    {
      return node.ChildMalNodeList.SelectMany(x => new[] { x }.Concat(All(x)));
    }

    /// <summary>Every node below the device as "parent/name type address" or "parent/name type byte.bit path".</summary>
    static List<string> Tree(SiemensPlcObject device)
    {
      return All(device.MalNode).Select(x => x.ParentMalNode.Name + "/" + x.Name + " " + x.TypeName + " " +
        (x.GetParameter("address") ?? x.GetParameter("byteAddress") + "." + x.GetParameter("bitAddress") + " " + x.GetParameter("path"))).ToList();
    }

    static void Select(IMalSelection selection, params string[] names)
    {
      selection.SelectionNodeList.ForEach(x => x.Selected = names.Contains(x.Name));
    }

    [Test]
    public void SymbolTable_SelectAndImport_ChannelsAndDataBlockAtTheirAddresses()
    {
      SiemensPlcObject device = Device("S7 TCP-IP");
      string file = MalTesterHandler.DataDirectory + "SymbolTable.txt";
      IMalSelection selection = new MalSelectionTestClass();

      Assert.IsEmpty(device.SelectSymbolTable(file, selection));
      // The unknown area, the address that does not parse and the line after the blank line are left out.
      CollectionAssert.AreEqual(new[] { "Start", "Stop", "Speed", "Level", "Valve", "Recipe" }, selection.SelectionNodeList.Select(x => x.Name));
      Select(selection, "Start", "Speed", "Level", "Valve", "Recipe");
      Assert.IsEmpty(device.ImportSymbolTable(file));

      List<string> tree = Tree(device);
      CollectionAssert.IsSubsetOf(new[] {
        "Inputs/Start InputBool 0.3 ", "Marker/Speed MarkerInt 10.0 ", "PeripheryInputs/Level PeripheryInputWord 256.0 ",
        "Outputs/Valve OutputBool 2.7 ", "Datenbausteine/Recipe DataModule 12" }, tree);
      Assert.IsFalse(tree.Any(x => x.Contains("Stop")));
    }

    [Test]
    public void S7Project_SelectAndImport_ChannelsDataBlocksAndCompare()
    {
      SiemensPlcObject device = Device("S7 PG-PC");
      string file = MalTesterHandler.DataDirectory + "S7Project.xml";
      IMalSelection selection = new MalSelectionTestClass();

      Assert.IsEmpty(device.SelectS7Project(file, selection));
      // Symbols sorted by name, then the DB list; the FC symbol and the CHAR symbol are left out.
      CollectionAssert.AreEqual(new[] { "Recipe", "Speed", "Start", "Weight", "Ready" }, selection.SelectionNodeList.Select(x => x.Name));
      Select(selection, "Recipe", "Start", "Speed", "Weight", "Ready");
      Assert.IsEmpty(device.ImportS7Project(file));

      CollectionAssert.IsSubsetOf(new[] {
        "Inputs/Start InputBool 0.3 ", "Marker/Speed MarkerInt 10.0 ", "Datenbausteine/Recipe DataModule 12",
        "Datenbausteine/DB-20 DataModule 20", "DB-20/Weight DataModuleReal 2.0 ", "DB-20/Ready DataModuleBool 6.1 " }, Tree(device));

      // The area entries and the data-block entries each find their channel; the data block itself is no channel.
      List<IMalChannel> channels = All(device.MalNode).OfType<IMalChannel>().ToList();
      CollectionAssert.AreEqual(new[] { false, true, true, true, true }, selection.SelectionNodeList.Select(x => channels.Any(x.Compare)));
    }

    [TestCase("S7 TCP-IP TIA", 96)]
    [TestCase("S7 TCP-IP", 56)]
    public void TiaProject_SelectAndImport_ChannelsInBlocksNamedAfterTheBlock(string systemTypeName, int count)
    {
      SiemensPlcObject device = Device(systemTypeName);
      string file = MalTesterHandler.DataDirectory + "IPE_Test_Duesseldorf.ap13";
      IMalSelection selection = new MalSelectionTestClass();

      Assert.IsEmpty(device.SelectTiaProject(file, selection));
      // The block "Recipe" has no absolute addresses: only "S7 TCP-IP TIA" systems offer its entries.
      Assert.AreEqual(count, selection.SelectionNodeList.Count);
      Assert.AreEqual(systemTypeName == "S7 TCP-IP TIA", selection.SelectionNodeList.Any(x => x.Reference == "\"Recipe\""));
      Select(selection, "Lamp", "Bits[10]", "Motor.Speed", "Set point");
      Assert.IsEmpty(device.ImportS7Project(file));

      CollectionAssert.IsSubsetOf(new[] {
        "Outputs/Lamp OutputBool 0.5 \"Lamp\"", "Datenbausteine/\"Data\" DataModule 1",
        "\"Data\"/Bits[10] DataModuleBool 1.2 \"Data\".Bits[10]", "\"Data\"/Motor.Speed DataModuleInt 22.0 \"Data\".Motor.Speed",
        "\"Data\"/Set point DataModuleReal 48.0 \"Data\".\"Set point\"" }, Tree(device));
    }

    [Test]
    public void ErrorPaths_GiveTheErrorText()
    {
      SiemensPlcObject device = Device("S7 TCP-IP TIA");

      Assert.IsNotEmpty(device.ExportSelectTiaProject(MalTesterHandler.DataDirectory + "export.agl", new MalSelectionTestClass()));
      Assert.IsNotEmpty(device.ImportSymbolTable(MalTesterHandler.DataDirectory + "SymbolTable.txt"));
      Assert.IsNotEmpty(device.SelectSymbolTable(MalTesterHandler.DataDirectory + "missing.txt", new MalSelectionTestClass()));
      Assert.IsNotEmpty(device.SelectS7Project(MalTesterHandler.DataDirectory + "invalid.agl", new MalSelectionTestClass()));
    }
  }
}
