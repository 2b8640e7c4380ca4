/*
 * Builds a list of selectable PLC signals from one of three sources and then turns the entries the
 * user marked into channel and data-module nodes under the bound MalNode. The sources are a text
 * symbol table with quoted fields, an S7 project read through the Accon symbolic classes, or a
 * TIA/AGLink symbol tree walked node by node through AGL4. Each Select method rebuilds the shared
 * selectionList field and hands it to the IMalSelection. The matching Import method later reads
 * each entry's Selected flag, so it must run after a successful Select. The Select, Import and
 * Export methods return an empty string on success and a resource message on failure, and they
 * trace exceptions through the MalNode. The TIA path also stores the loaded symbols as Base64 in
 * the node's aglFile parameter, which ExportSelectTiaProject writes back out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using IPETRONIK.IPEmotion.Acquisition.MalApi;
using AGLink = Accon.AGLink;
using Symbolic = Accon.Symbolik;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SiemensPlc
{
    /// <summary>
    /// Keeps state between calls in two fields. One is the bound MalNode, under which every node
    /// lookup, node creation and trace happens. The other is selectionList, which the Select
    /// methods set to null when the file is missing or loading throws. The Import methods return
    /// IMPORT_FAILED on a null list, so they never add nodes from a load that failed that way.
    /// </summary>
    public class SiemensPlcObject : IMalNodeExtension
    {
        private const int MAX_NAME_SIZE = 256;

        /// <summary>
        /// Internal reference to the respective base MalNode
        /// </summary>
        private IMalNode malNode = null;

        /// <summary>
        /// List with all selected symbols and signals, the user wants to import
        /// </summary>
        private List<IMalSelectionNode> selectionList = null;

        public void InitAfterUserCreate()
        {
        }

        public void InitAfterLoad()
        {
        }

        public void CleanupBeforeUserDelete()
        {
        }

        #region IMalNodeExtension

        /// <summary>
        /// Gets or sets the MalNode to which the behaviour is bound
        /// </summary>
        public IMalNode MalNode { get { return malNode; } set { malNode = value; } }

        #endregion

        /// <summary>
        /// Loads the given TIA symbol table into the list of selectable signals
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="selection"></param>
        /// <returns></returns>
        public string SelectSymbolTable(string fileName, IMalSelection malSelection)
        {
            // A missing file also clears any list from an earlier Select, so a following
            // ImportSymbolTable returns IMPORT_FAILED instead of importing the old entries.
            if (!File.Exists(fileName))
            {
                selectionList = null;
                return Configuration.Properties.Resources.FILE_NOT_EXISTING;
            }

            FileStream fileStream = null;
            try
            {
                // FileShare.ReadWrite lets the table be read even while another process still
                // holds it open for writing.
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The text is decoded with the fixed windows-1252 code page, whatever encoding the
                // table was saved in.
                StreamReader reader = new StreamReader(fileStream, Encoding.GetEncoding("windows-1252"));

                char[] quoteArray = new char[1];
                quoteArray[0] = '"';

                char[] blank = new char[1];
                blank[0] = ' ';

                // The list is rebuilt from scratch on every call. A line that fails any check
                // below is dropped on its own and does not end the parse.
                selectionList = new List<IMalSelectionNode>();

                string line;
                do
                {
                    line = reader.ReadLine();
                    if (!string.IsNullOrEmpty((line)))
                    {
                        // Splitting on the double quote puts each quoted field at an odd index.
                        // The line "Motor_On","E 0.3","BOOL","start" yields 9 parts: name at 1,
                        // address at 3, type at 5 and comment at 7. A line with fewer than 8 parts
                        // has no comment field and is skipped.
                        string[] symbDescParts = line.Split(quoteArray); // TIA: be aware of signals with trailing or leading whitespace
                        if (symbDescParts.Length >= 8)
                        {
                            string name = symbDescParts[1];
                            // Only trailing blanks are removed, so a leading blank stays part of
                            // the name.
                            name = name.TrimEnd(blank);
                            string address = symbDescParts[3];
                            address = address.TrimEnd(blank);
                            // Splitting on single blanks leaves empty parts where blanks repeat:
                            // "MW  10" gives MW, an empty part and 10. The first part selects the
                            // area. An address without any blank has only one part and is skipped.
                            string[] addrParts = address.Split(blank);
                            if (addrParts.Length >= 2)
                            {
                                string moduleName = string.Empty;
                                string channelName = string.Empty;
                                switch (addrParts[0])
                                {
                                    case "E":
                                    case "EB":
                                    case "EW":
                                    case "ED":
                                    case "I":
                                    case "IB":
                                    case "IW":
                                    case "ID":
                                        moduleName = "Inputs";
                                        channelName = "Input";
                                        break;
                                    case "PE":
                                    case "PEB":
                                    case "PEW":
                                    case "PED":
                                    case "PI":
                                    case "PIB":
                                    case "PIW":
                                    case "PID":
                                        moduleName = "PeripheryInputs";
                                        channelName = "PeripheryInput";
                                        break;
                                    case "A":
                                    case "AB":
                                    case "AW":
                                    case "AD":
                                    case "O":
                                    case "OB":
                                    case "OW":
                                    case "OD":
                                        moduleName = "Outputs";
                                        channelName = "Output";
                                        break;
                                    case "PA":
                                    case "PAB":
                                    case "PAW":
                                    case "PAD":
                                    case "PO":
                                    case "POB":
                                    case "POW":
                                    case "POD":
                                        moduleName = "PeripheryOutputs";
                                        channelName = "PeripheryOutput";
                                        break;
                                    case "M":
                                    case "MB":
                                    case "MW":
                                    case "MD":
                                        moduleName = "Marker";
                                        channelName = "Marker";
                                        break;
                                    case "T":
                                        moduleName = "Timer";
                                        channelName = "Timer";
                                        break;
                                    case "Z":
                                        moduleName = "Counter";
                                        channelName = "Counter";
                                        break;
                                    case "DB":
                                        moduleName = "DataModules";
                                        channelName = "DataModule";
                                        break;
                                }
                                if (!string.IsNullOrEmpty(moduleName))
                                {
                                    int byteAddr = 0;
                                    int bitAddr = 0;
                                    string newAddress = string.Empty;
                                    // Takes the first non-empty part after the prefix, which steps
                                    // over the empty parts that repeated blanks produce.
                                    for (int i = 1; i < addrParts.Length; i++)
                                    {
                                        if (!string.IsNullOrEmpty(addrParts[i]))
                                        {
                                            newAddress = addrParts[i];
                                            break;
                                        }
                                    }
                                    // A dot marks byte.bit form, so "E 0.3" gives byte 0 and bit
                                    // 3. Without a dot the whole part is the byte and bitAddr
                                    // stays 0, so "MW 10" gives byte 10. For a DB line such as "DB
                                    // 10" that number is the block number.
                                    if (newAddress.Contains("."))
                                    {
                                        string[] bitParts = newAddress.Split('.');
                                        if (int.TryParse(bitParts[0], out byteAddr))
                                        {
                                            for (int i = 1; i < bitParts.Length; i++)
                                            {
                                                if (!string.IsNullOrEmpty(bitParts[i]))
                                                {
                                                    newAddress = bitParts[i];
                                                    break;
                                                }
                                            }
                                            // When the part after the dot is not a number, the
                                            // line is dropped. Inside this do-while, continue
                                            // jumps to the loop test, so reading goes on with the
                                            // next line.
                                            if (int.TryParse(newAddress, out bitAddr))
                                            {
                                            }
                                            else
                                            {
                                                // no bit
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            // no byte
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // check address for byte-only, no word
                                        if (int.TryParse(newAddress, out byteAddr))
                                        {
                                        }
                                        else
                                        {
                                            // no word
                                            continue;
                                        }
                                    }
                                    string type = symbDescParts[5];  // TIA: be aware of signals with trailing or leading whitespace
                                    type = type.TrimEnd(blank);
                                    // Matching ignores case. TIMER and COUNTER are both carried as
                                    // Word. Any unlisted type keeps its trimmed text unchanged,
                                    // and that text becomes part of the channel type name at
                                    // import.
                                    switch (type.ToUpper())
                                    {
                                        case "BOOL":
                                            type = "Bool";
                                            break;
                                        case "BYTE":
                                            type = "Byte";
                                            break;
                                        case "WORD":
                                            type = "Word";
                                            break;
                                        case "DWORD":
                                            type = "Dword";
                                            break;
                                        case "INT":
                                            type = "Int";
                                            break;
                                        case "DINT":
                                            type = "Dint";
                                            break;
                                        case "REAL":
                                            type = "Real";
                                            break;
                                        case "TIMER":
                                            type = "Word";
                                            break;
                                        case "COUNTER":
                                            type = "Word";
                                            break;
                                    }

                                    string comment = symbDescParts[7];  // TIA: be aware of signals with trailing or leading whitespace
                                    comment = comment.TrimEnd(blank);

                                    {
                                        // add to selection list
                                        var entry = new SymbolTableEntry();
                                        // The entry keeps the trimmed address text next to the
                                        // parsed byte and bit numbers. Only the numbers are used
                                        // when nodes are created.
                                        entry.Name = name;
                                        entry.Address = address;
                                        entry.DataType = type;
                                        entry.Comment = comment;

                                        entry.ModuleTypeName = moduleName;
                                        entry.ChannelTypeName = channelName;
                                        // DataType and DataTypeName get the same value. Import
                                        // appends DataTypeName to the channel type, so Input plus
                                        // Bool gives the component type InputBool.
                                        entry.DataTypeName = type;
                                        entry.ByteAddress = byteAddr;
                                        entry.BitAddress = bitAddr;
                                        selectionList.Add(entry);
                                    }
                                }
                            }
                        }
                    }
                } while (!string.IsNullOrEmpty(line));

                // The selection receives the list only after the whole table has been read. An
                // exception on any line discards the partial list in the catch below, and the
                // selection is not updated.
                malSelection.Name = Configuration.Properties.Resources.SYMBOL_TABLE;
                malSelection.MaxCount = int.MaxValue;
                malSelection.SelectionNodeList = selectionList;
            }
            catch (Exception ex)
            {
                // Clearing the list here makes a following ImportSymbolTable fail instead of
                // importing the entries read before the exception.
                selectionList = null;
                malNode.TraceInformation(string.Format("Exception at symbol table import: {0}", ex));
                return Configuration.Properties.Resources.IMPORT_FAILED;
            }
            finally
            {
                // Closes the table on success and on failure alike.
                fileStream?.Dispose();
            }
            // An empty string signals success. A table whose lines were all dropped still
            // succeeds, with an empty selection.
            return string.Empty;
        }

        /// <summary>
        /// Imports the selected symbols and signals of the previously parsed symbol table 
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string ImportSymbolTable(string fileName)
        {
            // The file is only checked for existence. The entries come from the list that
            // SelectSymbolTable built.
            if (!File.Exists(fileName))
            {
                return Configuration.Properties.Resources.FILE_NOT_EXISTING;
            }

            if (null == selectionList)
            {
                return Configuration.Properties.Resources.IMPORT_FAILED;
            }

            try
            {
                // The cast assumes every node is a SymbolTableEntry, which holds for the lists the
                // Select methods here build. Only entries whose Selected flag is set are imported,
                // in list order.
                foreach (SymbolTableEntry entry in selectionList)
                {
                    if (entry.Selected)
                    {
                        // Names the entry being imported on the MalNode before its node is added.
                        malNode.SetCurrentOperation(entry.Name);

                        // A DB line from the table becomes a whole data module whose address is
                        // the block number held in ByteAddress. Every other line becomes a channel
                        // whose type joins channel and data type, so Marker plus Word gives
                        // MarkerWord.
                        if (entry.ChannelTypeName == "DataModule") // Datenbaustein
                        {
                            AddDataModuleFromSymbolTable(entry.ModuleTypeName, entry.ChannelTypeName, entry.Name, entry.Comment, entry.ByteAddress, entry.Path);
                        }
                        else
                        {
                            AddChannelFromSymbolTable(entry.ModuleTypeName, (entry.ChannelTypeName + entry.DataTypeName), entry.Name, entry.Comment, entry.ByteAddress, entry.BitAddress, entry.Path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing is rolled back, so channels added before the exception stay in the
                // configuration.
                malNode.TraceInformation(string.Format("Exception at symbol table import: {0}", ex));
                return Configuration.Properties.Resources.IMPORT_FAILED;
            }
            return string.Empty;
        }

        /// <summary>
        /// Loads the given S7 project into the list of selectable signals
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="selection"></param>
        /// <returns></returns>
        public string SelectS7Project(string fileName, IMalSelection malSelection)
        {
            if (!File.Exists(fileName))
            {
                return Configuration.Properties.Resources.FILE_NOT_EXISTING;
            }

            try
            {
                // The list is created before the project is opened, so every failure path below
                // can reset it to null.
                selectionList = new List<IMalSelectionNode>();

                // The AGLink library is activated before any project object is created.
                AGLink.AGL4.Activate("YOUR-AGLINK-LICENSE-KEY");
                Symbolic.S7Project s7project = new Symbolic.S7Project(fileName);
                // A non-zero result is a library error code. It is traced in hexadecimal, and the
                // method returns OPEN_PROJECT with the list cleared.
                int ret = s7project.openProject();
                if (ret != 0)
                {
                    selectionList = null;
                    malNode.TraceInformation(string.Format("S7 project could not be opened: {0:X}", ret));
                    return Configuration.Properties.Resources.OPEN_PROJECT;
                }

                char[] quoteArray = new char[1];
                quoteArray[0] = '"';

                // Each program is read in two passes: first its symbol list, then the symbols
                // inside each of its data blocks. Both passes append to the same selectionList.
                foreach (Symbolic.S7Program program in s7project.Programme)
                {
                    program.Symbolik.loadAllSymbols();
                    // Sorting before the loop fixes the order in which the program's symbols
                    // appear in the selection.
                    program.Symbolik.Symbole.Sort();
                    foreach (Symbolic.Symbol symbol in program.Symbolik.Symbole)
                    {
                        SymbolTableEntry symbEntry = new SymbolTableEntry();
                        symbEntry.Name = symbol.Symbolname.Trim(quoteArray);
                        symbEntry.Comment = symbol.Comment;

                        // Formats 28 and 29 both become Word. An unlisted format leaves DataType
                        // unset, but the symbol is still added when its area prefix is known.
                        switch (symbol.Format)
                        {
                            case 1: { symbEntry.DataType = symbEntry.DataTypeName = "Bool"; } break;
                            case 2: { symbEntry.DataType = symbEntry.DataTypeName = "Byte"; } break;
                            case 4: { symbEntry.DataType = symbEntry.DataTypeName = "Word"; } break;
                            case 6: { symbEntry.DataType = symbEntry.DataTypeName = "Dword"; } break;
                            case 5: { symbEntry.DataType = symbEntry.DataTypeName = "Int"; } break;
                            case 7: { symbEntry.DataType = symbEntry.DataTypeName = "Dint"; } break;
                            case 8: { symbEntry.DataType = symbEntry.DataTypeName = "Real"; } break;
                            case 29: { symbEntry.DataType = symbEntry.DataTypeName = "Word"; } break;
                            case 28: { symbEntry.DataType = symbEntry.DataTypeName = "Word"; } break;
                        }

                        char[] blank = new char[1];
                        blank[0] = ' ';

                        string addr = symbol.AbsOpd.TrimEnd(blank);  // TIA: be aware of signals with trailing or leading whitespace
                        string[] addrParts = addr.Split(blank);
                        string moduleName = string.Empty;
                        string channelName = string.Empty;
                        // For every area except DB, the byte comes from DataRW.Offset and not from
                        // the operand text. The text only supplies the area prefix.
                        int byteAddr = symbol.DataRW.Offset;
                        switch (addrParts[0])
                        {
                            case "E":
                            case "EB":
                            case "EW":
                            case "ED":
                            case "I":
                            case "IB":
                            case "IW":
                            case "ID":
                                moduleName = "Inputs";
                                channelName = "Input";
                                break;
                            case "PE":
                            case "PEB":
                            case "PEW":
                            case "PED":
                            case "PI":
                            case "PIB":
                            case "PIW":
                            case "PID":
                                moduleName = "PeripheryInputs";
                                channelName = "PeripheryInput";
                                break;
                            case "A":
                            case "AB":
                            case "AW":
                            case "AD":
                            case "O":
                            case "OB":
                            case "OW":
                            case "OD":
                                moduleName = "Outputs";
                                channelName = "Output";
                                break;
                            case "PA":
                            case "PAB":
                            case "PAW":
                            case "PAD":
                            case "PO":
                            case "POB":
                            case "POW":
                            case "POD":
                                moduleName = "PeripheryOutputs";
                                channelName = "PeripheryOutput";
                                break;
                            case "M":
                            case "MB":
                            case "MW":
                            case "MD":
                                moduleName = "Marker";
                                channelName = "Marker";
                                break;
                            case "T":
                                moduleName = "Timer";
                                channelName = "Timer";
                                break;
                            case "Z":
                                moduleName = "Counter";
                                channelName = "Counter";
                                break;
                            case "DB":
                                {
                                    moduleName = "DataModules";
                                    channelName = "DataModule";
                                    {
                                        // TIA: be aware of signals with trailing or leading whitespace
                                        string addrDb = symbol.AbsOpd.Trim();
                                        // For a DB operand the block number is the last
                                        // blank-separated part of the fully trimmed text, so "DB
                                        // 12" gives 12. An operand with a single part, or with a
                                        // non-numeric last part, skips the symbol.
                                        string[] addrPartsDb = addrDb.Split(blank);
                                        string strByteAddr = addrPartsDb[addrPartsDb.Length - 1];
                                        if (addrPartsDb.Length < 2)
                                        {
                                            continue;
                                        }
                                        if (!int.TryParse(strByteAddr, out byteAddr))
                                        {
                                            continue;
                                        }
                                    }
                                }
                                break;
                            // Symbols whose prefix is not one of the listed areas are left out of
                            // the selection.
                            default:
                                continue;
                        }

                        // Address keeps the operand text as the library returned it, without the
                        // trimming applied for parsing.
                        symbEntry.Address = symbol.AbsOpd;
                        symbEntry.ModuleTypeName = moduleName;
                        symbEntry.ChannelTypeName = channelName;
                        symbEntry.ByteAddress = byteAddr;
                        symbEntry.BitAddress = symbol.DataRW.BitNr; // byte + bit has been found to be incompatible to operator panels
                        symbEntry.ProgramName = program.Name;
                        selectionList.Add(symbEntry);
                    }

                    // Data blocks are loaded per program after its symbols. Their entries get
                    // ModuleTypeName DataModule, and ImportS7Project routes that name to
                    // AddDataModuleChannelFromSymbolTable. DB operands from the symbol list
                    // instead carry DataModules and become data modules.
                    program.loadDBList();
                    foreach (Symbolic.DB db in program.DBs)
                    {
                        db.loadDBSymbols();
                        foreach (Symbolic.DBSymbol dbSymb in db.DBSymbole)
                        {
                            SymbolTableEntry symbEntry = new SymbolTableEntry();
                            symbEntry.Name = dbSymb.Symbolname.Trim(quoteArray);
                            symbEntry.Comment = dbSymb.Comment;
                            // Unlike the symbol loop above, this switch skips format 3 and every
                            // unlisted format. A data block entry that is added therefore always
                            // has a type name.
                            switch (dbSymb.Format)
                            {
                                case 1: { symbEntry.DataType = symbEntry.DataTypeName = "Bool"; } break;
                                case 2: { symbEntry.DataType = symbEntry.DataTypeName = "Byte"; } break;
                                case 4: { symbEntry.DataType = symbEntry.DataTypeName = "Word"; } break;
                                case 6: { symbEntry.DataType = symbEntry.DataTypeName = "Dword"; } break;
                                case 5: { symbEntry.DataType = symbEntry.DataTypeName = "Int"; } break;
                                case 7: { symbEntry.DataType = symbEntry.DataTypeName = "Dint"; } break;
                                case 8: { symbEntry.DataType = symbEntry.DataTypeName = "Real"; } break;
                                case 29: { symbEntry.DataType = symbEntry.DataTypeName = "Word"; } break;
                                case 28: { symbEntry.DataType = symbEntry.DataTypeName = "Word"; } break;
                                case 3: { continue; }
                                default: { continue; }
                            }

                            symbEntry.Address = dbSymb.AbsOpd;
                            symbEntry.ModuleTypeName = "DataModule";
                            // The channel type is DataModule plus the type name, so format 8 gives
                            // DataModuleReal.
                            symbEntry.ChannelTypeName = "DataModule" + symbEntry.DataTypeName;
                            symbEntry.ByteAddress = dbSymb.DataRW.Offset;
                            symbEntry.BitAddress = dbSymb.DataRW.BitNr;   // byte + bit has been found to be incompatible to operator panels
                            // The block number goes into DbAddress, and no DatablockName is
                            // assigned here.
                            symbEntry.DbAddress = dbSymb.DBNr;
                            symbEntry.ProgramName = program.Name;
                            selectionList.Add(symbEntry);
                        }
                    }
                }

                malSelection.Name = Configuration.Properties.Resources.S7_PROJECT;
                malSelection.MaxCount = int.MaxValue;
                malSelection.SelectionNodeList = selectionList;
            }
            catch (Exception ex)
            {
                // Any exception from the library or the parse drops the whole list, including
                // entries from programs that were already read.
                selectionList = null;
                malNode.TraceInformation(string.Format("Exception at s7 project import: {0}", ex));
                return Configuration.Properties.Resources.IMPORT_FAILED;
            }

            return string.Empty;
        }

        /// <summary>
        /// Imports the selected signals of the previously loaded S7 project.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string ImportS7Project(string fileName)
        {
            // Returns IMPORT_FAILED when no Select call has left a list.
            if (null == selectionList)
            {
                return Configuration.Properties.Resources.IMPORT_FAILED;
            }

            foreach (SymbolTableEntry entry in selectionList)
            {
                if (entry.Selected)
                {
                    malNode.SetCurrentOperation(entry.Name);

                    // Entries take one of three routes. ModuleTypeName DataModule (block members
                    // from S7 or TIA) adds a channel inside a block node found or created by
                    // number. ChannelTypeName DataModule (DB lines and DB operands) adds the block
                    // node itself. Any other entry adds a channel under its area module.
                    if (entry.ModuleTypeName == "DataModule") // Datenbaustein
                    {
                        AddDataModuleChannelFromSymbolTable(entry.ModuleTypeName, entry.ChannelTypeName, entry.Name, entry.Comment, entry.DbAddress, entry.ByteAddress, entry.BitAddress, entry.Path, entry.DatablockName);
                    }
                    else if (entry.ChannelTypeName == "DataModule")
                    {
                        AddDataModuleFromSymbolTable(entry.ModuleTypeName, entry.ChannelTypeName, entry.Name, entry.Comment, entry.ByteAddress, entry.Path);
                    }
                    else
                    {
                        AddChannelFromSymbolTable(entry.ModuleTypeName, (entry.ChannelTypeName + entry.DataTypeName), entry.Name, entry.Comment, entry.ByteAddress, entry.BitAddress, entry.Path);
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds a channel with the given properties to a signal module
        /// </summary>
        /// <param name="entry"></param>
        private bool AddChannelFromSymbolTable(string moduleTypeName, string channelTypeName, string name, string comment, int byteAddress, int bitAddress, string path)
        {
            // The area module must appear exactly once in the returned child list. Zero or several
            // matches return false, and nothing is added.
            List<IMalNode> modules = malNode.GetChildListOfType(moduleTypeName, false);
            if (modules.Count != 1)
            {
                return false;
            }

            IMalNode module = modules[0];
            if (module == null)
            {
                return false;
            }

            // The component type is the combined name, such as InputBool. A null result means no
            // channel was created, and false is returned.
            IMalNode newChannel = module.AddComponent(channelTypeName);
            if (newChannel == null)
            {
                return false;
            }

            newChannel.Active = true;
            // Quotes are removed from channel names; data block names keep theirs.
            newChannel.Name = name.Replace("\"", string.Empty);
            newChannel.Comment = comment;
            // The byte address is always written, but the bit address only when it is non-zero.
            // For bit 0 the parameter keeps whatever value the new channel starts with.
            newChannel.SetParameter("byteAddress", byteAddress);
            if (bitAddress != 0)    // byte + bit has been found to be incompatible to operator panels
                newChannel.SetParameter("bitAddress", bitAddress);

            // In the code here only the TIA parser assigns Path, so only those entries set the
            // path parameter.
            if (!string.IsNullOrEmpty(path))
            {
                newChannel.SetParameter("path", path);
            }
            return true;
        }

        /// <summary>
        /// Adds a data module with the given properties to a signal module
        /// </summary>
        /// <param name="entry"></param>
        private bool AddDataModuleFromSymbolTable(string moduleTypeName, string channelTypeName, string name, string comment, int address, string path)
        {
            // The same single-parent rule applies as for channels. The new block node goes under
            // the module named by moduleTypeName, which is DataModules for the entries routed
            // here.
            List<IMalNode> modules = malNode.GetChildListOfType(moduleTypeName, false);
            if (modules.Count != 1)
            {
                return false;
            }

            IMalNode module = modules[0];
            if (module == null)
            {
                return false;
            }

            IMalNode newModule = module.AddComponent(channelTypeName);
            if (newModule == null)
            {
                return false;
            }
            newModule.Name = name;
            newModule.Comment = comment;
            // The address holds the block number, so a table line "DB 10" stores 10.
            // FindDataModule later compares against this value.
            newModule.SetParameter("address", address);

            if (!string.IsNullOrEmpty(path))
            {
                newModule.SetParameter("path", path);
            }
            return true;
        }

        /// <summary>
        /// Adds one signal inside the block node whose address equals the given block number, first
        /// creating that node when none matches. Signals of one block therefore share a single
        /// node. For example, two entries with DbAddress 5 and no block name create one node DB-5
        /// holding two channels.
        /// </summary>
        private bool AddDataModuleChannelFromSymbolTable(string moduleTypeName, string channelTypeName, string name, string comment, int address, int byteAddress, int bitAddress, string path, string datablockName)
        {
            // As in the other add methods, exactly one DataModules child must exist, or false is
            // returned.
            List<IMalNode> modules = malNode.GetChildListOfType("DataModules", false);
            if (modules.Count != 1)
            {
                return false;
            }

            IMalNode module = modules[0];
            if (module == null)
            {
                return false;
            }

            // Reuse is keyed on the block number only. A second entry for the same block keeps the
            // first node's name, even if it carries a different datablockName.
            IMalNode dbModule = FindDataModule(address);
            if (dbModule == null)
            {
                dbModule = module.AddComponent("DataModule");
                if (dbModule == null)
                {
                    return false;
                }
                // Without a block name the node is named from its number, so block 7 becomes DB-7.
                if (string.IsNullOrEmpty(datablockName))
                {
                    dbModule.Name = "DB-" + address;
                }
                else
                {
                    dbModule.Name = datablockName;
                }
                dbModule.SetParameter("address", address);
            }

            // The channel type is DataModule plus the data type, such as DataModuleInt, created
            // inside the block node.
            IMalNode newChannel = dbModule.AddComponent(channelTypeName);
            if (newChannel == null)
            {
                return false;
            }

            newChannel.Active = true;
            newChannel.Name = name.Replace("\"", string.Empty);
            newChannel.Comment = comment;
            newChannel.SetParameter("byteAddress", byteAddress);
            if (bitAddress != 0)    // byte + bit has been found to be incompatible to operator panels
                newChannel.SetParameter("bitAddress", bitAddress);

            if (!string.IsNullOrEmpty(path))
            {
                newChannel.SetParameter("path", path);
            }
            return true;
        }

        /// <summary>
        /// Returns the first DataModule node whose address parameter equals the block number, or
        /// null when none does. Unlike the other lookups it passes true to GetChildListOfType and
        /// scans every node returned.
        /// </summary>
        private IMalNode FindDataModule(int address)
        {
            List<IMalNode> modules = malNode.GetChildListOfType("DataModule", true);

            if (modules.Count < 1)
            {
                return null;
            }

            foreach (IMalNode module in modules)
            {
                // The unboxing cast needs each node's address to be a boxed int. Any other type
                // throws InvalidCastException, and a null value throws NullReferenceException.
                int moduleAddress = (int) module.GetParameter("address");
                if (moduleAddress == address)
                {
                    return module;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks if a symbol from a TIA symbol table still exists in the current device configuration
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        private bool FindSignal(SymbolTableEntry entry, List<IMalChannel> channelList)
        {
            // Search for a signal with identical signal properties in the respective device channel list

            foreach (IMalChannel ch in channelList)
            {
                // Stops at the first channel that Compare accepts. An empty list returns false.
                if (entry.Compare(ch))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads an existing S7 TIA project via the AGLink API and provides a stream for each S7 plan data type: <br />
        /// I - Inputs <br />
        /// PI - Peripheral input <br />
        /// O - Outputs <br />
        /// A - Peripheral output <br />
        /// M - Marker / Bit memory <br />
        /// T - Timer <br />
        /// C - Counter <br />
        /// DB - Datablock <br />
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string SelectTiaProject(string fileName, IMalSelection malSelection)
        {
            if (!File.Exists(fileName))
            {
                return Configuration.Properties.Resources.FILE_NOT_EXISTING;
            }

            try
            {
                // The list is created before loading, so the failure paths below can reset it.
                selectionList = new List<IMalSelectionNode>();

                AGLink.AGL4.Activate("YOUR-AGLINK-LICENSE-KEY");
                IntPtr pHandle = IntPtr.Zero;
                int ret;
                // A name ending in .AGL, in any letter case, is read as a saved AGLink symbol
                // file. Every other file is loaded as a TIA project. Both calls fill pHandle,
                // which later serves as the root of the parse.
                if (fileName.EndsWith(".AGL", true, CultureInfo.CurrentCulture))
                {
                    ret = AGLink.AGL4.Symbolic_LoadAGLinkSymbolsFromFile(fileName, ref pHandle);
                }
                else
                {
                    ret = AGLink.AGL4.Symbolic_LoadTIAProjectSymbols(fileName, ref pHandle);
                }
                // On failure only the file name, without its folder, goes into the trace.
                if (ret != 0)
                {
                    selectionList = null;
                    TraceLibraryResult("SelectTiaProject", Path.GetFileName(fileName), ret, false);
                    return Configuration.Properties.Resources.OPEN_PROJECT;
                }
                else
                {
                    string tmpFile = null;
                    try
                    {
                        // The loaded symbols are saved to a temporary file and read back as bytes
                        // so they can be stored on the node. The temporary file is deleted after
                        // reading and on both failure paths.
                        tmpFile = Path.GetTempFileName();
                        ret = AGLink.AGL4.Symbolic_SaveAGLinkSymbolsToFile(pHandle, tmpFile);
                        if (ret != 0)
                        {
                            AGLink.AGL4.Symbolic_FreeHandle(pHandle);
                            File.Delete(tmpFile);
                            return Configuration.Properties.Resources.OPEN_PROJECT;
                        }
                        byte[] bytes = File.ReadAllBytes(tmpFile);
                        File.Delete(tmpFile);
                        // Base64 lets the binary symbol file live in a string parameter.
                        // ExportSelectTiaProject decodes it back into the same bytes.
                        malNode.SetParameter("aglFile", Convert.ToBase64String(bytes));
                    }
                    catch (Exception ex)
                    {
                        // The handle is freed here because this path returns before the normal
                        // free that follows parsing.
                        AGLink.AGL4.Symbolic_FreeHandle(pHandle);
                        if (tmpFile != null)
                        {
                            File.Delete(tmpFile);
                        }
                        selectionList = null;
                        malNode.TraceInformation(string.Format("Exception at s7 project import: {0}", ex));
                        return Configuration.Properties.Resources.OPEN_PROJECT;
                    }
                }

                // Parsing starts at the root with depth 0, an empty path, empty names and block
                // number -1. DbAddress stays -1 on any block member met before some node reports a
                // block number.
                const int p_depth = 0; // root node
                string basePath = String.Empty;
                string datablockName = String.Empty;
                string structName = String.Empty;
                int datablockNumber = -1;
                // The whole tree is walked while the handle is still open. It is freed only after
                // the walk, so every node pointer obtained during parsing is used before the free.
                ParseTiaNode(pHandle, pHandle, p_depth, basePath, datablockName, structName, ref datablockNumber);

                // A failing free returns OPEN_PROJECT and leaves the selection without the list
                // just built.
                ret = AGLink.AGL4.Symbolic_FreeHandle(pHandle);
                if (ret != 0)
                {
                    return Configuration.Properties.Resources.OPEN_PROJECT;
                }
                malSelection.Name = Configuration.Properties.Resources.S7_PROJECT;
                malSelection.MaxCount = int.MaxValue;
                malSelection.SelectionNodeList = selectionList;
            }
            catch (Exception ex)
            {
                selectionList = null;
                malNode.TraceInformation(string.Format("Exception at s7 project import: {0}", ex));
                return Configuration.Properties.Resources.IMPORT_FAILED;
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes the symbol bytes stored by SelectTiaProject to fileName, replacing any existing
        /// file. When the stored value is null or not valid Base64, the decode throws and
        /// EXPORT_FAILED is returned.
        /// </summary>
        public string ExportSelectTiaProject(string fileName, IMalSelection selection)
        {
            try
            {
                string base64File = (string)malNode.GetParameter("aglFile");
                byte[] bytes = Convert.FromBase64String(base64File);
                File.WriteAllBytes(fileName, bytes);
            }
            catch (Exception ex)
            {
                malNode.TraceInformation(string.Format("Exception at s7 project export: {0}", ex));
                return Configuration.Properties.Resources.EXPORT_FAILED;
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes nothing and always reports success.
        /// </summary>
        public string ExportS7Project(string fileName)
        {
            return string.Empty;
        }

        /// <summary>
        /// Walks the AGL4 symbol tree depth first. It reads the node's own data, which may add a
        /// selection entry and, for leaf nodes, expands the node. It then visits each child with
        /// depth plus one and this node's path as base, and afterwards collapses leaf nodes. The
        /// block and struct names are value copies that ParseTiaNodeInfos may change before the
        /// children get them, so they apply to this subtree only. datablockNumber is passed by ref
        /// and stays set for every later node, siblings included.
        /// </summary>
        private void ParseTiaNode(IntPtr p_root_node, IntPtr p_node, int p_depth, string p_path, string p_datablockName, string p_structName, ref int datablockNumber)
        {
            string symbolPath = String.Empty;

            // Starts at -1, so a failed hierarchy query matches neither case below and the node's
            // children are not visited.
            AGLink.AGL4.HierarchyType hierarchy_type = unchecked((AGLink.AGL4.HierarchyType)(-1));
            ParseTiaNodeInfos(p_root_node, p_node, p_depth, p_path, ref datablockNumber, ref symbolPath, ref p_datablockName, ref p_structName, ref hierarchy_type);

            // Only leaf and root nodes are descended into. ParseTiaNodeInfos has already expanded
            // leaf nodes at this point.
            if (hierarchy_type == AGLink.AGL4.HierarchyType.HT_Leaf || hierarchy_type == AGLink.AGL4.HierarchyType.HT_Root)
            {
                // Get number of childs
                int childCount = 0;
                int ret = AGLink.AGL4.Symbolic_GetChildCount(p_node, ref childCount);
                if (ret != 0)
                {
                    TraceLibraryResult("ParseTiaNode", "Symbolic_GetChildCount", ret, true);
                    return;
                }

                for (int childIndex = 0; childIndex < childCount; childIndex++)
                {
                    // Get the child node
                    IntPtr childNode = new IntPtr();
                    // A child that cannot be fetched is skipped without a trace, and the remaining
                    // children are still visited.
                    ret = AGLink.AGL4.Symbolic_GetChild(p_node, childIndex, ref childNode);
                    if (ret != 0)
                    {
                        continue;
                    }

                    // Recursive function call for each child
                    ParseTiaNode(p_root_node, childNode, p_depth + 1, symbolPath, p_datablockName, p_structName, ref datablockNumber);
                }

                // collapse if expanded
                if (hierarchy_type == AGLink.AGL4.HierarchyType.HT_Leaf)
                {
                    // Pairs with the Symbolic_Expand in ParseTiaNodeInfos and runs only after all
                    // children have been parsed.
                    ret = AGLink.AGL4.Symbolic_Collapse(p_node);
                    if (ret != 0)
                    {
                        TraceLibraryResult("ParseTiaNode", "Symbolic_Collapse", ret, true);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the node's symbol path and updates the current block and struct names. For value
        /// nodes it adds a SymbolTableEntry to selectionList. Most AGL4 failures are only traced,
        /// and the queried variables then keep their -1 starting values and fall into default
        /// cases.
        /// </summary>
        private void ParseTiaNodeInfos(IntPtr p_root_node, IntPtr p_node, int p_depth, string p_base_path, ref int datablockNumber, ref string symbolPath, ref string datablockName, ref string structName, ref AGLink.AGL4.HierarchyType hierarchy_type)
        {
            AGLink.AGL4.SegmentType segmentType = unchecked((AGLink.AGL4.SegmentType)(-1));

            int ret = AGLink.AGL4.Symbolic_GetSegmentType(p_node, ref segmentType);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaNodeInfos", "Symbolic_GetSegmentType", ret, true);
            }

            string actualSymbolPath = "";
            string symbol = string.Empty;

            switch (segmentType)
            {
                // A name segment is joined with a dot only below depth 1, and an index segment
                // with no separator. Depth 1 Motor gives Motor, depth 2 speed gives Motor.speed,
                // and an index child below it gives Motor.speed[3].
                case AGLink.AGL4.SegmentType.ST_Name:
                    {
                        if (p_depth > 1)
                        {
                            actualSymbolPath += ".";
                        }
                        symbol = ParseTiaNameInfo(p_node);
                        actualSymbolPath += symbol;
                        break;
                    }
                case AGLink.AGL4.SegmentType.ST_Index:
                    {
                        uint lidx = 0;
                        ret = AGLink.AGL4.Symbolic_GetLinearIndex(p_node, ref lidx);
                        if (ret != 0)
                        {
                            TraceLibraryResult("ParseTiaNodeInfos", "Symbolic_GetLinearIndex", ret, true);
                        }

                        string index_buffer = ParseTiaIndex(p_node);
                        actualSymbolPath += index_buffer;
                        break;
                    }
                default:
                    break;
            }

            // The root at depth 0 contributes no segment, and its symbolPath stays as passed in,
            // which is empty.
            if (p_depth > 0)
            {
                symbolPath = p_base_path + actualSymbolPath;
            }

            int dbNumber;
            // A node that reports a block number overwrites the shared datablockNumber. Block
            // members met later without an address description use it as their DbAddress.
            ret = AGLink.AGL4.Symbolic_DatablockGetNumber(p_node, out dbNumber);
            if (ret == 0)
            {
                MalNode.TraceInformation(string.Format("ParseTiaNodeInfos-DatablockGetNumber: {0} {1}", symbolPath, dbNumber));
                datablockNumber = dbNumber;
            }

            AGLink.AGL4.SystemType system_scope_type = unchecked((AGLink.AGL4.SystemType)(-1));
            AGLink.AGL4.SystemTypeState system_type_state = unchecked((AGLink.AGL4.SystemTypeState)(-1));
            AGLink.AGL4.TypeState state = unchecked((AGLink.AGL4.TypeState)(-1));
            // The system scope read here decides below whether an unaddressed member lies in a
            // data block. The hierarchy type decides on expansion and on the descent in
            // ParseTiaNode.
            ParseTiaNodeSchemaInfos(p_node, ref system_scope_type, ref system_type_state, ref state, ref hierarchy_type);

            AGLink.AGL4.SystemType system_type = unchecked((AGLink.AGL4.SystemType)(-1));
            ret = AGLink.AGL4.Symbolic_GetSystemType(p_node, ref system_type);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaNodeInfos", "Symbolic_GetSystemType", ret, true);
            }

            bool isData;
            // Only the listed scalar types, counters, timers and block references count as values.
            // A nested struct extends the name prefix, so struct A then B gives A.B. A UDT
            // replaces the prefix with its own name, and a data block node records its name for
            // its descendants. The symbol is empty unless this node had a name segment.
            switch (system_type)
            {
                case AGLink.AGL4.SystemType.STY_BOOL: // var
                case AGLink.AGL4.SystemType.STY_BYTE:
                case AGLink.AGL4.SystemType.STY_WORD:
                case AGLink.AGL4.SystemType.STY_DWORD:
                case AGLink.AGL4.SystemType.STY_LWORD:
                case AGLink.AGL4.SystemType.STY_INT:
                case AGLink.AGL4.SystemType.STY_DINT:
                case AGLink.AGL4.SystemType.STY_LINT:
                case AGLink.AGL4.SystemType.STY_DATE_TIME:
                case AGLink.AGL4.SystemType.STY_REAL:
                case AGLink.AGL4.SystemType.STY_LREAL:
                case AGLink.AGL4.SystemType.STY_SINT:
                case AGLink.AGL4.SystemType.STY_UINT:
                case AGLink.AGL4.SystemType.STY_UDINT:
                case AGLink.AGL4.SystemType.STY_ULINT:
                case AGLink.AGL4.SystemType.STY_COUNTER:
                case AGLink.AGL4.SystemType.STY_TIMER:
                case AGLink.AGL4.SystemType.STY_BLOCK_DB:
                    isData = true;
                    break;
                case AGLink.AGL4.SystemType.STY_STRUCT:
                    structName = string.IsNullOrEmpty(structName) ? symbol : structName + "." + symbol;
                    isData = false;
                    break;
                case AGLink.AGL4.SystemType.STY_UDT:
                    structName = symbol;
                    isData = false;
                    break;
                case AGLink.AGL4.SystemType.STY_DATABLOCK:
                    datablockName = symbol;
                    isData = false;
                    break;
                default:
                    isData = false;
                    break;
            }
            if (isData)
            {
                AGLink.AGL4.DATA_RW40 dataRW = new AGLink.AGL4.DATA_RW40();
                int rwMode = 0;
                // Nodes with an address description take this branch. For others the call fails
                // and the else below handles them.
                ret = AGLink.AGL4.Symbolic_Get_DATA_RW40(p_node, ref dataRW, ref rwMode);
                if (ret == 0)
                {
                    SymbolTableEntry symbEntry = new SymbolTableEntry();
                    symbEntry.Name = symbol.Trim(new char[] { '"' });
                    symbEntry.Comment = ParseTiaComment(p_node);
                    string type = string.Empty;
                    // OpType 2 becomes Int for INT and Word otherwise. OpType 3 becomes Real, Dint
                    // or Dword by system type, and 4 and 5 become Word. Any other OpType leaves
                    // type empty, so no entry is added.
                    switch (dataRW.OpType)
                    {
                        case 0: type = "Bool"; break;
                        case 1: type = "Byte"; break;
                        case 2:
                            if (system_type == AGLink.AGL4.SystemType.STY_INT)
                            {
                                type = "Int";
                            }
                            else
                            {
                                type = "Word";
                            }
                            break;
                        case 3:
                            if (system_type == AGLink.AGL4.SystemType.STY_REAL)
                            {
                                type = "Real";
                            }
                            else if (system_type == AGLink.AGL4.SystemType.STY_DINT)
                            {
                                type = "Dint";
                            }
                            else
                            {
                                type = "Dword";
                            }
                            break;
                        case 4: type = "Word"; break;
                        case 5: type = "Word"; break;
                    }
                    string address = string.Empty;
                    string channelName = string.Empty;
                    string moduleName = string.Empty;
                    // OpArea picks the module, the channel and an address prefix ending in a tab.
                    // Area 3 entries get module DataModule, which routes them at import into the
                    // node of their block number.
                    switch (dataRW.OpArea)
                    {
                        case 0: moduleName = "Inputs"; channelName = "Input"; address = "I\t"; break;
                        case 10: moduleName = "PeripheryInputs"; channelName = "PeripheryInput"; address = "PI\t"; break;
                        case 1: moduleName = "Outputs"; channelName = "Output"; address = "O\t"; break;
                        case 2: moduleName = "Marker"; channelName = "Marker"; address = "M\t"; break;
                        case 5: moduleName = "Counter"; channelName = "Counter"; address = "C\t"; break;
                        case 4: moduleName = "Timer"; channelName = "Timer"; address = "T\t"; break;
                        case 3:
                            {
                                moduleName = "DataModule";
                                channelName = "DataModule" + type;
                                address = "DB\t";
                                break;
                            }
                    }
                    // An empty type adds nothing, even though an address description was read.
                    if (!string.IsNullOrEmpty(type))
                    {
                        // add to selection list
                        if (dataRW.OpType == 0)
                        {
                            // A Bool operand shows offset.bit, so M\t4.2. Other types show only
                            // the offset, so M\t4.
                            address += string.Format("{0}.{1}", dataRW.Offset, dataRW.BitNr);
                        }
                        else
                        {
                            address += string.Format("{0}", dataRW.Offset);
                        }

                        // The stored name is the struct prefix plus the last name of the path.
                        // Struct Motor with path "Drive".Motor.speed gives Motor.speed, replacing
                        // the quote-trimmed symbol set above.
                        symbEntry.Name = (!string.IsNullOrEmpty(structName) ? structName + "." : string.Empty) + GetLastNameOfSymbolPath(symbolPath);
                        symbEntry.DataType = type;
                        symbEntry.Address = address;
                        symbEntry.ModuleTypeName = moduleName;
                        symbEntry.ChannelTypeName = channelName;
                        symbEntry.DataTypeName = type;
                        // ByteAddress takes the raw offset, and the bit is reduced modulo 8 on the
                        // next line, so BitNr 11 becomes bit 3.
                        symbEntry.ByteAddress = dataRW.Offset;
                        symbEntry.BitAddress = dataRW.BitNr % 8;    // TIA: fix non-standard byte.bit instead of offset.bit addressing
                        symbEntry.DbAddress = dataRW.DBNr;
                        // New entries start unselected. ImportS7Project only acts on entries whose
                        // Selected flag has been set afterwards.
                        symbEntry.Selected = false;
                        symbEntry.Path = symbolPath;
                        symbEntry.DatablockName = datablockName;
                        selectionList.Add(symbEntry);
                    }
                }
                else
                {
                    // Nodes without an address description yield entries only when the system
                    // node's type name is S7 TCP-IP TIA. On other systems they are ignored.
                    if (((IMalNode)this.MalNode.MalSystem).TypeName == "S7 TCP-IP TIA")
                    {
                        // Masking with -65536 keeps the upper 16 bits of the result. A result
                        // outside the expected error class is traced, and parsing goes on in both
                        // cases.
                        if ((ret & -65536) != unchecked((int)0xFFFA0000))
                        {
                            MalNode.TraceInformation(string.Format("ParseTiaNodeInfos-Result not ERROR_CLASS_SYMBOLIC: {0}: {1}", symbol, ret));
                        }
                        AGLink.AGL4.ValueType valueType = unchecked((AGLink.AGL4.ValueType)(-1));
                        ret = AGLink.AGL4.Symbolic_GetValueType(p_node, ref valueType);
                        if (ret != 0)
                        {
                            TraceLibraryResult("ParseTiaNodeInfos", "Symbolic_GetValueType", ret, true);
                        }
                        string type = string.Empty;
                        // Here the type comes from the system type alone. CHAR and SINT become
                        // Char, S5T and UINT become Word, TIME and UDINT become Dword, and USINT
                        // becomes Byte. Unknown types are traced and leave type empty.
                        switch (system_type)
                        {
                            case AGLink.AGL4.SystemType.STY_BOOL: { type = "Bool"; } break;
                            case AGLink.AGL4.SystemType.STY_BYTE: { type = "Byte"; } break;
                            case AGLink.AGL4.SystemType.STY_WORD: { type = "Word"; } break;
                            case AGLink.AGL4.SystemType.STY_CHAR: { type = "Char"; } break;
                            case AGLink.AGL4.SystemType.STY_SINT: { type = "Char"; } break;
                            case AGLink.AGL4.SystemType.STY_S5T: { type = "Word"; } break;
                            case AGLink.AGL4.SystemType.STY_DWORD: { type = "Dword"; } break;
                            case AGLink.AGL4.SystemType.STY_TIME: { type = "Dword"; } break;
                            case AGLink.AGL4.SystemType.STY_INT: { type = "Int"; } break;
                            case AGLink.AGL4.SystemType.STY_REAL: { type = "Real"; } break;
                            case AGLink.AGL4.SystemType.STY_USINT: { type = "Byte"; } break;
                            case AGLink.AGL4.SystemType.STY_UINT: { type = "Word"; } break;
                            case AGLink.AGL4.SystemType.STY_UDINT: { type = "Dword"; } break;
                            case AGLink.AGL4.SystemType.STY_DINT: { type = "Dint"; } break;
                            default: { MalNode.TraceInformation(string.Format("ParseTiaNodeInfos-Unknown system type: {0}", system_type)); } break;
                        }
                        string moduleName = string.Empty;
                        string channelName = string.Empty;
                        string address = string.Empty;
                        // Only members whose scope is a data block become entries. They get the
                        // block number last seen in the traversal, and no byte or bit address is
                        // assigned. Their Path is set, and import writes it to the channel's path
                        // parameter.
                        switch (system_scope_type)
                        {
                            case AGLink.AGL4.SystemType.STY_DATABLOCK:
                                {
                                    moduleName = "DataModule";
                                    channelName = "DataModule" + type;
                                    address = "DB\t";

                                    this.MalNode.TraceInformation(String.Format("ParseTiaNodeInfos-Get_DATA_RW40: {0}: {1} {2} {3} {4} {5}", symbol, type, datablockNumber, address, moduleName, channelName));
                                    if (!string.IsNullOrEmpty(type))
                                    {
                                        // add to selection list
                                        SymbolTableEntry symbEntry = new SymbolTableEntry();
                                        symbEntry.Name = (!string.IsNullOrEmpty(structName) ? structName + "." : string.Empty) + GetLastNameOfSymbolPath(symbolPath);
                                        symbEntry.Comment = ParseTiaComment(p_node);
                                        symbEntry.DataType = type;
                                        symbEntry.Address = address;
                                        symbEntry.ModuleTypeName = moduleName;
                                        symbEntry.ChannelTypeName = channelName;
                                        symbEntry.DataTypeName = type;
                                        symbEntry.DbAddress = datablockNumber;
                                        symbEntry.DatablockName = datablockName;
                                        symbEntry.Selected = false;
                                        symbEntry.Path = symbolPath;
                                        selectionList.Add(symbEntry);
                                    }
                                }
                                break;
                            case AGLink.AGL4.SystemType.STY_VAR_LOCAL:
                            case AGLink.AGL4.SystemType.STY_VAR_INPUT:
                                {
                                    // ignore
                                    this.MalNode.TraceInformation("ParseTiaNodeInfos-Ignore UDTs");
                                }
                                break;
                            default:
                                this.MalNode.TraceInformation(String.Format("ParseTiaNodeInfos-Unknown system scope: {0}", system_scope_type));
                                break;
                        }
                    }
                }
            }

            // These queries read tag, string, value type and, for leaf nodes, array details, and
            // report any failing call through TraceLibraryResult.
            if (system_scope_type == AGLink.AGL4.SystemType.STY_GV_NUMERIC)
            {
                ParseTiaTagInfos(p_node);
            }
            if (system_type == AGLink.AGL4.SystemType.STY_STRING || system_type == AGLink.AGL4.SystemType.STY_WSTRING)
            {
                ParseTiaStringInfos(p_node);
            }
            ParseTiaValueType(p_node);

            // Leaf nodes are expanded here, before ParseTiaNode asks for their children, and
            // ParseTiaNode collapses them once all children are done.
            if (hierarchy_type == AGLink.AGL4.HierarchyType.HT_Leaf)
            {
                // expand node so childs can be accessed
                ret = AGLink.AGL4.Symbolic_Expand(p_node, 0);
                if (ret != 0)
                {
                    TraceLibraryResult("ParseTiaNodeInfos", "Symbolic_Expand", ret, true);
                }

                ParseTiaArrayInformations(p_node);
            }
        }

        /// <summary>
        /// Returns the last name of a path. Motor.speed gives speed. A path ending in a quote
        /// returns the last quoted name without quotes, so "DB"."a.b" gives a.b with its dot kept.
        /// A path with no dot that does not end in a quote, such as a plain depth 1 name, gives an
        /// empty string.
        /// </summary>
        private static string GetLastNameOfSymbolPath(string symbolPath)
        {
            Match m = Regex.Match(symbolPath, symbolPath.EndsWith("\"") ? @".*""(.+)""$" : @".*\.(.+)$");
            if (!m.Success)
            {
                return String.Empty;
            }
            return m.Groups[1].Value;
        }

        /// <summary>
        /// holt basic name
        /// </summary>
        /// <param name="p_node"></param>
        /// <returns></returns>
        private string ParseTiaNameInfo(IntPtr p_node)
        {
            String symbol_name = "";
            int ret = AGLink.AGL4.Symbolic_GetName(p_node, ref symbol_name);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaNameInfo", "Symbolic_GetName", ret, true);
            }
            string s = "";
            int count = 0;
            // The raw name is passed through Symbolic_EscapeString with fixed flags. On a failure
            // of either call the trace is written and whatever string the call left is returned,
            // which is empty when the call left it untouched.
            ret = AGLink.AGL4.Symbolic_EscapeString(symbol_name, ref s, 0x201, ref count);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaNameInfo", "Symbolic_EscapeString", ret, true);
            }
            return s;
        }

        /// <summary>
        /// Fills the four ref arguments from separate AGL4 queries. A failing query is traced and
        /// does not stop the remaining ones.
        /// </summary>
        private void ParseTiaNodeSchemaInfos(IntPtr p_node, ref AGLink.AGL4.SystemType system_scope_type, ref AGLink.AGL4.SystemTypeState system_type_state, ref AGLink.AGL4.TypeState type_state, ref AGLink.AGL4.HierarchyType hierarchy_type)
        {
            int ret = AGLink.AGL4.Symbolic_GetSystemScope(p_node, ref system_scope_type);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaNodeSchemaInfos", "Symbolic_GetSystemScope", ret, true);
            }
            ret = AGLink.AGL4.Symbolic_GetSystemTypeState(p_node, ref system_type_state);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaNodeSchemaInfos", "Symbolic_GetSystemTypeState", ret, true);
            }
            ret = AGLink.AGL4.Symbolic_GetTypeState(p_node, ref type_state);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaNodeSchemaInfos", "Symbolic_GetTypeState", ret, true);
            }
            ret = AGLink.AGL4.Symbolic_GetHierarchyType(p_node, ref hierarchy_type);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaNodeSchemaInfos", "Symbolic_GetHierarchyType", ret, true);
            }
        }

        /// <summary>
        /// Reads the type descriptor of the node and then its system type, tracing each failing
        /// call.
        /// </summary>
        private void ParseTiaTagInfos(IntPtr p_node)
        {
            IntPtr tag = new IntPtr();
            int ret = AGLink.AGL4.Symbolic_GetType(p_node, ref tag);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaTagInfos", "Symbolic_GetType", ret, true);
            }
            AGLink.AGL4.SystemType tag_system_type = unchecked((AGLink.AGL4.SystemType)(-1));
            ret = AGLink.AGL4.Symbolic_GetSystemType(tag, ref tag_system_type);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaTagInfos", "Symbolic_GetSystemType", ret, true);
            }
        }

        /// <summary>
        /// Reads the maximum size of STRING and WSTRING nodes, tracing a failing call.
        /// </summary>
        private void ParseTiaStringInfos(IntPtr p_node)
        {
            int max_string_size = 0;
            int ret = AGLink.AGL4.Symbolic_GetMaxStringSize(p_node, ref max_string_size);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaStringInfos", "Symbolic_GetMaxStringSize", ret, true);
            }
        }

        /// <summary>
        /// Queries the node's value type and traces a failing call.
        /// </summary>
        private void ParseTiaValueType(IntPtr p_node)
        {
            AGLink.AGL4.ValueType type = unchecked((AGLink.AGL4.ValueType)(-1));
            int ret = AGLink.AGL4.Symbolic_GetValueType(p_node, ref type);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaValueType", "Symbolic_GetValueType", ret, true);
            }
        }

        /// <summary>
        /// Returns the result of the element count query, which is 0 on success. The two type
        /// queries before it only trace failures.
        /// </summary>
        private int ParseTiaArrayInformations(IntPtr p_node)
        {
            IntPtr tag = new IntPtr();
            int ret = AGLink.AGL4.Symbolic_GetType(p_node, ref tag);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaArrayInformations", "Symbolic_GetType", ret, true);
            }
            AGLink.AGL4.SystemType tag_system_type = unchecked((AGLink.AGL4.SystemType)(-1));
            ret = AGLink.AGL4.Symbolic_GetSystemType(tag, ref tag_system_type);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaArrayInformations", "Symbolic_GetSystemType", ret, true);
            }
            int count = 0;
            ret = AGLink.AGL4.Symbolic_GetArrayElementCount(p_node, ref count);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaArrayInformations", "Symbolic_GetArrayElementCount", ret, true);
            }
            return ret;
        }

        /// <summary>
        /// Gets the comment of the last reported comment culture
        /// </summary>
        /// <param name="p_node"></param>
        /// <returns></returns>
        private string ParseTiaComment(IntPtr p_node)
        {
            // With no cultures, an empty string is returned before any comment is read. Otherwise
            // the loop ends with culture set from the last index, so with two cultures the value
            // from index 1 is used. If a culture query fails, culture keeps the previous index's
            // value, or 0.
            int count = 0;
            int ret = AGLink.AGL4.Symbolic_GetCommentCultureCount(p_node, ref count);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaComment", "Symbolic_GetCommentCultureCount", ret, true);
            }
            if (count < 1)
            {
                return String.Empty;
            }
            int culture = 0;
            for (int i = 0; i < count; i++)
            {
                ret = AGLink.AGL4.Symbolic_GetCommentCulture(p_node, i, ref culture);
                if (ret != 0)
                {
                    TraceLibraryResult("ParseTiaComment", "Symbolic_GetCommentCulture", ret, true);
                }
            }
            string comment = String.Empty;
            // A failing comment query returns an empty string, not a partial comment.
            ret = AGLink.AGL4.Symbolic_GetComment(p_node, culture, ref comment);
            if (ret != 0)
            {
                TraceLibraryResult("ParseTiaComment", "Symbolic_GetComment", ret, true);
                return String.Empty;
            }

            return comment;
        }

        /// <summary>
        /// Formats each dimension as lower..upper in braces inside an outer pair. Two dimensions
        /// 0..9 and 1..3 give {{0..9},{1..3}}, and zero dimensions give {}.
        /// </summary>
        private string ParseTiaArrayDimensions(IntPtr p_node)
        {
            string ret_val = "";
            int count = 0;
            int result = AGLink.AGL4.Symbolic_GetArrayDimensionCount(p_node, ref count);
            if (result != 0)
            {
                TraceLibraryResult("ParseTiaArrayDimensions", "Symbolic_GetArrayDimensionCount", result, true);
            }
            ret_val += "{";
            for (int index = 0; index < count; index++)
            {
                int dim_lower = 0;
                int dim_upper = 0;
                result = AGLink.AGL4.Symbolic_GetArrayDimension(p_node, index, ref dim_lower, ref dim_upper);
                if (result != 0)
                {
                    TraceLibraryResult("ParseTiaArrayDimensions", "Symbolic_GetArrayDimension", result, true);
                }
                ret_val += "{" + dim_lower + ".." + dim_upper + "}";
                if (index < count - 1)
                {
                    ret_val += ",";
                }
            }
            ret_val += "}";

            return ret_val;
        }

        /// <summary>
        /// Formats the node's index values in brackets, separated by commas. A two-part index of 2
        /// and 5 gives [2,5], and an index size of 0 gives [].
        /// </summary>
        private string ParseTiaIndex(IntPtr p_node)
        {
            uint index_size = 0;
            int result = AGLink.AGL4.Symbolic_GetIndexSize(p_node, ref index_size);
            if (result != 0)
            {
                TraceLibraryResult("ParseTiaIndex", "Symbolic_GetIndexSize", result, true);
            }
            string index_buffer = "[";
            for (int i = 0; i < index_size; i++)
            {
                int index = 0;
                result = AGLink.AGL4.Symbolic_GetIndex(p_node, i, ref index);
                if (result != 0)
                {
                    TraceLibraryResult("ParseTiaIndex", "Symbolic_GetIndex", result, true);
                }
                index_buffer += index;
                if (i < (index_size - 1))
                {
                    index_buffer += ",";
                }
            }
            index_buffer += "]";

            return index_buffer;
        }

        /// <summary>
        /// Writes the calling method, the library call, the result as eight hex digits and the
        /// library's message for that result. A result of -1 prints as 0xFFFFFFFF.
        /// </summary>
        private void TraceLibraryResult(string method, string aglMethod, int errorNumber, bool diagnosticsOnly = true)
        {
            string errorMessage;
            AGLink.AGL4.GetErrorMsg(errorNumber, out errorMessage);
            this.malNode.TraceInformation(String.Format("{0}-{1}: 0x{2:X8}: {3}", method, aglMethod, errorNumber, errorMessage));
        }
    }
}
