namespace Artemis.BackEnd.Detalhamento;

using System;
using System.Collections.Generic;

/// <summary>
/// A nota por proximidade: uma régua que soma peso conforme a distância da cabeça da tag ao alvo
/// passa de um limite.
/// Relativo: por grupo de alvos, o limite sai da cerca do boxplot — Q3 + 1,5×IQR (Tukey) sobre as
/// melhores distâncias — com degrau max(IQR, maior dimensão da tag); grupo pequeno usa
/// melhor + tag, com degrau igual à maior dimensão da tag.
/// Absoluto: além de X × a maior dimensão da tag, +passo por cada degrau de Y × a tag; vale até
/// para o grupo de uma tag só. Sem tag dimensionada não há escala e a nota absoluta vale 0.
/// A nota do alvo é a maior das duas.
/// </summary>
public static class ReguaDistancia
{
    /// <summary>Grupo mínimo para a cerca de Tukey valer: abaixo disso segue a regra de melhor + tag.</summary>
    public const int MIN_TAGS_PADRAO = 5;

    /// <summary>Limite absoluto padrão: 4 × a maior dimensão da tag.</summary>
    public const double X_LIMITE_ABS_PADRAO = 4.0;
    /// <summary>Degrau absoluto padrão: 1 × a maior dimensão da tag.</summary>
    public const double X_DEGRAU_ABS_PADRAO = 1.0;

    /// <summary>
    /// Percentil `p` (0..1) por interpolação linear entre as posições vizinhas de uma lista já
    /// ordenada. Lista nula ou vazia → 0.
    /// </summary>
    public static double PercentilOrdenado(List<double> ord, double p)
    {
        if (ord == null || ord.Count == 0) return 0.0;
        if (ord.Count == 1) return ord[0];
        // Fractional index. Example: 5 items, p=0.75 gives i=3.0, so ord[3] exactly. p=0.25 gives
        // ord[1].
        double i = p * (ord.Count - 1);
        int lo = (int)Math.Floor(i);
        double f = i - lo;
        // Guards p >= 1 and caps at the last item. p below 0 is not clamped.
        if (lo + 1 >= ord.Count) return ord[ord.Count - 1];
        return ord[lo] + f * (ord[lo + 1] - ord[lo]);
    }

    /// <summary>
    /// O limite e o degrau do grupo: com pelo menos `minTags` melhores distâncias, limite =
    /// Q3 + 1,5 × IQR (Tukey) e degrau = max(IQR, maior dimensão da tag); senão limite = melhor da
    /// própria tag + maior dimensão da tag e degrau = essa dimensão. Dimensão ≤ 0 vale 1.
    /// </summary>
    public static void LimiteEDegrau(
        List<double> melhores, int minTags, double maiorDimTagMm, double melhorDaPropriaTagMm,
        out double limite, out double degrau, out bool porTukey)
    {
        // A non-positive tag size becomes 1 mm, so the degrau is never zero in either branch.
        if (maiorDimTagMm <= 0) maiorDimTagMm = 1.0;
        porTukey = false;
        // minTags <= 0 disables Tukey entirely instead of letting empty lists through.
        if (melhores != null && melhores.Count >= minTags && minTags > 0)
        {
            // A sorted copy, so the caller's list order is left untouched.
            var ord = new List<double>(melhores);
            ord.Sort();
            double q1 = PercentilOrdenado(ord, 0.25);
            double q3 = PercentilOrdenado(ord, 0.75);
            double iqr = q3 - q1;
            limite = q3 + 1.5 * iqr;              // Tukey: a cerca sobe a partir do 3º quartil
            // Example: distances 10,12,14,16,40 give q1=12, q3=16, iqr=4, limite=22. A tag of 6 mm
            // makes the degrau 6.
            degrau = iqr > maiorDimTagMm ? iqr : maiorDimTagMm;
            porTukey = true;
            return;
        }
        // The fallback fence is relative to this tag's own best distance, not the group's.
        limite = melhorDaPropriaTagMm + maiorDimTagMm;
        degrau = maiorDimTagMm;
    }

    /// <summary>
    /// Score = steps beyond the limit × passo. Example: limite 22, degrau 6, dist 30 gives excess
    /// 8, 2 steps, 2×passo.
    /// </summary>
    public static int NotaPorDistancia(double distMm, double limite, double degrau, int passo)
    {
        // degrau nulo ou negativo vale 1 (senão zeraria ou inverteria a nota); passo negativo vale 0.
        if (degrau <= 0) degrau = 1.0;
        if (passo < 0) passo = 0;
        double excesso = distMm - limite;
        // The 1e-9 slack keeps a distance equal to the limit from scoring through float noise.
        if (excesso <= 1e-9) return 0;
        int nDeg = (int)Math.Ceiling(excesso / degrau);
        if (nDeg < 1) nDeg = 1;               // qualquer ponto além do forro já pontua um degrau
        return nDeg * passo;
    }

    /// <summary>
    /// A parte absoluta do limite: "+passo por xDegrau × maior dimensão da tag" além de xLimite × a
    /// tag; vale ATÉ para o grupo de uma tag só.
    /// </summary>
    public static int NotaAbsoluta(double distMm, double maiorDimTagMm,
                                   double xLimite, double xDegrau, int passo)
    {
        if (maiorDimTagMm <= 0) return 0;         // sem tag dimensionada: sem escala. nota 0
        // Mirrors X_LIMITE_ABS_PADRAO and X_DEGRAU_ABS_PADRAO; the constants are not referenced,
        // so both must change together.
        if (xLimite <= 0) xLimite = 4.0;          // fator não configurado: padrão
        if (xDegrau <= 0) xDegrau = 1.0;
        // Example: a 5 mm tag with defaults has a limit of 20 mm and a 5 mm step; 27 mm scores
        // 2×passo.
        return NotaPorDistancia(distMm, xLimite * maiorDimTagMm, xDegrau * maiorDimTagMm,
                                passo);
    }

