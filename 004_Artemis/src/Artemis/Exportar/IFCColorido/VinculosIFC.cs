using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Vínculos Revit no export IFC: o estado de cada vínculo do projeto (carregado, visível na vista,
    /// com geometria, identificável) e a informação do export federado dos que entram.
    /// </summary>
    public static class VinculosIFC
    {
        // O add-in roda no Revit 2025/2026, cujo exportador IFC aceita o export federado por vínculo.
        public static bool MecanismoDisponivel => true;

        // Valor de ExportingLinks por modo; null = modo sem export federado (não exportar, IFCs separados).
        public static string NomeEnumRevit(IFCLinkedFileExport modo)
            => modo == IFCLinkedFileExport.ComoMesclados ? "AsMerged" : null;

        public static void Resolver(Document doc, View3D vista3D, ResultadoVinculosIFC r, Action<string> onLog)
        {
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                var v = new VinculoIFCInfo { Id = li.Id, Nome = li.Name, Salt = li.UniqueId, Status = StatusVinculoIFC.Incluido };
                Document ld = li.GetLinkDocument();
                if (ld == null) { v.Status = StatusVinculoIFC.NaoCarregado; v.Motivo = "vínculo não carregado"; }
                else if (vista3D != null && li.IsHidden(vista3D)) { v.Status = StatusVinculoIFC.ForaDaVista; v.Motivo = "oculto na vista 3D"; }
                else if (!ld.Elementos.Any(e => !(e is View) && !(e is ElementType) && e.get_BoundingBox(null) != null))
                { v.Status = StatusVinculoIFC.SemGeometria; v.Motivo = "sem geometria"; }
                else if (string.IsNullOrWhiteSpace(v.Salt) || v.Salt.Contains(";") || v.Salt.Contains("|"))
                { v.Status = StatusVinculoIFC.SaltInvalido; v.Motivo = "identificador do vínculo inválido"; }
                r.Vinculos.Add(v);
                onLog?.Invoke("[IFC] Vinculo '" + v.Nome + "': " + v.Status);
            }
        }

        // "id|identificador" de cada vínculo incluído, separados por ';'; vazio quando nenhum entra.
        public static string MontarFederatedLinkInfo(ResultadoVinculosIFC r)
            => string.Join(";", r.Vinculos.Where(v => v.Status == StatusVinculoIFC.Incluido)
                .Select(v => ElementIdCompat.ValorId(v.Id) + "|" + v.Salt));
    }
}
