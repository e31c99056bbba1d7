/*
 * Checks the family types the cfg asks for against the FamilySymbols in the open project.
 * ConferenciaTiposRegra.Conferir reports what is missing in Faltas. Each shortfall is then copied
 * into AindaFaltam and gets one report warning, worded differently for factory families and the
 * user's own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.Shared
{
    public static partial class PreparoFamilias
    {
        /// <summary>
        /// Confere no projeto os tipos de familia que o cfg pede (chave conferir_tipos_familia):
        /// o que falta fica em Faltas/AindaFaltam, com um aviso por familia para o relatorio.
        /// </summary>
        public static ResultadoConferenciaTipos ConferirTipos(Document doc, IList<TipoPedido> pedidos)
        {
            var r = new ResultadoConferenciaTipos();
            // When the cfg switch is off, only Desligada is set; the two returns below set
            // NaoRodou instead, so a caller can tell "off" from "could not run".
            if (!ConferenciaTiposRegra.Ligada(ArtemisConfig.GetRaw(ConferenciaTiposRegra.CHAVE_CFG, null))) { r.Desligada = true; return r; }
            if (doc == null) { r.NaoRodou = "sem documento"; return r; }
            if (pedidos == null) { r.NaoRodou = "diario sem leitura"; return r; }
            var sw = Stopwatch.StartNew();
            // This maps each family name to its type names, ignoring case on the family name, and
            // drops symbols without a Family. For example, two symbols of family "Pia" give one
            // entry with both type names.
            var tiposPorFamilia = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Family != null)
                .GroupBy(s => s.Family.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (ICollection<string>)g.Select(s => s.Name).ToList(), StringComparer.OrdinalIgnoreCase);
            // For a family that is not in the project, the lookup gives Conferir null rather than
            // an empty list.
            ConferenciaTiposRegra.Conferir(pedidos,
                f => tiposPorFamilia.TryGetValue(f, out ICollection<string> t) ? t : null,
                PreparoFamiliasRegra.EhFamiliaDeFabrica, r);
            foreach (FaltaDeTipos f in r.Faltas)
            {
                // The indexer copies the list; if a family appears twice in Faltas, the later
                // entry overwrites the earlier one instead of throwing.
                r.AindaFaltam[f.Familia] = new List<string>(f.Tipos);
                r.Avisos.Add(f.DeFabrica
                    ? ConferenciaTiposRegra.AvisoFabricaNaoCompletada(f.Familia, f.Tipos, "recarregue as famílias do padrão")
                    : ConferenciaTiposRegra.AvisoPropria(f.Familia, f.Tipos));
            }
            // The time covers only the collection and the check, because the early returns skip
            // this line.
            r.Ms = sw.ElapsedMilliseconds;
            return r;
        }
    }
}
