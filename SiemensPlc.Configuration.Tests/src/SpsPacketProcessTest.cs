/*
 * Checks the start addresses given to typed packets added under a data module, across every S7
 * system type. Each test builds a fresh system, finds the "Datenbausteine" container, adds a
 * "DataModule" and then one or two packets of a given type. It reads "bitAddress" or "byteAddress"
 * and deletes the system again. Bool packets are placed by bit; the other types are placed by byte
 * and advance by the type's length.
 */
using IPETRONIK.IPEmotion.Acquisition.MalTestApi;
using NUnit.Framework;
using System;
using System.Collections.Generic;


namespace SiemensPlc.Configuration.Tests
{
  [TestFixture]
  public class SpsPacketProcessTest
  {
    /// <summary>
    /// Combined with a packet-type source, NUnit runs each test for every pairing: six systems by
    /// one bit type gives 6 cases, and six systems by six byte types gives 36.
    /// </summary>
    public static string[] SystemTypeNames = new string[] {
      "S7 NET-LINK-PRO",
      "S7 NET-LINK-USB",
      "S7 PG-PC",
      "S7 SOFTING",
      "S7 TCP-IP TIA",
      "S7 TCP-IP"
    };

    /// <summary>
    /// Only the bool packet is placed by bit address, so it gets its own source.
    /// </summary>
    public static string[] BitAddressPacketTypeNames = new string[] {
      "DataModuleBool",
    };

    /// <summary>
    /// Packet types placed by byte address; each one needs an entry in lengthMapper below.
    /// </summary>
    public static string[] ByteAddressPacketTypeNames = new string[] {
      "DataModuleByte",
      "DataModuleWord",
      "DataModuleDword",
      "DataModuleInt",
      "DataModuleDint",
      "DataModuleReal"
    };

    /// <summary>
    /// Runs six times, once per system type, always with the single bool packet type.
    /// </summary>
    [Test]
    public void InitAfterUserCreate_AddBoolOne_BitAddressIsOne(
      [ValueSource("SystemTypeNames")] string systemTypeName,
      [ValueSource("BitAddressPacketTypeNames")] string packetTypeName)
    {
      //Arrange
      IMalTestNode systemNode = MalTesterHandler.Tester.MalConfiguration.AddSubSystem(systemTypeName, null);
      Assert.IsNotNull(systemNode);
      
      IMalTestNode dataModuleContainer = null;
      // Both TCP-IP variants match this prefix and keep the container directly under the system;
      // the others nest it inside an "S7" child.
      if (systemTypeName.StartsWith("S7 TCP-IP"))
      {
        dataModuleContainer = systemNode.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
      }
      else
      {
        IMalTestNode s7Container = systemNode.ChildTestMalNodeList.Find(x => x.Name == "S7");
        Assert.IsNotNull(s7Container);
        dataModuleContainer = s7Container.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
      }
      Assert.IsNotNull(dataModuleContainer);
      IMalTestNode dataModule = dataModuleContainer.AddSubSystem("DataModule", null);
      Assert.IsNotNull(dataModule);
      // The packet is added under the data module, not under the container, so its address is
      // counted within that module; the first is expected at bit 0.
      IMalTestNode packetProxy = dataModule.AddSubSystem(packetTypeName, null);
      Assert.IsNotNull(packetProxy);
      
      //Assert
      Assert.AreEqual(0, packetProxy.GetParameterValue("bitAddress"));

      //housekeeping...
      MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(systemNode);
    }

    [Test]
    public void InitAfterUserCreate_AddTwo_BitAddressIsIncremented(
      [ValueSource("SystemTypeNames")] string systemTypeName,
      [ValueSource("BitAddressPacketTypeNames")] string packetTypeName)
    {
      //Arrange
      IMalTestNode systemNode = MalTesterHandler.Tester.MalConfiguration.AddSubSystem(systemTypeName, null);
      Assert.IsNotNull(systemNode);

      IMalTestNode dataModuleContainer = null;
      if (systemTypeName.StartsWith("S7 TCP-IP"))
      {
        dataModuleContainer = systemNode.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
      }
      else
      {
        IMalTestNode s7Container = systemNode.ChildTestMalNodeList.Find(x => x.Name == "S7");
        Assert.IsNotNull(s7Container);
        dataModuleContainer = s7Container.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
      }
      Assert.IsNotNull(dataModuleContainer);
      IMalTestNode dataModule = dataModuleContainer.AddSubSystem("DataModule", null);
      Assert.IsNotNull(dataModule);
      IMalTestNode packetProxy = dataModule.AddSubSystem(packetTypeName, null);
      Assert.IsNotNull(packetProxy);
      // A second bool packet in the same module should take the next bit: 0 for the first packet,
      // 1 for this one.
      IMalTestNode packetProxy2 = dataModule.AddSubSystem(packetTypeName, null);
      Assert.IsNotNull(packetProxy2);

      //Assert
      Assert.AreEqual(0, packetProxy.GetParameterValue("bitAddress"));
      Assert.AreEqual(1, packetProxy2.GetParameterValue("bitAddress"));

      //housekeeping...
      MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(systemNode);
    }

