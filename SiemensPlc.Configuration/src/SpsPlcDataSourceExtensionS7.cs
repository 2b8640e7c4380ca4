using IPETRONIK.IPEmotion.Acquisition.MalApi;
using IPETRONIK.Shared.Types;
using System;
using System.Reflection;

namespace SiemensPlc
{
    /// <summary>
    /// MAL device class for S7 MPC
    /// </summary>
    public class S7Device : SiemensPlcObject{
    }

    /// <summary>
    /// MAL selection node that represents one entry of the symbol table.
    /// </summary>
    public class SymbolTableEntry : IPETRONIK.IPEmotion.Acquisition.MalApi.IMalSelectionNode
    {
        /// <summary>
        /// Name of the symbol containing user defined text.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Comment for symbol containing user defined text.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Reference for symbol.
        /// Returns the datablock name if set, otherwise the address.
        /// </summary>
        public string Reference
        {
            get
            {
                // A null or empty DatablockName falls back to Address, which may itself be null.
                if (!String.IsNullOrEmpty(DatablockName))
                    return DatablockName;
                else
                    return Address;
            }
        }

        /// <summary>
        /// Address of the symbol (e.g. I 1.1).
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Data type for symbol.
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Module type name,
        /// for internal use to support MAL selection nodes.
        /// </summary>
        public string ModuleTypeName { get; set; }

        /// <summary>
        /// Channel type name,
        /// for internal use to support MAL selection nodes.
        /// </summary>
        public string ChannelTypeName { get; set; }

        /// <summary>
        /// Data type name,
        /// for internal use to support MAL selection nodes.
        /// </summary>
        public string DataTypeName { get; set; }

        /// <summary>
        /// Byte address,
        /// for internal use to support MAL selection nodes.
        /// </summary>
        public int ByteAddress { get; set; }

        /// <summary>
        /// Bit address,
        /// for internal use to support MAL selection nodes.
        /// </summary>
        public int BitAddress { get; set; }


        /// <summary>
        /// Datablock address,
        /// for internal use to support MAL selection nodes.
        /// </summary>
        public int DbAddress { get; set; }
        
        /// <summary>
        /// Path,
        /// for internal use to support MAL selection nodes.
        /// </summary>
        public string Path { get; set; }


        /// <summary>
        /// Name of the data block holding the symbol; when set it takes precedence over Address in
        /// Reference.
        /// </summary>
        public string DatablockName { get; set; }
        

        /// <summary>
        /// Flag which permits to auto check new-added channels
        /// </summary>
        public bool Selected { get; set; }

        /// <summary>
        /// Name of the program holding this symbol.
        /// </summary>
        public string ProgramName { get; set; }

        /// <summary>
        /// Compares a SymbolTableEntry object with a MAL channel to determine it's selection state.
        /// </summary>
        /// <param name="channel">The channel to be compared.</param>
        /// <returns>If a type match is found for the given MAL channel the "true" is returned else "false"</returns>
        public bool Compare(IPETRONIK.IPEmotion.Acquisition.MalApi.IMalChannel channel)
        {
            // The parameter is unboxed straight to int, so the channel must carry an int
            // "byteAddress" or the cast throws.
            if (this.ByteAddress != (int)channel.GetParameter("byteAddress"))
                return false;

            if (this.BitAddress != (int)channel.GetParameter("bitAddress"))
                return false;

            // The channel type name must equal the type the import creates, compared
            // case-sensitively: data-block entries hold it whole in ChannelTypeName
            // ("DataModuleInt"), the others as ChannelTypeName followed by DataTypeName.
            if (String.Compare(ModuleTypeName == "DataModule" ? ChannelTypeName : ChannelTypeName + DataTypeName, channel.TypeName) != 0)
                return false;

            // The data block number is checked only for channels under a DataModule; channels
            // under other parents match on byte, bit and type alone.
            if (String.Compare("DataModule", channel.ParentMalNode.TypeName) == 0)
            {
                if (this.DbAddress != (int)channel.ParentMalNode.GetParameter("address"))
                    return false;
            }
            // All checks passed, so the channel is taken as the one this entry describes.
            return true;
        }
    }

    /// <summary>
    /// MAL extension class for S7 data module
    /// </summary>
    public class DataModule : IPETRONIK.IPEmotion.Acquisition.MalApi.IMalNodeExtension
    {
        /// <summary>
        /// Implementation of the IMalExtensionNode interface
        /// </summary>
        private IPETRONIK.IPEmotion.Acquisition.MalApi.IMalNode malNode;

