using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento;

// D-216: o D-210 nas tags de equipamento. A regua e a envoltoria (retangulo da geometria visivel)
// que o motor mede para cada alvo; a telemetria leva o commit e as gravadas do InserirTags.
internal static class PontaSemBolinhaEquipD216
{
    internal static void Prolongar(Document doc, IList<TagEquipD216> tags, CachePontaPorTipo cache, XYZ right, XYZ up,
                                   double uvPorMm, TelemetriaPontaD210 tel, Action<TagEquipD216> medirEnvoltoria,
                                   int gravadas, string commitTags)
    {
        var itens = new List<ItemPontaD210>(tags != null ? tags.Count : 0);
        int medidas = 0;
        foreach (var t in tags ?? new List<TagEquipD216>())
        {
            // Uma envoltoria que falha deixa o item sem regua (NAO SEI), sem recusar a tag.
            try { medirEnvoltoria?.Invoke(t); } catch { }
            var it = new ItemPontaD210 { Tag = t.Tag, Ref = t.Ref, IdAlvo = t.IdAlvo };
            if (t.TemEnvoltoria)
            {
                medidas++;
                double u0 = t.EnvU0, v0 = t.EnvV0, u1 = t.EnvU1, v1 = t.EnvV1;
                it.Dentro = (u, v) => u >= u0 && u <= u1 && v >= v0 && v <= v1;
                it.Regua = "envoltoria";
                it.TemCaixaCorpo = true;
                it.CorpoU0 = u0; it.CorpoV0 = v0; it.CorpoU1 = u1; it.CorpoV1 = v1;
            }
            if (t.Cx.Ok)
            {
                it.TemCaixaTexto = true;
                it.TxOffU = t.Cx.OffU; it.TxOffV = t.Cx.OffV; it.TxMeiaU = t.Cx.MeiaU; it.TxMeiaV = t.Cx.MeiaV;
            }
            itens.Add(it);
        }
        ProlongadorPontaD210.Prolongar(doc, itens, cache, right, up, uvPorMm, tel);
        // Prolongar zera a telemetria: a saida do motor entra depois.
        tel.CommitTags = commitTags ?? "";
        tel.Gravadas = gravadas;
        tel.EnvoltoriasMedidas = medidas;
        tel.EnvoltoriaMotivo = "retangulo da geometria visivel";
    }
}
