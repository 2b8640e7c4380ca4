// Stand-in for the measurement host program, which cannot be had here: the test interfaces
// through which the tests and the example program drive the host (see DESIGN.md).
using System.Collections.Generic;

namespace IPETRONIK.IPEmotion.Acquisition.MalTestApi
{
    /// <summary>Node of the host's configuration tree, as a test sees it.</summary>
    public interface IMalTestNode
    {
        string Name { get; }
        /// <summary>The plug-in's extension instance bound to the node.</summary>
        object Extension { get; }
        List<IMalTestNode> ChildTestMalNodeList { get; }
        /// <summary>Creates a child as a user would; the stand-in does not use the template.</summary>
        IMalTestNode AddSubSystem(string typeName, IMalTestChannel template);
        /// <summary>The node's parameter, else the public property of that name on the extension.</summary>
        object GetParameterValue(string name);
    }

    /// <summary>Channel node.</summary>
    public interface IMalTestChannel : IMalTestNode { }
}