    [Test]
    public void InitAfterUserCreate_AddOne_ByteAddressIsOne(
      [ValueSource("SystemTypeNames")] string systemTypeName,
      [ValueSource("ByteAddressPacketTypeNames")] string packetTypeName)
    {
      //Arrange
      IMalTestNode systemNode = MalTesterHandler.Tester.MalConfiguration.AddSubSystem(systemTypeName, null);
      Assert.IsNotNull(systemNode);

      // Declared without an initial value; both branches assign it, which the compiler requires
      // before the null check reads it.
      IMalTestNode dataModuleContainer;
      if (systemTypeName.StartsWith("S7 TCP-IP"))
      {
        dataModuleContainer = systemNode.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
      }
      else
      {
        IMalTestNode s7Container = systemNode.ChildTestMalNodeList.Find(x => x.Name == "S7");
        Assert.IsNotNull(s7Container);
        dataModuleContainer = s7Container.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
      }
      Assert.IsNotNull(dataModuleContainer);
      IMalTestNode dataModule = dataModuleContainer.AddSubSystem("DataModule", null);
      Assert.IsNotNull(dataModule);
      IMalTestNode packetProxy = dataModule.AddSubSystem(packetTypeName, null);
      Assert.IsNotNull(packetProxy);

      //Assert
      Assert.AreEqual(0, packetProxy.GetParameterValue("byteAddress"));

      //housekeeping...
      MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(systemNode);
    }

    [Test]
    public void InitAfterUserCreate_AddTwo_ByteAddressIsIncremented(
      [ValueSource("SystemTypeNames")] string systemTypeName,
      [ValueSource("ByteAddressPacketTypeNames")] string packetTypeName)
    {
      //Arrange
      Dictionary<string, int> lengthMapper = new Dictionary<string, int>
      {
        { "DataModuleByte", 1 },
        { "DataModuleWord", 2 },
        { "DataModuleDword", 4 },
        { "DataModuleInt", 2 },
        { "DataModuleDint", 4 },
        { "DataModuleReal", 4 }
      };
      IMalTestNode systemNode = MalTesterHandler.Tester.MalConfiguration.AddSubSystem(systemTypeName, null);
      Assert.IsNotNull(systemNode);

      IMalTestNode dataModuleContainer;
      if (systemTypeName.StartsWith("S7 TCP-IP"))
      {
        dataModuleContainer = systemNode.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
      }
      else
      {
        IMalTestNode s7Container = systemNode.ChildTestMalNodeList.Find(x => x.Name == "S7");
        Assert.IsNotNull(s7Container);
        dataModuleContainer = s7Container.ChildTestMalNodeList.Find(x => x.Name == "Datenbausteine");
      }
      Assert.IsNotNull(dataModuleContainer);
      IMalTestNode dataModule = dataModuleContainer.AddSubSystem("DataModule", null);
      Assert.IsNotNull(dataModule);
      IMalTestNode packetProxy = dataModule.AddSubSystem(packetTypeName, null);
      Assert.IsNotNull(packetProxy);
      // The second packet should follow the first directly. For DataModuleWord the first sits at
      // byte 0 and this one at 0 + 2 = 2; for DataModuleReal this one sits at 4.
      IMalTestNode packetProxy2 = dataModule.AddSubSystem(packetTypeName, null);
      Assert.IsNotNull(packetProxy2);
      
      //Assert
      Assert.AreEqual(0, packetProxy.GetParameterValue("byteAddress"));
      Assert.AreEqual(lengthMapper[packetTypeName], packetProxy2.GetParameterValue("byteAddress"));

      //housekeeping...
      MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(systemNode);
    }
  }
}
