using NUnit.Framework;
using IPETRONIK.IPEmotion.Acquisition.MalApi;
using IPETRONIK.IPEmotion.Acquisition.MalTestApi;

namespace SiemensPlc.Configuration.Tests
{
    [TestFixture]
    public class SiemensPlcObjectTiaTests
    {
        // generic test case objects to be initialized with each test case
        protected IMalTestNode SystemNode;
        protected SiemensPlcObject TiaSystem;

        /// <summary>
        /// Each name runs as its own case in every test that takes ValidTestFileNames; the files
        /// must exist in MalTesterHandler.DataDirectory.
        /// </summary>
        protected static string[] ValidTestFileNames = { "IPE_Test_Duesseldorf.ap13", "IPE_Test_Duesseldorf.agl" };

        [SetUp]
        public void Setup()
        {
            // create a fresh subsystem instance for each test
            SystemNode = MalTesterHandler.Tester.MalConfiguration.AddSubSystem("S7 TCP-IP TIA", (IMalTestChannel)null);
            Assert.IsNotNull(SystemNode);
            // A null here means the node's extension is not a SiemensPlcObject, so every test in
            // the fixture would fail.
            TiaSystem = SystemNode.Extension as SiemensPlcObject;
            Assert.IsNotNull(TiaSystem);
        }

        [TearDown]
        public void Teardown()
        {
            // clean up
            MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(SystemNode);
        }

        [Test]
        public void SelectTiaProject_CheckResultWithNotExistingFile_NotEmpty()
        {
            // create selection object & prepare data object
            IMalSelection tiaSelection = new MalSelectionTestClass();

            // specify data source
            var error = TiaSystem.SelectTiaProject(MalTesterHandler.DataDirectory + "test", tiaSelection);

            // The path "test" has no matching file, so SelectTiaProject must return a non-empty
            // error text rather than throw.
            Assert.IsNotEmpty(error);
        }

        [Test]
        public void SelectTiaProject_CheckResultWithInvalidFile_IsNotEmpty([Values("invalid.agl")] string fileName)
        {
            // create selection object & prepare data object
            IMalSelection tiaSelection = new MalSelectionTestClass();

            // specify data source
            var error = TiaSystem.SelectTiaProject(MalTesterHandler.DataDirectory + fileName, tiaSelection);

            // The file exists but is not a usable project, so an error text is expected here too.
            Assert.IsNotEmpty(error);
        }

        [Test]
        public void SelectTiaProject_CheckResultWithValidFile_IsEmpty([ValueSource("ValidTestFileNames")] string fileName)
        {
            // create selection object & prepare data object
            IMalSelection tiaSelection = new MalSelectionTestClass();

            // specify data source
            var error = TiaSystem.SelectTiaProject(MalTesterHandler.DataDirectory + fileName, tiaSelection);

            Assert.IsEmpty(error);
        }

        [Test]
        public void SelectTiaProject_CheckReturnedSelectionData_AsExpected([ValueSource("ValidTestFileNames")] string fileName)
        {
            // create selection object & prepare data object
            IMalSelection tiaSelection = new MalSelectionTestClass();

            // specify data source
            var error = TiaSystem.SelectTiaProject(MalTesterHandler.DataDirectory + fileName, tiaSelection);

            Assert.IsEmpty(error);
            // int.MaxValue means the selection places no limit on how many signals may be picked.
            Assert.AreEqual(int.MaxValue, tiaSelection.MaxCount);
            Assert.IsNotEmpty(tiaSelection.Name);
            // Both valid files are expected to offer exactly 96 signals, so the .ap13 project and
            // its .agl export must stay in step.
            Assert.AreEqual(96, tiaSelection.SelectionNodeList.Count);
        }

        [Test]
        public void SelectTiaProject_CheckHugeProjectReturnedSelectionData_AsExpected()
        {
            // create selection object & prepare data object
            IMalSelection tiaSelection = new MalSelectionTestClass();  
         
            // specify data source
            var error = TiaSystem.SelectTiaProject(MalTesterHandler.DataDirectory + "HugeCustomerProject.agl", tiaSelection);

            Assert.IsEmpty(error);
            Assert.AreEqual(int.MaxValue, tiaSelection.MaxCount);
            Assert.IsNotEmpty(tiaSelection.Name);
            // This count is tied to the contents of HugeCustomerProject.agl and must change with
            // that file.
            Assert.AreEqual(346586, tiaSelection.SelectionNodeList.Count);
        }

        [Test]        
        public void ExportSelectTiaProject_CheckValidExportedFile_NotEmpty()
        {
            // clean up - don't rely on what is currently in the system configuration
            MalTesterHandler.Tester.MalConfiguration.DeleteSubSystem(SystemNode);

            // load test configuration and check for valid ChildTestMalNodeList
            IMalTestNode exportTestNode = MalTesterHandler.Tester.LoadConfiguration(MalTesterHandler.DataDirectory + "IPE_Test_Duesseldorf.iac");
            Assert.IsNotNull(exportTestNode);
            Assert.IsNotEmpty(exportTestNode.ChildTestMalNodeList);
            // think SystemNode is the only child here...
            SystemNode = exportTestNode.ChildTestMalNodeList[0];

            // get the SiemensPlcObject of the loaded node
            SiemensPlcObject tiaFromConfiguration = SystemNode.Extension as SiemensPlcObject;
            Assert.IsNotNull(tiaFromConfiguration);

            // create file object & prepare data object
            var exportFileName = System.IO.Path.GetTempFileName();
            // GetTempFileName creates an empty file, so it is deleted first; a file left behind
            // after the export then shows the export wrote it, and a length above 0 shows it wrote
            // content.
            if (System.IO.File.Exists(exportFileName))
            {
                System.IO.File.Delete(exportFileName);
            }

            // create selection object & prepare data object
            IMalSelection exportSelection = new MalSelectionTestClass();

            try
            {
                // export to temp file
                var error = tiaFromConfiguration.ExportSelectTiaProject(exportFileName, exportSelection);

                // check returned error and exported file
                Assert.IsEmpty(error);
                Assert.Greater((new System.IO.FileInfo(exportFileName)).Length, 0);
            }
            finally
            {
                // clean up, also when an assertion fails
                System.IO.File.Delete(exportFileName);
            }
        }
    }
}
