/*
 * Wraps DetectorParedes.DetectarCompleto for callers that want plain data. Every face of each
 * accepted wall becomes a dictionary with its endpoints multiplied by 100 and its matched line ids
 * as numbers. A failed detection returns no faces and puts the exception message in the log. An IA
 * summary or IA error is appended to the log when present. ChaveDosSegs builds a re-run key from a
 * hash of each segment's signature, optionally followed by the IA model's origin and the tick
 * count of its Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

public sealed class ParedesDoDwg
{
    public int Linhas;
    public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> Faces = new();
    public string Log = "";
}

/// <summary>Adaptador do detector v21b: devolve as faces das paredes do DWG em
/// centimetros, com o resumo da IA quando houver.</summary>
public static class ParedesNaVaga
{
    /// <summary>
    /// "R" makes any change in a value change the key text.
    /// </summary>
    private static string N(double x) => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Chave dos segmentos mais o modelo de IA aplicado (origem e data).</summary>
    public static string ChaveDosSegs(System.Collections.Generic.IList<SegmentoDwg> segs, ModeloIAParedes ia)
        => ChaveDosSegs(segs) + (ia == null ? "" : " ia " + ia.Origem + "@" + ia.Data.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Chave de re-run para a mesma vaga, sem guardar os segmentos:
    /// hash da assinatura de cada segmento (geometria, camada e id).</summary>
    public static string ChaveDosSegs(System.Collections.Generic.IList<SegmentoDwg> segs)
    {
        // Each signature carries a kind marker, the geometry, width for lines, layer and id, so a
        // change in any of these changes the key.
        return "dwg " + ChaveFnv.De(segs.Select(s => s.EhArco
                ? "A|" + N(s.Cx) + "|" + N(s.Cy) + "|" + N(s.Raio) + "|" + N(s.AnguloIni) + "|" + N(s.AnguloFim) + "|" + s.Camada + "|" + s.Id
                : "L|" + N(s.X0) + "|" + N(s.Y0) + "|" + N(s.X1) + "|" + N(s.Y1) + "|" + N(s.Largura) + "|" + s.Camada + "|" + s.Id));
    }

    public static ParedesDoDwg Detectar(System.Collections.Generic.List<SegmentoDwg> segs)
    {
        return Detectar(segs, null);
    }

    public static ParedesDoDwg Detectar(System.Collections.Generic.List<SegmentoDwg> segs, ModeloIAParedes ia)
    {
        // Linhas counts every input entry, arcs included.
        var res = new ParedesDoDwg { Linhas = segs.Count };
        System.Collections.Generic.List<ParedeDetectada> paredes;
        ResultadoV21b resultado;
        try
        {
            // Default options except for the IA model, so there is no type filter and the scale
            // comes from Motor.Detecta.
            resultado = DetectorParedes.DetectarCompleto(segs, new OpcoesV21b { IA = ia });
            paredes = resultado.Paredes;
        }
        catch (Exception ex)
        {
            res.Log = "[PAREDES] v21b falhou: " + ex.Message;
            return res;
        }
        foreach (var p in paredes)
        {
            foreach (var f in new[] { p.FaceA, p.FaceB })
            {
                if (f == null) continue;
                // The face id appends the side "a" or "b" to the wall id, and "par" is shared by
                // both faces of a wall; a wall with Id "v21b5" gives "dwgv21b5a", "dwgv21b5b" and
                // "dwgv21b5".
                res.Faces.Add(new System.Collections.Generic.Dictionary<string, object> {
                    { "seg", new System.Collections.Generic.List<object> {
                        new System.Collections.Generic.List<object> { f.X0 * 100.0, f.Y0 * 100.0 },
                        new System.Collections.Generic.List<object> { f.X1 * 100.0, f.Y1 * 100.0 } } },
                    { "origem", "dwg" }, { "id", "dwg" + p.Id + f.Lado }, { "par", "dwg" + p.Id },
                    { "linhas", f.Linhas.Select(x => (object)double.Parse(x,
                        System.Globalization.CultureInfo.InvariantCulture)).ToList() } });
            }
        }
        res.Log = "[PAREDES] v21b (C#): " + paredes.Count.ToString() + " paredes, " + res.Faces.Count.ToString() + " faces de " + segs.Count.ToString() + " linhas do DWG";
        // resumo da IA, ou o erro dela quando falhou
        res.Log += resultado.IA != null ? " | " + resultado.IA.Resumo()
            : resultado.IAErro != null ? " | IA de paredes falhou (ficou a regra): " + resultado.IAErro : "";
        return res;
    }
}
