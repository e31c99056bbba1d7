// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.IO;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Arquivo de parâmetros compartilhados em texto (linhas GROUP e PARAM separadas por tab): lido
    /// ao abrir; grupos e definições criados são acrescentados ao arquivo.
    /// </summary>
    public partial class DefinitionFile
    {
        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        public DefinitionFile(string caminho)
        {
            Filename = caminho;
            Groups = new DefinitionGroups(this);
            foreach (string linha in File.ReadAllLines(caminho))
            {
                string[] c = linha.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3) Groups.Add(new DefinitionGroup(this, c[1], c[2]));
                else if (c[0] == "PARAM" && c.Length >= 6)
                {
                    DefinitionGroup g = Groups.Find(x => x.Id == c[5]);
                    g?.Definitions.Add(new ExternalDefinition { GUID = new Guid(c[1]), Name = c[2], TipoDeDado = new ForgeTypeId(c[3]) });
                }
            }
        }

        internal void Acrescentar(string linha) => File.AppendAllText(Filename, linha + Environment.NewLine, Encoding.Unicode);
    }
}
