// Stand-in for the AGLink library (class AGL4), written from the plug-in's calls: the commercial
// library cannot be had here. Only the members the plug-in calls.
//
// Symbol file, one format for a TIA project (.ap13) and an AGLink symbol file (.agl):
//   <Symbols>
//     <Node Name='"Start"' Type="BOOL" Scope="GV_NUMERIC" Area="I" Offset="0" Bit="3" Comment="text"/>
//     <Node Name='"Data"' Type="DATABLOCK" Scope="DATABLOCK" Number="1" Area="DB">
//       <Node Name="Bits" Type="BOOL" Array="0..11" Offset="0"/>
//       <Node Name="Motor" Type="STRUCT" Offset="2"><Node Name="On" Type="BOOL" Offset="2"/></Node>
//     </Node>
//   </Symbols>
// Type and Scope are system types without STY_ (for an array, Type is its element type); Area is
// I, Q, M, DB, T, C or PI; Offset is the byte in the area (the number for T and C), Bit the bit
// in it (both default 0); Array is "lo..hi" per dimension, joined by commas. Scope and Area, when
// absent, are the parent's; a node without Area has no absolute address (optimized block).
// Comments are in the invariant culture (LCID 127).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using static Accon.AGLink.AGL4.SystemType;

namespace Accon.AGLink
{
    public static class AGL4
    {
        public enum HierarchyType { HT_Root, HT_Leaf }
        public enum SegmentType { ST_Name, ST_Index }
        // Order matters: the tables Op and Size below are indexed by it.
        public enum SystemType
        {
            STY_BOOL, STY_BYTE, STY_CHAR, STY_SINT, STY_USINT, STY_WORD, STY_INT, STY_UINT, STY_S5T,
            STY_DWORD, STY_DINT, STY_UDINT, STY_REAL, STY_TIME, STY_TIMER, STY_COUNTER,
            STY_LWORD, STY_LINT, STY_ULINT, STY_LREAL, STY_DATE_TIME, STY_STRING, STY_WSTRING,
            STY_BLOCK_DB, STY_STRUCT, STY_UDT, STY_ARRAY, STY_DATABLOCK,
            STY_GV_NUMERIC, STY_VAR_INPUT, STY_VAR_LOCAL
        }
        public enum SystemTypeState { STS_Elementary, STS_Structured }
        public enum TypeState { TS_Complete, TS_Expandable, TS_Expanded }
        public enum ValueType { VT_Elementary, VT_String, VT_Array, VT_Struct, VT_Block }

        public struct DATA_RW40 { public int OpArea, OpType, Offset, BitNr, DBNr; }

        const int E_LICENSE = unchecked((int)0xFFF10001), E_HANDLE = unchecked((int)0xFFFA0001),
            E_TREE = unchecked((int)0xFFFA0002), E_FILE = unchecked((int)0xFFFA0003),
            E_VALUE = unchecked((int)0xFFFA0004), E_ADDRESS = unchecked((int)0xFFFA0005),
            E_TYPE = unchecked((int)0xFFFA0006);
        static readonly Dictionary<int, string> Messages = new Dictionary<int, string> {
            { 0, "no error" }, { E_LICENSE, "no valid licence key" }, { E_HANDLE, "invalid handle" },
            { E_TREE, "the file is no symbol tree" }, { E_FILE, "the file cannot be read or written" },
            { E_VALUE, "the node has no such value" }, { E_ADDRESS, "the node has no absolute address" },
            { E_TYPE, "the type cannot be read as DATA_RW40" } };
        static readonly Dictionary<string, int> Areas = new Dictionary<string, int> {
            { "I", 0 }, { "Q", 1 }, { "M", 2 }, { "DB", 3 }, { "T", 4 }, { "C", 5 }, { "PI", 10 } };
        // DATA_RW40 OpType and byte size per system type (Bool steps by bits).
        static readonly int[] Op = { 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 3, 4, 5 };
        static readonly int[] Size = { 0, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 2, 2, 8, 8, 8, 8, 8, 256, 512 };
        const int Culture = 127;

        class Node
        {
            public Node Up;
            public List<Node> Kids;
            public XElement X;
            public string Name, Comment;
            public SystemType T, E;
            public SystemType? Scope;
            public int Area = -1, Number = -1, Offset, Bit, H, Lin = -1;
            public int[] Lo, Hi;
            public bool Root => Up == null && X != null;
            public int Count { get { int c = 1; for (int i = 0; i < Lo.Length; i++) c *= Math.Max(0, Hi[i] - Lo[i] + 1); return c; } }
        }

