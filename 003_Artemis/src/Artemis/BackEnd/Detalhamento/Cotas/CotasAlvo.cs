using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento.Cotas;

/// <summary>
/// Um ponto do modelo a ser referenciado por uma cota. Coordenadas em cm.
/// </summary>
public sealed class PontoAlvo
{
    public TipoPontoAlvo Tipo;
    /// <summary>Id do elemento Revit (se TipoPontoAlvo.Elemento).</summary>
    public long ElemId;
    /// <summary>Indices no array de pontos do DWG.</summary>
    public List<int> IndicesDwg;
    /// <summary>Coordenada do eixo em cm (X se o eixo de medicao e 'X', Y se 'Y').</summary>
    public double ACm;
    /// <summary>Indices dos conectores do elemento.</summary>
    public List<int> Conectores;
    /// <summary>
    /// -1 is the default meaning no single DWG index is set; IndicesDwg is a separate list and
    /// starts null.
    /// </summary>
    public int IndiceDwg = -1;
    public bool PreferirCentro;
    public string Rotulo;
}

public sealed class CotaAlvo
{
    /// <summary>
    /// Any char other than 'X' or 'Y' is not rejected here.
    /// </summary>
    public char Eixo;                       // 'X' ou 'Y': coordenada que sera medida
    public double LinhaCm;                  // linha de cota (a outra coordenada)
    public List<PontoAlvo> Pontos = new();
    /// <summary>Overrides em cm por POSICAO do texto; null = cota com texto
    /// automatico.</summary>
    public List<double?> TextoCm;
    public string Origem;
}

/// <summary>
/// Resultado estruturado do lancamento em lote: contadores mais o tempo gasto
/// em cada fase.
/// </summary>
public sealed class ResultadoLancamento
{
    /// <summary>
    /// These three start at zero and are independent counters; Criadas plus Falhas need not equal
    /// the number of points.
    /// </summary>
    public int Criadas, Falhas, PontosSemReferencia;
    public List<string> Log = new();

    // --- Tempos de cada fase (referencias, lote, 1 a 1) e ids criados.
    public List<Autodesk.Revit.DB.ElementId> Ids = new();
    public double ReferenciasS, LoteS, UmAUmS;
    public int NoLote;
    /// <summary>Quantos candidatos das referencias foram reaproveitados.</summary>
    public int CandidatosReaproveitados;
    public int UmAUm;
    public string Modo = "";
    /// <summary>Indica que o lote foi desfeito.</summary>
    public bool LoteDesfeito;
    /// <summary>Motivo legivel do desfazer.</summary>
    public string MotivoLoteDesfeito = "";

    /// <summary>Tempo em segundos de cada fase, numa unica linha ("lancar X: referencias
    /// 2.16s (369 candidatos reaproveitados) | lote 2.84s (82 no lote, 1 Regenerate, DESFEITO: ...) |
    /// 1 a 1 25.17s (18 cotas)").</summary>
    public string TempoTexto()
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal point a '.', so ReferenciasS = 2.156 prints "2.16s"
        // on any machine locale; the DESFEITO part and its reason appear only when LoteDesfeito is
        // true.
        return string.Format(ci, "lancar {0}: referencias {1:0.00}s ({2} candidatos reaproveitados) | lote {3:0.00}s ({4} no lote, 1 Regenerate{5}) | 1 a 1 {6:0.00}s ({7} cotas)",
            Modo, ReferenciasS, CandidatosReaproveitados, LoteS, NoLote, LoteDesfeito ? ", DESFEITO: " + MotivoLoteDesfeito : "", UmAUmS, UmAUm);
    }
}
