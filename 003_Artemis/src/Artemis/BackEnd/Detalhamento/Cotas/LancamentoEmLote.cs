using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Artemis.BackEnd.Detalhamento.Cotas;

/// <summary>
/// Lançamento de itens em duas fases: primeiro todos de uma vez pelo lote, e
/// depois, um a um, os que o lote não criou ou todos, se o lote se desfez.
/// </summary>
public static class LancamentoEmLote
{
    /// <summary>Contagens e tempos de cada modo, para o resumo do lado de cá.</summary>
    public sealed class Resultado
    {
        public int NoLote;
        public int UmAUm;
        public string Motivo = "";
        public string Modo = "";
        public bool LoteDesfeito;
        public double LoteS;
        public double UmAUmS;
    }

    public static Resultado Executar<TItem>(
        IList<TItem> itens,
        bool emLote,
        Func<IList<TItem>, bool[]> criarLote,
        Action<TItem> criarUm
    )
    {
        Resultado r = new();
        Stopwatch cw = Stopwatch.StartNew();
        List<TItem> restantes = new();
        // A single item never goes through the batch; it is created directly one by one.
        if (emLote && itens.Count > 1)
        {
            r.Modo = "lote";
            bool[]? marca = null;
            try
            {
                // Exceptions from the batch are caught and leave marca null, which sends every
                // item to the one-by-one path.
                marca = criarLote(itens);
            }
            catch (Exception ex)
            {
                r.LoteDesfeito = true;
                r.Motivo = ex.Message;
            }

            // A missing result or a wrong length gives no reliable per-item answer, so every item
            // is created again one by one.
            if (marca is null || marca.Length != itens.Count)
            {
                // Keeps the exception message when one was already recorded.
                if (!r.LoteDesfeito)
                {
                    r.LoteDesfeito = true;
                    r.Motivo = "o lote nao devolveu um resultado por cota";
                }

                restantes.AddRange(itens);
            }
            else
            {
                for (int i = 0; i < itens.Count; i++)
                {
                    // true means the batch created this item; false sends it to the one-by-one
                    // path.
                    if (marca[i])
                    {
                        r.NoLote++;
                    }
                    else
                    {
                        restantes.Add(itens[i]);
                    }
                }
            }

            // Measures only the batch phase; the one-by-one phase has its own stopwatch.
            r.LoteS = cw.Elapsed.TotalSeconds;
        }
        else
        {
            r.Modo = "1 a 1";
            restantes.AddRange(itens);
        }

        // O 1 a 1 tambem serve de rede quando o lote se desfez.
        Stopwatch dw = Stopwatch.StartNew();
        foreach (TItem item in restantes)
        {
            // An exception here is not caught: the remaining items are not created and no result
            // is returned.
            criarUm(item);
            r.UmAUm++;
        }

        r.UmAUmS = dw.Elapsed.TotalSeconds;
        return r;
    }
}