        static readonly List<Node> Table = new List<Node>();
        static readonly Stack<int> Free = new Stack<int>();
        static readonly Node[] Types = new Node[Enum.GetValues(typeof(SystemType)).Length];
        static string paraPath;

        static IntPtr Handle(Node n)
        {
            lock (Table)
                if (n.H == 0)
                {
                    if (Free.Count > 0) Table[(n.H = Free.Pop()) - 1] = n;
                    else { Table.Add(n); n.H = Table.Count; }
                }
            return (IntPtr)n.H;
        }

        static Node Get(IntPtr h) { long i = (long)h - 1; return i >= 0 && i < Table.Count ? Table[(int)i] : null; }

        static void Drop(Node n)
        {
            if (n.Kids != null) foreach (var k in n.Kids) Drop(k);
            lock (Table)
                if (n.H > 0) { Table[n.H - 1] = null; Free.Push(n.H); n.H = 0; }
        }

        // The node behind a handle other than a root, else null.
        static Node Leaf(IntPtr h) { var n = Get(h); return n == null || n.Root ? null : n; }

        // 0 when the question makes sense for the node, else why not.
        static int Answer(IntPtr h, bool ok) => ok ? 0 : Get(h) == null ? E_HANDLE : E_VALUE;

        static SystemType Sty(string s) => (SystemType)Enum.Parse(typeof(SystemType), "STY_" + s);

        static Node Build(XElement e, Node up)
        {
            var n = new Node { Up = up };
            if (up == null)
            {
                if (e.Name != "Symbols") throw new FormatException();
                n.X = e;
            }
            else
            {
                if (e.Name != "Node") throw new FormatException();
                Func<string, string> a = k => (string)e.Attribute(k);
                n.Name = a("Name");
                n.Comment = a("Comment");
                n.T = n.E = Sty(a("Type"));
                n.Scope = a("Scope") == null ? up.Scope : Sty(a("Scope"));
                n.Area = a("Area") == null ? up.Area : Areas[a("Area")];
                n.Number = int.Parse(a("Number") ?? "-1");
                n.Offset = int.Parse(a("Offset") ?? "0");
                n.Bit = int.Parse(a("Bit") ?? "0");
                if (a("Array") != null)
                {
                    var d = a("Array").Split(',').Select(s => s.Split(new[] { ".." }, StringSplitOptions.None).Select(int.Parse).ToArray()).ToArray();
                    n.Lo = d.Select(r => r[0]).ToArray();
                    n.Hi = d.Select(r => r[1]).ToArray();
                    n.T = STY_ARRAY;
                    return n;
                }
            }
            n.Kids = e.Elements().Select(c => Build(c, n)).ToList();
            return n;
        }

        static int Load(string file, ref IntPtr handle)
        {
            XElement x;
            try { x = XElement.Load(file); }
            catch (XmlException) { return E_TREE; }
            catch (Exception) { return E_FILE; }
            try { handle = Handle(Build(x, null)); return 0; }
            catch (Exception) { return E_TREE; }
        }

        /// <summary>
        /// Every key is refused here with the licence error, whereas the real library accepts a
        /// valid key.
        /// </summary>
        public static int Activate(string key) => E_LICENSE;

        public static int SetParaPath(string path) { paraPath = path; return 0; }

        public static int GetErrorMsg(int code, out string text)
        {
            bool known = Messages.TryGetValue(code, out text);
            if (!known) text = string.Format("unknown error 0x{0:X8}", code);
            return known ? 0 : E_VALUE;
        }

        public static int Symbolic_LoadTIAProjectSymbols(string file, ref IntPtr handle) => Load(file, ref handle);

        public static int Symbolic_LoadAGLinkSymbolsFromFile(string file, ref IntPtr handle) => Load(file, ref handle);

        public static int Symbolic_SaveAGLinkSymbolsToFile(IntPtr handle, string file)
        {
            var n = Get(handle);
            if (n == null || !n.Root) return E_HANDLE;
            try
            {
                using (var w = new XmlTextWriter(file, new UTF8Encoding(false)) { Formatting = Formatting.Indented, Indentation = 1, QuoteChar = '\'' })
                    n.X.Save(w);
                return 0;
            }
            catch (Exception) { return E_FILE; }
        }

