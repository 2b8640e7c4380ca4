/*
 * Loads the MAL under test once for this namespace's tests and exposes it through the static
 * Tester property. NUnit creates this SetUpFixture before the fixtures run. Its constructor first
 * resolves the data directory, then hooks assembly resolution so the tester DLL can be found in
 * its own folder, and only then calls Init to load the MAL from the test assembly's directory. The
 * GetParameter helpers read a node parameter and cast it to the requested type.
 */
using IPETRONIK.IPEmotion.Acquisition.MalTester;
using IPETRONIK.IPEmotion.Acquisition.MalTestApi;
using NUnit.Framework;
using System;
using System.IO;
using System.Reflection;

namespace SiemensPlc.Configuration.Tests
{
  [SetUpFixture]
  public class MalTesterHandler
  {
    static MalTester _tester = null;

    public static string DataDirectory { get; private set; }

    public MalTesterHandler()
    {
      // Path.GetFullPath resolves this against the current working directory, so the External
      // folder must sit two levels above it.
      DataDirectory = @"..\..\External\Data";
      DataDirectory = Path.GetFullPath(DataDirectory);
      Assert.IsTrue(Directory.Exists(DataDirectory));
      DataDirectory += Path.DirectorySeparatorChar;

      //set eventhandler to resolve dll-dependencies later if required...
      AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
      AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

      String directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      directory += Path.DirectorySeparatorChar;
      Init(directory);
    }

    ~MalTesterHandler()
    {
      AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
    }

    private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
      if (args.Name.Contains("IPETRONIK.IPEmotion.Acquisition.MalTester"))
      {
        String location = @"..\..\External\Tester";
        location = Path.GetFullPath(location);
        Assert.IsTrue(Directory.Exists(location));
        if (!location.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
          location += Path.DirectorySeparatorChar;
        }
        String file = location + "IPETRONIK.IPEmotion.Acquisition.MalTester.dll";
        Assert.IsTrue(File.Exists(file));
        return Assembly.LoadFrom(file);
      }
      // Returning null leaves every other assembly to the runtime's normal resolution.
      return null;
    }

    void Init(String sourceDirectory)
    {
      _tester = new MalTester();
      // A failed load clears _tester so the assertion below fails setup instead of leaving an
      // unloaded tester in use.
      if (false == _tester.LoadMal(sourceDirectory, "32495045-0001-14F7-5337-504C43202020"))
      {
        _tester = null;
      }
      Assert.IsNotNull(_tester);
    }

    public static MalTester Tester
    {
      get { return _tester; }
    }

    public static bool GetParameterBool(IMalTestNode malNode, string parameterName)
    {
      bool result = false;
      // The cast unboxes, so it throws unless the stored value is exactly a bool (a boxed int
      // fails too); DoesNotThrow turns that into a test failure. The other helpers follow the same
      // pattern.
      Assert.DoesNotThrow(delegate { result = (bool)malNode.GetParameterValue(parameterName); });
      return result;
    }

    public static Byte GetParameterByte(IMalTestNode malNode, string parameterName)
    {
      Byte result = 0;
      Assert.DoesNotThrow(delegate { result = (Byte)malNode.GetParameterValue(parameterName); });
      return result;
    }

    public static UInt32 GetParameterUint(IMalTestNode malNode, string parameterName)
    {
      UInt32 result = 0;
      Assert.DoesNotThrow(delegate { result = (UInt32)malNode.GetParameterValue(parameterName); });
      return result;
    }

    public static Double GetParameterDouble(IMalTestNode malNode, string parameterName)
    {
      Double result = 0;
      Assert.DoesNotThrow(delegate { result = (Double)malNode.GetParameterValue(parameterName); });
      return result;
    }

    public static String GetParameterString(IMalTestNode malNode, string parameterName)
    {
      String result = string.Empty;
      Assert.DoesNotThrow(delegate { result = malNode.GetParameterValue(parameterName).ToString(); });
      return result;
    }
  }
}
