// Stand-in for the measurement host's MAL API: only the members that the plug-in and the host
// stand-in (stubs/MalTester) use. The real host program cannot be had here.
using System.Collections.Generic;

namespace IPETRONIK.Shared.Types
{
    /// <summary>Data types of host channels.</summary>
    public enum DataType { Boolean, UInt8, Int8, UInt16, Int16, UInt32, Int32, Float }
}

namespace IPETRONIK.IPEmotion.Acquisition.MalApi
{
    /// <summary>Behaviour class that the host binds to a node of the plug-in's description.</summary>
    public interface IMalNodeExtension
    {
        void InitAfterUserCreate();
        void InitAfterLoad();
        void CleanupBeforeUserDelete();
        IMalNode MalNode { get; set; }
    }

    /// <summary>Extension of the configuration root; the hardware and acquisition calls.</summary>
    public interface IMalConfigurationExtension
    {
        void PreInitHardware();
        void PostInitHardware();
        void PreResetHardware();
        void PostResetHardware();
        void PostDetectHardware();
        void PreStartAcquisition();
        void PostStartAcquisition();
        void PreStopAcquisition();
        void PostStopAcquisition();
        void PreSyncHardware();
        void PostSyncHardware();
    }

    /// <summary>Description of the loaded plug-in.</summary>
    public interface IMalDescription
    {
        string ApplicationDataDirectory { get; }
    }

    /// <summary>Node of the host's configuration tree.</summary>
    public interface IMalNode
    {
        string TypeName { get; }
        string Name { get; set; }
        string Comment { get; set; }
        bool Active { get; set; }
        IMalNode ParentMalNode { get; }
        List<IMalNode> ChildMalNodeList { get; }
        IMalNode MalSystem { get; }
        IMalDescription MalDescription { get; }
        List<IMalNode> GetChildListOfType(string typeName, bool recursive);
        IMalNode AddComponent(string typeName);
        void SetParameter(string name, object value);
        object GetParameter(string name);
        void TraceInformation(string text);
        void SetCurrentOperation(string text);
    }

    /// <summary>Node that carries a measured value.</summary>
    public interface IMalChannel : IMalNode
    {
        IPETRONIK.Shared.Types.DataType DataType { get; }
        int DataSize { get; }
    }

    /// <summary>Selection list that the host shows to the user.</summary>
    public interface IMalSelection
    {
        string Name { get; set; }
        int MaxCount { get; set; }
        List<IMalSelectionNode> SelectionNodeList { get; set; }
    }

    /// <summary>One entry of a selection list.</summary>
    public interface IMalSelectionNode
    {
        string Name { get; }
        string Reference { get; }
        string DataType { get; }
        string Comment { get; }
        bool Selected { get; set; }
        bool Compare(IMalChannel channel);
    }
}
