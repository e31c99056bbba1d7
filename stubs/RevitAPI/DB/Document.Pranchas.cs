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

        /// <summary>A versao que o arquivo tem: nula enquanto o documento nunca foi salvo.</summary>
        public static DocumentVersion GetDocumentVersion(Document doc)
            => string.IsNullOrEmpty(doc?.PathName) ? null : new DocumentVersion(doc._guidDoArquivo ??= System.Guid.NewGuid(), 1);
        private System.Guid? _guidDoArquivo;

        /// <summary>O caminho do central: so num modelo compartilhado.</summary>
        public ModelPath GetWorksharingCentralModelPath() => IsWorkshared ? new ModelPath { Texto = PathName ?? "" } : null;

    }

    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; }
    }
}
