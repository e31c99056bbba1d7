/*
 * Groups the pipes of a LeituraTubos reading by PipeType and builds one TipoTuboInfo per type.
 * Each entry holds the type's name, its pipe count, a suggested color, and how many of its pipes
 * fall under each system name. Pipes without a type id are skipped. Types are listed by pipe
 * count, largest first.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.Exportar.IFCColorido;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Colorir Tipos de Tubulação — agrupa os tubos lidos pelo PipeType de cada tubo e
    /// monta a lista de tipos em uso, com a COR SUGERIDA já calculada e os sistemas
    /// que usam cada tipo.
    /// </summary>
    public static class ColetarTiposTuboAtivosAction
    {
        public static List<TipoTuboInfo> Execute(Document doc, View view = null)
        {
            return Execute(doc, view, null);
        }

        /// <summary>Versão que aceita uma <see cref="LeituraTubos"/> já feita (ver a mesma
        /// sobrecarga em <see cref="ColetarSistemasAtivosAction"/>).</summary>
        public static List<TipoTuboInfo> Execute(Document doc, View view, LeituraTubos leitura)
        {
            if (leitura == null) leitura = LeituraTubos.Ler(doc, view);

            var dic = new Dictionary<ElementId, _Acc>();
            var nomeSistemaCache = new Dictionary<ElementId, string>();

            foreach (TuboLido tubo in leitura.Tubos)
            {
                ElementId tipoId = tubo.TipoId;
                // Pipes skipped here are not counted anywhere, so the type counts can sum to less
                // than the reading's Total.
                if (tipoId == null || tipoId == ElementId.InvalidElementId)
                    continue;

                if (!dic.ContainsKey(tipoId))
                {
                    // The name and sample id come from the first pipe seen of each type. An
                    // element that isn't a PipeType is named "(sem nome)".
                    var tipoTubo = doc.GetElement(tipoId) as PipeType;
                    dic[tipoId] = new _Acc
                    {
                        Nome = tipoTubo?.Name ?? "(sem nome)",
                        Contagem = 0,
                        AmostraId = tubo.Id,
                        Sistemas = new Dictionary<string, int>()
                    };
                }
                dic[tipoId].Contagem++;

                // NomeDoElemento returns null for an invalid id, a missing element or a failed
                // read. Those cases, and an empty name, are all counted under "Sem sistema". The
                // cache lasts for the whole loop, so each system type is looked up only once.
                string nomeSistema = "Sem sistema";
                string nomeSys = LeituraTubos.NomeDoElemento(doc, tubo.SistemaTipoId, nomeSistemaCache);
                if (!string.IsNullOrEmpty(nomeSys))
                    nomeSistema = nomeSys;
                if (!dic[tipoId].Sistemas.ContainsKey(nomeSistema))
                    dic[tipoId].Sistemas[nomeSistema] = 0;
                dic[tipoId].Sistemas[nomeSistema]++;
            }

            View activeView = doc.ActiveView;
            var lista = new List<TipoTuboInfo>();
            foreach (var kv in dic.OrderByDescending(k => k.Value.Contagem))
            {
                // The color is resolved from the type name and the first pipe's id, and
                // CorEscolhida starts as that suggestion.
                Color cor = CoresDefaultProvider.ResolverCorPorTipo(doc, activeView, kv.Value.Nome, kv.Value.AmostraId);
                lista.Add(new TipoTuboInfo
                {
                    TipoId = kv.Key,
                    Nome = kv.Value.Nome,
                    QtdeTubos = kv.Value.Contagem,
                    CorSugerida = cor,
                    CorEscolhida = cor,
                    SistemasUsando = kv.Value.Sistemas
                });
            }
            return lista;
        }

        /// <summary>
        /// Holds the per-type tally. Sistemas maps each system name to the number of this type's
        /// pipes in that system.
        /// </summary>
        private class _Acc
        {
            public string Nome;
            public int Contagem;
            public ElementId AmostraId;
            public Dictionary<string, int> Sistemas;
        }
    }
}