    /// <summary>
    /// A nota TOTAL do alvo: a maior entre a nota relativa (cerca do grupo) e a absoluta.
    /// </summary>
    public static int Nota(double distMm, double limite, double degrau,
                           double maiorDimTagMm, double xLimite, double xDegrau, int passo)
    {
        int notaRelativa = NotaPorDistancia(distMm, limite, degrau, passo);
        int notaAbsoluta = NotaAbsoluta(distMm, maiorDimTagMm, xLimite, xDegrau, passo);
        // Max, not sum: a target past both limits pays only the larger score.
        return notaRelativa > notaAbsoluta ? notaRelativa : notaAbsoluta;
    }

    /// <summary>
    /// A telemetria da regra de distância: por janela, os agregados dos grupos avaliados (quantos por
    /// Tukey, quantas tags avaliadas e quantas pagaram, nota máxima e soma) e até 24 linhas de
    /// detalhe, resumidos numa linha [REGUA-DIST].
    /// </summary>
    public sealed class TelemetriaRegua
    {
        public readonly string Motor;       // rótulo do motor que aplica a régua
        public readonly string ChaveCfg;    // o texto da chave no cfg, literal
        public readonly string Unidade;     // o nome do que é contado no resumo
        public readonly List<string> Linhas = new List<string>();

        public bool Ligado;
        public int MinTags, Passo;
        public double XLimite, XDegrau;

        public int Grupos;                  // grupos avaliados na janela
        public int GruposPorTukey;          // quantos usaram a cerca de Tukey (grupo grande)
        public int TagsAvaliadas;           // tags avaliadas pela regra
        public int TagsQuePagaram;          // com nota de distância > 0
        public int NotaMaxima;
        public long SomaNotas;
        public double UltimoLimite, UltimoDegrau;   // último grupo avaliado

        public TelemetriaRegua(string motor, string chaveCfg, string unidade)
        {
            Motor = motor;
            ChaveCfg = chaveCfg;
            Unidade = unidade;
        }

        public void Zerar()
        {
            Grupos = GruposPorTukey = TagsAvaliadas = TagsQuePagaram = 0;
            NotaMaxima = 0;
            SomaNotas = 0L;
            UltimoLimite = UltimoDegrau = 0.0;
            Linhas.Clear();
        }

        /// <summary>
        /// k is the number of tags in the group; SomaNotas is fed separately per tag through Tag.
        /// </summary>
        public void Grupo(int k, double limite, double degrau, bool porTukey,
                          int tagsPagaram, int notaMax, double maiorDimTagMm)
        {
            Grupos++;
            if (porTukey) GruposPorTukey++;
            TagsAvaliadas += k;
            TagsQuePagaram += tagsPagaram;
            if (notaMax > NotaMaxima) NotaMaxima = notaMax;
            UltimoLimite = limite;
            UltimoDegrau = degrau;
            // cota de 24 linhas de detalhe por janela: os agregados seguem contando todos os grupos.
            if (Linhas.Count < 24)
                Linhas.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "k={0} limite={1:F1}mm degrau={2:F1}mm ({3}) tag={4:F1}mm pagaram={5} notaMax=+{6}",
                    k, limite, degrau, porTukey ? "Tukey Q3+1,5xIQR" : "melhor+tag",
                    maiorDimTagMm, tagsPagaram, notaMax));
        }

        public void Tag(int nota) => SomaNotas += nota;

        /// <summary>O texto de telemetria da regra de distância: uma linha com a configuração, os
        /// agregados e as linhas de detalhe guardadas.</summary>
        public string Resumo()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (!Ligado)
                return string.Format(inv,
                    "  [REGUA-DIST] {0} | DESLIGADA (cfg {1}=false) - a distancia volta a ser so desempate no fim da ordem | grupos=0 tags_que_pagaram=0 nota_maxima=0",
                    Motor, ChaveCfg);
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat(inv,
                "  [REGUA-DIST] {0} | LIGADA (D-068/D-070/D-071; cfg {1}) | grupo >= {2} {3}(s) usa a cerca de Tukey (Q3+1,5xIQR) com degrau max(IQR, maior dimensao da tag); menor que isso usa melhor+tag | nota absoluta: alem de {4:F0} x a maior dimensao da tag, +{5} por {6:F0} x a tag (vale ate para tag isolada) | SEM TETO (a nota cresce) | {7} grupo(s) ({8} por Tukey), {9} {3}(s) avaliada(s), {10} pagaram, nota maxima +{11}, soma das notas {12}",
                Motor, ChaveCfg, MinTags, Unidade, XLimite, Passo, XDegrau,
                Grupos, GruposPorTukey, TagsAvaliadas, TagsQuePagaram, NotaMaxima, SomaNotas);
            for (int i = 0; i < Linhas.Count; i++) sb.Append(" | ").Append(Linhas[i]);
            // The marker shows that groups beyond the 24-line cap were counted but not detailed.
            if (Grupos > Linhas.Count) sb.Append(" | ...");
            return sb.ToString();
        }
    }
}