        public static int Symbolic_FreeHandle(IntPtr handle) { var n = Get(handle); if (n != null) Drop(n); return Answer(handle, n != null); }

        public static int Symbolic_GetChildCount(IntPtr node, ref int count) { var n = Get(node); if (n != null) count = n.Kids == null ? 0 : n.Kids.Count; return Answer(node, n != null); }

        public static int Symbolic_GetChild(IntPtr node, int index, ref IntPtr child)
        {
            var n = Get(node);
            bool ok = n?.Kids != null && index >= 0 && index < n.Kids.Count;
            if (ok) child = Handle(n.Kids[index]);
            return Answer(node, ok);
        }

        public static int Symbolic_Expand(IntPtr node, int flags)
        {
            var n = Get(node);
            if (n != null && n.T == STY_ARRAY && n.Kids == null)
            {
                int count = n.Count, size = (int)n.E < Size.Length ? Size[(int)n.E] : 0;
                n.Kids = new List<Node>(count);
                for (int i = 0; i < count; i++)
                {
                    var k = new Node { Up = n, T = n.E, E = n.E, Scope = n.Scope, Area = n.Area, Lin = i };
                    if (n.E == STY_BOOL) { int b = n.Offset * 8 + n.Bit + i; k.Offset = b >> 3; k.Bit = b & 7; }
                    else k.Offset = n.Offset + i * size;
                    n.Kids.Add(k);
                }
            }
            return Answer(node, n != null);
        }

        public static int Symbolic_Collapse(IntPtr node)
        {
            var n = Get(node);
            if (n != null && n.T == STY_ARRAY && n.Kids != null)
            {
                foreach (var k in n.Kids) Drop(k);
                n.Kids = null;
            }
            return Answer(node, n != null);
        }

        public static int Symbolic_GetHierarchyType(IntPtr node, ref HierarchyType type)
        {
            var n = Get(node);
            if (n != null) type = n.Root ? HierarchyType.HT_Root : HierarchyType.HT_Leaf;
            return Answer(node, n != null);
        }

        public static int Symbolic_GetSegmentType(IntPtr node, ref SegmentType type)
        {
            var n = Leaf(node);
            if (n != null) type = n.Lin >= 0 ? SegmentType.ST_Index : SegmentType.ST_Name;
            return Answer(node, n != null);
        }

        public static int Symbolic_GetName(IntPtr node, ref string name) { var n = Leaf(node); if (n?.Name != null) name = n.Name; return Answer(node, n?.Name != null); }

        public static int Symbolic_EscapeString(string text, ref string escaped, int flags, ref int count)
        {
            if (text == null) return E_VALUE;
            escaped = text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"' || Regex.IsMatch(text, "^[A-Za-z_][A-Za-z0-9_]*$")
                ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
            count = escaped.Length;
            return 0;
        }

        public static int Symbolic_GetLinearIndex(IntPtr node, ref uint index) { var n = Leaf(node); if (n?.Lin >= 0) index = (uint)n.Lin; return Answer(node, n?.Lin >= 0); }

        public static int Symbolic_GetIndexSize(IntPtr node, ref uint size) { var n = Leaf(node); if (n?.Lin >= 0) size = (uint)n.Up.Lo.Length; return Answer(node, n?.Lin >= 0); }

        public static int Symbolic_GetIndex(IntPtr node, int dimension, ref int index)
        {
            var n = Leaf(node);
            bool ok = n?.Lin >= 0 && dimension >= 0 && dimension < n.Up.Lo.Length;
            if (ok)
            {
                int[] lo = n.Up.Lo, hi = n.Up.Hi;
                int stride = 1;
                for (int d = lo.Length - 1; d > dimension; d--) stride *= hi[d] - lo[d] + 1;
                index = lo[dimension] + n.Lin / stride % (hi[dimension] - lo[dimension] + 1);
            }
            return Answer(node, ok);
        }

        public static int Symbolic_DatablockGetNumber(IntPtr node, out int number)
        {
            var n = Leaf(node);
            bool ok = n != null && n.T == STY_DATABLOCK && n.Number >= 0;
            number = ok ? n.Number : 0;
            return Answer(node, ok);
        }

        public static int Symbolic_GetSystemScope(IntPtr node, ref SystemType scope) { var n = Leaf(node); if (n?.Scope != null) scope = n.Scope.Value; return Answer(node, n?.Scope != null); }

