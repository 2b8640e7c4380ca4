/*
 * Checks, for each of the six S7 system types, that a newly added system node reports its own type
 * name through the "MalNodeTypeName" parameter, then deletes the node.
 */
using IPETRONIK.IPEmotion.Acquisition.MalTestApi;
using NUnit.Framework;

namespace SiemensPlc.Configuration.Tests
{
  [TestFixture]
  public class SpsSystemTest
  {
    public static string[] SystemTypeNames = new string[] {
      "S7 NET-LINK-PRO",
      "S7 NET-LINK-USB",
      "S7 PG-PC",
      "S7 SOFTING",
      "S7 TCP-IP TIA",
      "S7 TCP-IP"
    };

    [Test]
    public void MalNodeTypeName_CheckValue_ValueAsExpected(
      [ValueSource("SystemTypeNames")] string systemTypeName)
    {
      //Arrange
      IMalTestNode systemNode = MalTesterHandler.Tester.MalConfiguration.AddSubSystem(systemTypeName, null);
      Assert.IsNotNull(systemNode);

      //Act and Assert
      Assert.DoesNotThrow(delegate { systemNode.GetParameterValue("MalNodeTypeName"); });
      Assert.AreEqual(systemTypeName, systemNode.GetParameterValue("MalNodeTypeName"));

      //housekeeping...
      MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(systemNode);
    }
  }
}
