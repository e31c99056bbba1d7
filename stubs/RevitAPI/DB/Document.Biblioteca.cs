// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Carrega a família do arquivo: o nome é o do arquivo; os tipos são as linhas FamilySymbol da
        /// listagem do stand-in (senão um tipo com o nome da família). false quando já está carregada.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            _ExigirTransacao();
            if (!File.Exists(filename)) throw new Autodesk.Revit.Exceptions.ArgumentException("Arquivo não existe: " + filename);
            string nome = Path.GetFileNameWithoutExtension(filename);
            family = null;
            if (Elementos.OfType<Family>().Any(f => f.Name == nome)) return false;
            family = Adicionar(new Family { Name = nome });
            var tipos = LerListagem(filename).Where(c => c[1] == nameof(FamilySymbol)).Select(c => c[2]).ToList();
            if (tipos.Count == 0) tipos.Add(nome);
            foreach (var t in tipos) Adicionar(new FamilySymbol { Name = t, Family = family, FamilyName = nome });
            return true;
        }

        /// <summary>Grava a listagem do stand-in no caminho dado, que passa a ser o do documento.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && (options == null || !options.OverwriteExistingFile))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("O arquivo já existe: " + filepath);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filepath)));
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath);
            Save();
        }

        /// <summary>As linhas (id, classe, nome) que Save grava.</summary>
        internal static IEnumerable<string[]> LerListagem(string caminho)
            => File.ReadAllLines(caminho).Select(l => l.Split('\t')).Where(c => c.Length >= 3);
    }
}
