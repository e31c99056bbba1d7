/*
 * Groups the pipes of a LeituraTubos reading by piping system type and builds one SistemaInfo per
 * system. Each entry holds the system's name, classification, pipe count, up to 20 sample pipe ids
 * and a suggested color, plus the pipe types used within it and their counts. Pipes without a
 * system type are left out. Systems, and the pipe types inside each one, are listed by pipe count,
 * largest first.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.Exportar.IFCColorido;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Colorir Sistemas — agrupa os tubos lidos pelo tipo de sistema (PipingSystemType)
    /// e monta a lista de sistemas em uso, com a COR SUGERIDA calculada na hora.
    ///
    /// Um sistema por linha, com a contagem de tubos que pertencem a ele, os tipos de tubo
    /// usados dentro dele e a cor sugerida.
    /// </summary>
    public static class ColetarSistemasAtivosAction
    {
        public static List<SistemaInfo> Execute(Document doc, View view = null)
        {
            return Execute(doc, view, null);
        }

        /// <summary>
        /// Versão que aceita uma <see cref="LeituraTubos"/> já feita.
        /// Passar a mesma leitura, aqui e na coleta de tipos/segmentos, faz as três listas
        /// cobrirem exatamente o mesmo conjunto de tubos.
        /// </summary>
        public static List<SistemaInfo> Execute(Document doc, View view, LeituraTubos leitura)
        {
            if (leitura == null) leitura = LeituraTubos.Ler(doc, view);

            var dic = new Dictionary<ElementId, _Acc>();

            foreach (TuboLido tubo in leitura.Tubos)
            {
                ElementId sysTypeId = tubo.SistemaTipoId;
                // Pipes not in a piping system are skipped, so the QtdeTubos values summed across
                // all systems can be lower than the reading's Total.
                if (sysTypeId == null || sysTypeId == ElementId.InvalidElementId)
                    continue;

                if (!dic.ContainsKey(sysTypeId))
                {
                    // The first pipe seen for a system fixes its name, classification and sample
                    // id. An element that isn't a PipingSystemType gets "(sem nome)" and an empty
                    // classification.
                    var sysType = doc.GetElement(sysTypeId) as PipingSystemType;
                    dic[sysTypeId] = new _Acc
                    {
                        Nome = sysType?.Name ?? "(sem nome)",
                        Classificacao = sysType?.SystemClassification.ToString() ?? "",
                        Contagem = 0,
                        AmostraId = tubo.Id,
                        SubTipos = new Dictionary<ElementId, _SubAcc>(),
                        IdsAmostras = new List<long>()
                    };
                }
                dic[sysTypeId].Contagem++;
                // The first 20 pipe ids are kept as samples, while Contagem still counts every
                // pipe.
                if (dic[sysTypeId].IdsAmostras.Count < 20)
                    dic[sysTypeId].IdsAmostras.Add(ElementIdCompat.ValorId(tubo.Id));

                ElementId tipoId = tubo.TipoId;
                // A pipe without a valid type id counts toward its system but toward no subtype,
                // so the subtype counts can sum to less than the system's count.
                if (tipoId != null && tipoId != ElementId.InvalidElementId)
                {
                    if (!dic[sysTypeId].SubTipos.TryGetValue(tipoId, out var sub))
                    {
                        var tipoTubo = doc.GetElement(tipoId) as PipeType;
                        sub = new _SubAcc
                        {
                            Nome = tipoTubo?.Name ?? "(sem nome)",
                            Contagem = 0,
                            AmostraId = tubo.Id
                        };
                        dic[sysTypeId].SubTipos[tipoId] = sub;
                    }
                    // sub refers to the _SubAcc stored in SubTipos, so incrementing it updates the
                    // stored entry.
                    sub.Contagem++;
                }
            }

            View activeView = doc.ActiveView;
            var lista = new List<SistemaInfo>();
            foreach (var kv in dic.OrderByDescending(k => k.Value.Contagem))
            {
                // A color is resolved once per system, using the first pipe's id as the sample.
                // Subtypes get no color here, and both of their color fields stay null.
                Color cor = CoresDefaultProvider.ResolverCor(doc, activeView, kv.Value.Nome, kv.Value.Classificacao, kv.Key, kv.Value.AmostraId);
                var info = new SistemaInfo
                {
                    Nome = kv.Value.Nome,
                    Classificacao = kv.Value.Classificacao,
                    SystemTypeId = kv.Key,
                    QtdeTubos = kv.Value.Contagem,
                    CorSugerida = cor,
                    CorEscolhida = cor,
                    IdsAmostraTubos = kv.Value.IdsAmostras
                };
                // This loop adds to info.SubTipos without creating the list, so it relies on
                // SistemaInfo providing a non-null list.
                foreach (var subKv in kv.Value.SubTipos.OrderByDescending(k => k.Value.Contagem))
                {
                    info.SubTipos.Add(new SistemaSubTipoInfo
                    {
                        TipoId = subKv.Key,
                        Nome = subKv.Value.Nome,
                        QtdeTubos = subKv.Value.Contagem,
                        CorSugerida = null,
                        CorEscolhida = null
                    });
                }
                lista.Add(info);
            }
            return lista;
        }

        /// <summary>
        /// Holds the per-system tally. _SubAcc holds the per-pipe-type tally within one system.
        /// </summary>
        private class _Acc
        {
            public string Nome;
            public string Classificacao;
            public int Contagem;
            public ElementId AmostraId;
            public Dictionary<ElementId, _SubAcc> SubTipos;
            public List<long> IdsAmostras;
        }

        private class _SubAcc
        {
            public string Nome;
            public int Contagem;
            public ElementId AmostraId;
        }
    }
}
