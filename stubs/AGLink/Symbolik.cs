// Stand-in for the AGLink library's S7 project reader (namespace Accon.Symbolik), written from the
// plug-in's calls: the commercial library cannot be had here. Only the members the plug-in calls.
//
// S7 project file:
//   <S7Project>
//     <Program Name="S7-Programm(1)">
//       <Symbol Name="Start" Address="E 0.3" Type="BOOL" Comment="text"/>
//       <Symbol Name="Recipe" Address="DB 12" Type="DB"/>
//       <DB Number="12"><Symbol Name="Speed" Address="DBW 2" Type="INT"/></DB>
//     </Program>
//   </S7Project>
// DataRW.Offset and BitNr are the byte and bit of the address's last part ("0.3"), DBNr the DB's
// Number; Format comes from Type (BOOL 1 ... REAL 8, COUNTER 28, TIMER 29, else 0).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Accon.AGLink;

namespace Accon.Symbolik
{
    public class S7Project
    {
        readonly string file;
        public List<S7Program> Programme { get; } = new List<S7Program>();

        public S7Project(string file) { this.file = file; }

        public int openProject()
        {
            Programme.Clear();
            try
            {
                var x = XElement.Load(file);
                if (x.Name != "S7Project") return unchecked((int)0xFFFA0002);
                Programme.AddRange(x.Elements("Program").Select(p => new S7Program(p)).ToList());
                return 0;
            }
            catch (Exception) { return unchecked((int)0xFFFA0002); }
        }
    }

    public class S7Program
    {
        readonly List<DB> dbs;
        public string Name { get; }
        public SymbolList Symbolik { get; }
        public List<DB> DBs { get; } = new List<DB>();

        internal S7Program(XElement x)
        {
            Name = (string)x.Attribute("Name") ?? "";
            Symbolik = new SymbolList(x.Elements("Symbol").Select(s => new Symbol(s)).ToList());
            dbs = x.Elements("DB").Select(d => new DB(d)).ToList();
        }

        public void loadDBList() { DBs.Clear(); DBs.AddRange(dbs); }
    }

    public class SymbolList
    {
        readonly List<Symbol> all;
        public List<Symbol> Symbole { get; } = new List<Symbol>();

        internal SymbolList(List<Symbol> all) { this.all = all; }

        public void loadAllSymbols() { Symbole.Clear(); Symbole.AddRange(all); }
    }

    public class DB
    {
        readonly List<DBSymbol> all;
        public List<DBSymbol> DBSymbole { get; } = new List<DBSymbol>();

        internal DB(XElement x)
        {
            int nr = int.Parse((string)x.Attribute("Number"));
            all = x.Elements("Symbol").Select(s => new DBSymbol(s, nr)).ToList();
        }

        public void loadDBSymbols() { DBSymbole.Clear(); DBSymbole.AddRange(all); }
    }

    public class Symbol : IComparable<Symbol>
    {
        static readonly string[] Formats = { "", "BOOL", "BYTE", "CHAR", "WORD", "INT", "DWORD", "DINT", "REAL" };
        public string Symbolname { get; }
        public string Comment { get; }
        public string AbsOpd { get; }
        public int Format { get; }
        public AGL4.DATA_RW40 DataRW;

        internal Symbol(XElement x)
        {
            Symbolname = (string)x.Attribute("Name") ?? "";
            Comment = (string)x.Attribute("Comment") ?? "";
            AbsOpd = (string)x.Attribute("Address") ?? "";
            string type = ((string)x.Attribute("Type") ?? "").ToUpperInvariant();
            Format = type == "COUNTER" ? 28 : type == "TIMER" ? 29 : Math.Max(0, Array.IndexOf(Formats, type));
            string[] at = AbsOpd.Trim().Split(' ').Last().Split('.');
            int.TryParse(at[0], out DataRW.Offset);
            if (at.Length > 1) int.TryParse(at[1], out DataRW.BitNr);
        }

        public int CompareTo(Symbol other) => string.CompareOrdinal(Symbolname, other.Symbolname);
    }

    public class DBSymbol : Symbol
    {
        public int DBNr => DataRW.DBNr;

        internal DBSymbol(XElement x, int dbNr) : base(x) { DataRW.DBNr = dbNr; }
    }
}
