/*
 * Checks that data modules added under an S7 system get sequential addresses starting at 1, for
 * each of the six system types. Each test creates a fresh system node through the shared tester
 * from MalTesterHandler, walks down to the "Datenbausteine" container, adds one or two
 * "DataModule" nodes and reads their "address" parameter. It then deletes the whole system again.
 */
using IPETRONIK.IPEmotion.Acquisition.MalTestApi;
using NUnit.Framework;

namespace SiemensPlc.Configuration.Tests
{
  [TestFixture]
  public class DataModuleTest
  {
    /// <summary>
    /// NUnit feeds each entry to the tests through ValueSource, so every test here runs once per
    /// system type, six times in all.
    /// </summary>
    public static string[] SystemTypeNames = new string[] {
      "S7 NET-LINK-PRO",
      "S7 NET-LINK-USB",
      "S7 PG-PC",
      "S7 SOFTING",
      "S7 TCP-IP TIA",
      "S7 TCP-IP"
    };

    [Test]
    public void InitAfterUserCreate_AddOne_AddressIsOne(
      [ValueSource("SystemTypeNames")] string systemTypeName)
    {
      //Arrange
      IMalTestNode systemNode = MalTesterHandler.Tester.MalConfiguration.AddSubSystem(systemTypeName, null);
      Assert.IsNotNull(systemNode);

      IMalTestNode dataModuleContainer = null;
      // Both "S7 TCP-IP" and "S7 TCP-IP TIA" match this prefix and hold the container directly
      // under the system node; the other types nest it inside an "S7" child.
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
      
      //Assert
      Assert.AreEqual(1, dataModule.GetParameterValue("address"));

      //housekeeping...
      MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(systemNode);
    }

    [Test]
    public void InitAfterUserCreate_AddTwo_AddressIsIncremented(
      [ValueSource("SystemTypeNames")] string systemTypeName)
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
      // The second module is added to the same container, so its address is expected to be one
      // past the first: 1, then 2.
      IMalTestNode dataModule2 = dataModuleContainer.AddSubSystem("DataModule", null);
      Assert.IsNotNull(dataModule2);

      //Assert
      Assert.AreEqual(1, dataModule.GetParameterValue("address"));
      Assert.AreEqual(2, dataModule2.GetParameterValue("address"));

      //housekeeping...
      MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(systemNode);
    }
  }
}
