// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup { TextNoteType, ViewportType, DimensionType, FilledRegionType }

    public partial class Document
    {
        public BrowserOrganization OrganizacaoFolhas { get; set; }

        /// <summary>O tipo padrão do grupo: o primeiro tipo do documento com a classe do grupo.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup g)
        {
            System.Type t = g == ElementTypeGroup.TextNoteType ? typeof(TextNoteType) : g == ElementTypeGroup.FilledRegionType ? typeof(FilledRegionType) : typeof(ElementType);
            return Elementos.FirstOrDefault(e => t.IsInstanceOfType(e))?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>Grava o documento: o stand-in só marca o caminho e escreve um arquivo vazio.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (System.IO.File.Exists(filepath) && (options == null || !options.OverwriteExistingFile))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("O arquivo já existe.");
            System.IO.File.WriteAllBytes(filepath, new byte[0]);
            PathName = filepath; IsModified = false;
        }
    }

    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; }
    }
}
