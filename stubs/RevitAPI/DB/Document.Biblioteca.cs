// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Lê o .rfa do stand-in como a outra sobrecarga, sem opções: já carregada, false.</summary>
        public bool LoadFamily(string filename, out Family family) => LoadFamily(filename, null, out family);

        /// <summary>Grava no caminho dado, que passa a ser o do documento: a família de EditFamily no formato .rfa do
        /// stand-in (Document.Familias.cs), com a versão da aplicação e os seus tipos; outro documento, a listagem.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && (options == null || !options.OverwriteExistingFile))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("O arquivo já existe: " + filepath);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filepath)));
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath);
            if (FamiliaEditada == null) Save();
            else File.WriteAllText(filepath, string.Join("\n", FamiliaEditada.GetFamilySymbolIds().Select(id => "Tipo: " + FamiliaEditada.Document.GetElement(id).Name)
                .Prepend("Format: " + Application.VersionNumber)), System.Text.Encoding.Unicode);
        }

        /// <summary>As linhas (id, classe, nome) que Save grava.</summary>
        internal static IEnumerable<string[]> LerListagem(string caminho)
            => File.ReadAllLines(caminho).Select(l => l.Split('\t')).Where(c => c.Length >= 3);
    }
}
