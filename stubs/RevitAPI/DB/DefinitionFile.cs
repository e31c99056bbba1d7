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
}