        public static int Symbolic_GetSystemTypeState(IntPtr node, ref SystemTypeState state)
        {
            var n = Leaf(node);
            if (n != null) state = n.T >= STY_STRUCT && n.T <= STY_DATABLOCK ? SystemTypeState.STS_Structured : SystemTypeState.STS_Elementary;
            return Answer(node, n != null);
        }

        public static int Symbolic_GetTypeState(IntPtr node, ref TypeState state)
        {
            var n = Leaf(node);
            if (n != null) state = n.T != STY_ARRAY ? TypeState.TS_Complete : n.Kids == null ? TypeState.TS_Expandable : TypeState.TS_Expanded;
            return Answer(node, n != null);
        }

        public static int Symbolic_GetSystemType(IntPtr node, ref SystemType type) { var n = Leaf(node); if (n != null) type = n.T; return Answer(node, n != null); }

        // The type of a node (for an array: of its elements) is one shared node per system type.
        public static int Symbolic_GetType(IntPtr node, ref IntPtr type)
        {
            var n = Leaf(node);
            if (n != null) type = Handle(Types[(int)n.E] ?? (Types[(int)n.E] = new Node { T = n.E, E = n.E }));
            return Answer(node, n != null);
        }

        public static int Symbolic_GetValueType(IntPtr node, ref ValueType type)
        {
            var n = Leaf(node);
            if (n != null)
                type = n.T == STY_STRING || n.T == STY_WSTRING ? ValueType.VT_String
                    : n.T == STY_ARRAY ? ValueType.VT_Array
                    : n.T == STY_STRUCT || n.T == STY_UDT ? ValueType.VT_Struct
                    : n.T == STY_DATABLOCK ? ValueType.VT_Block : ValueType.VT_Elementary;
            return Answer(node, n != null);
        }

        public static int Symbolic_GetMaxStringSize(IntPtr node, ref int size)
        {
            var n = Leaf(node);
            bool ok = n != null && (n.T == STY_STRING || n.T == STY_WSTRING);
            if (ok) size = 254; // the S7 length of a string declared without one
            return Answer(node, ok);
        }

        public static int Symbolic_Get_DATA_RW40(IntPtr node, ref DATA_RW40 data, ref int mode)
        {
            var n = Leaf(node);
            if (n == null) return Answer(node, false);
            if (n.Area < 0) return E_ADDRESS;
            if ((int)n.T >= Op.Length) return E_TYPE;
            var db = n.Up;
            while (db != null && db.T != STY_DATABLOCK) db = db.Up;
            data.OpArea = n.Area;
            data.OpType = Op[(int)n.T];
            data.Offset = n.Offset;
            data.BitNr = n.Offset * 8 + n.Bit;
            data.DBNr = db == null ? 0 : db.Number;
            return 0;
        }

        public static int Symbolic_GetArrayElementCount(IntPtr node, ref int count) { var n = Leaf(node); if (n != null) count = n.Lo == null ? 0 : n.Count; return Answer(node, n != null); }

        public static int Symbolic_GetArrayDimensionCount(IntPtr node, ref int count) { var n = Leaf(node); if (n != null) count = n.Lo == null ? 0 : n.Lo.Length; return Answer(node, n != null); }

        public static int Symbolic_GetArrayDimension(IntPtr node, int dimension, ref int lower, ref int upper)
        {
            var n = Leaf(node);
            bool ok = n?.Lo != null && dimension >= 0 && dimension < n.Lo.Length;
            if (ok) { lower = n.Lo[dimension]; upper = n.Hi[dimension]; }
            return Answer(node, ok);
        }

        public static int Symbolic_GetCommentCultureCount(IntPtr node, ref int count) { var n = Leaf(node); if (n != null) count = n.Comment == null ? 0 : 1; return Answer(node, n != null); }

        public static int Symbolic_GetCommentCulture(IntPtr node, int index, ref int culture)
        {
            var n = Leaf(node);
            bool ok = n?.Comment != null && index == 0;
            if (ok) culture = Culture;
            return Answer(node, ok);
        }

        public static int Symbolic_GetComment(IntPtr node, int culture, ref string comment)
        {
            var n = Leaf(node);
            bool ok = n?.Comment != null && culture == Culture;
            if (ok) comment = n.Comment;
            return Answer(node, ok);
        }
    }
}