        /// <summary>
        /// Implementation of the IMalExtensionNode interface: Called after type instance is created by user
        /// </summary>
        public void InitAfterUserCreate()
        {
            // With an empty parent list the address parameter is left unchanged.
            int listSize = malNode.ParentMalNode.ChildMalNodeList.Count;
            if (listSize < 1)
                return;

            // The last child is taken as the highest data block, so the new one gets its address
            // plus one, e.g. after DB 12 comes DB 13; this holds only while the list is kept in
            // address order.
            IPETRONIK.IPEmotion.Acquisition.MalApi.IMalNode lastTypeInstance = (IPETRONIK.IPEmotion.Acquisition.MalApi.IMalNode)malNode.ParentMalNode.ChildMalNodeList[listSize - 1];

            // Compute and set the address of a newly created DB
            int address = (int)lastTypeInstance.GetParameter("address") + 1;
            malNode.SetParameter("address", address);
        }

        /// <summary>
        /// Implementation of the IMalExtensionNode interface: Called after plan has been loaded that contains instances of this type
        /// </summary>
        public void InitAfterLoad() {}

        /// <summary>
        /// Implementation of the IMalExtensionNode interface: Called before type instance is deleted by user
        /// </summary>
        public void CleanupBeforeUserDelete() {}
        


        /// <summary>
        /// Implementation of the IMalExtensionNode interface
        /// </summary>
        public IPETRONIK.IPEmotion.Acquisition.MalApi.IMalNode MalNode
        {
            set { this.malNode = value; }
            get { return malNode; }
        }
    }

    /// <summary>
    /// MAL extension class for SPS packet process
    /// </summary>
    public class SpsPacketProcess : IPETRONIK.IPEmotion.Acquisition.MalApi.IMalNodeExtension
    {
        /// <summary>
        /// Implementation of the IMalExtensionNode interface
        /// </summary>
        private IPETRONIK.IPEmotion.Acquisition.MalApi.IMalNode malNode;

        /// <summary>
        /// Implementation of the IMalExtensionNode interface: Called after type instance is created by user
        /// </summary>
        public void InitAfterUserCreate()
        {
            // With no children there is nothing to follow, so the address keeps whatever default
            // the node was created with.
            int listSize = malNode.ParentMalNode.ChildMalNodeList.Count;
            if (listSize < 1)
                return;

            // The new node is assumed to be in the parent list already, so the last entry may be
            // this channel itself; the cast also fails if the last child is not a channel.
            IPETRONIK.IPEmotion.Acquisition.MalApi.IMalChannel lastTypeInstance = (IPETRONIK.IPEmotion.Acquisition.MalApi.IMalChannel)malNode.ParentMalNode.ChildMalNodeList[listSize - 1];

            // Compute and set the address of a newly created channel
            if (lastTypeInstance.DataType == IPETRONIK.Shared.Types.DataType.Boolean && ((IPETRONIK.IPEmotion.Acquisition.MalApi.IMalChannel)malNode).DataType == IPETRONIK.Shared.Types.DataType.Boolean)
            {
                // The previous channel's bit address is taken as the starting point, so the new
                // Boolean shares its byte while bits 0 to 7 remain, e.g. bit 3 of byte 10 gives
                // bit 4 of byte 10.
                int bitAddress = (int)lastTypeInstance.GetParameter("bitAddress");
                if (bitAddress < 7)
                {
                    ++bitAddress;
                    malNode.SetParameter("bitAddress", bitAddress);
                    int byteAddress = (int)lastTypeInstance.GetParameter("byteAddress");
                    malNode.SetParameter("byteAddress", byteAddress);
                }
                else
                {
                    // When the previous Boolean sits on bit 7 the byte is full, so the new channel
                    // moves on by the previous channel's DataSize and its own bit address is left
                    // as it was.
                    int byteAddress = (int)lastTypeInstance.GetParameter("byteAddress") + lastTypeInstance.DataSize;
                    malNode.SetParameter("byteAddress", byteAddress);
                }
            }
            else
            {
                // Any pairing that is not Boolean after Boolean starts right after the previous
                // channel, e.g. byte 4 with a DataSize of 4 gives byte 8.
                int byteAddress = (int)lastTypeInstance.GetParameter("byteAddress") + lastTypeInstance.DataSize;
                malNode.SetParameter("byteAddress", byteAddress);
            }
                
        }

        /// <summary>
        /// Implementation of the IMalExtensionNode interface: Called after plan has been loaded that contains instances of this type
        /// </summary>
        public void InitAfterLoad() {}

        /// <summary>
        /// Implementation of the IMalExtensionNode interface: Called before type instance is deleted by user
        /// </summary>
        public void CleanupBeforeUserDelete() {}

        /// <summary>
        /// Implementation of the IMalExtensionNode interface
        /// </summary>
        public IPETRONIK.IPEmotion.Acquisition.MalApi.IMalNode MalNode
        {
            set { this.malNode = value; }
            get { return malNode; }
        }
    }

    /// <summary>
    /// MAL device class for S7
    /// </summary>
    public class SpsSystem : SiemensPlcObject{
        /// <summary>
        /// Type name of MAL parent node.
        /// </summary>
        public string MalNodeTypeName
        {
            // Reads through the base MalNode, so it is only valid once that node has been
            // assigned.
            get { return (base.MalNode.TypeName);}
        }             
    }

}
