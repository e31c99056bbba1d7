// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>Arquivo de parâmetros compartilhados (texto com linhas GROUP e PARAM separadas por tabulação):
    /// lido ao abrir, regravado a cada grupo ou definição criados.</summary>
    public partial class DefinitionFile
    {
        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        public DefinitionFile(string caminho)
        {
            Filename = caminho;
            Groups = new DefinitionGroups(this);
            var porId = new Dictionary<string, DefinitionGroup>();
            foreach (var linha in File.ReadAllLines(caminho))
            {
                var c = linha.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3) porId[c[1]] = Groups._Novo(c[2]);
                else if (c[0] == "PARAM" && c.Length >= 6 && porId.TryGetValue(c[5], out var g))
                    g.Definitions._Acrescentar(new ExternalDefinition
                    {
                        GUID = Guid.Parse(c[1]), Name = c[2], Tipo = new ForgeTypeId(c[3]), OwnerGroup = g,
                        Visible = c.Length < 7 || c[6] != "0", Description = c.Length > 7 ? c[7] : ""
                    });
            }
        }

        internal void _Gravar()
        {
            var sb = new StringBuilder("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n");
            var grupos = Groups.ToList();
            for (int i = 0; i < grupos.Count; i++) sb.Append("GROUP\t").Append(i + 1).Append('\t').Append(grupos[i].Name).Append("\r\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n");
            for (int i = 0; i < grupos.Count; i++)
                foreach (ExternalDefinition d in grupos[i].Definitions)
                    sb.Append("PARAM\t").Append(d.GUID).Append('\t').Append(d.Name).Append('\t').Append(d.Tipo.TypeId).Append("\t\t")
                      .Append(i + 1).Append('\t').Append(d.Visible ? "1" : "0").Append('\t').Append(d.Description).Append("\t1\r\n");
            File.WriteAllText(Filename, sb.ToString());
        }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _arquivo;
        private readonly List<DefinitionGroup> _itens = new List<DefinitionGroup>();
        public DefinitionGroups(DefinitionFile arquivo) { _arquivo = arquivo; }
        internal DefinitionGroup _Novo(string nome) { var g = new DefinitionGroup(_arquivo, nome); _itens.Add(g); return g; }
        public DefinitionGroup Create(string nome)
        {
            if (get_Item(nome) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("Grupo já existe: " + nome);
            var g = _Novo(nome); _arquivo._Gravar(); return g;
        }
        public DefinitionGroup get_Item(string nome) => _itens.FirstOrDefault(g => g.Name == nome);
        public int Size => _itens.Count;
        public IEnumerator<DefinitionGroup> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        public string Name { get; }
        public Definitions Definitions { get; }
        public DefinitionGroup(DefinitionFile arquivo, string nome) { Name = nome; Definitions = new Definitions(arquivo, this); }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _arquivo;
        private readonly DefinitionGroup _grupo;
        private readonly List<Definition> _itens = new List<Definition>();
        public Definitions(DefinitionFile arquivo, DefinitionGroup grupo) { _arquivo = arquivo; _grupo = grupo; }
        internal void _Acrescentar(Definition d) => _itens.Add(d);
        public Definition Create(ExternalDefinitionCreationOptions op)
        {
            if (get_Item(op.Name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("Definição já existe: " + op.Name);
            var d = new ExternalDefinition
            {
                Name = op.Name, GUID = op.GUID == Guid.Empty ? Guid.NewGuid() : op.GUID, Tipo = op.Type,
                Visible = op.Visible, Description = op.Description ?? "", OwnerGroup = _grupo
            };
            _itens.Add(d); _arquivo._Gravar(); return d;
        }
        public Definition get_Item(string nome) => _itens.FirstOrDefault(d => d.Name == nome);
        public int Size => _itens.Count;
        public IEnumerator<Definition> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
