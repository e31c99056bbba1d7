namespace Artemis.BackEnd.Detalhamento;

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

/// <summary>
/// Medição de verdade de uma tag na vista: cria-se uma tag independente de teste sem leader,
/// regenera-se o documento e lê-se get_BoundingBox(view), convertido para o plano da vista pelo
/// conversor do chamador. As tags de teste não são apagadas aqui: desfazê-las é do chamador.
///
/// ORIGENS, na ordem de tentativa:
///   ORIG_CENTRO  — o ponto do próprio elemento.
///   ORIG_RECORTE — o mesmo ponto puxado para dentro do retângulo do recorte
///      (<see cref="PontoPuxadoParaDentro"/>).
///   ORIG_LEGADO  — o deslocamento legado de +30 ft, última tentativa.
///
/// BB(view)==null conta como falha de medição daquele ponto.
/// </summary>
public static class MedicaoTagNaVista
{
    // ---------------------------------------------------------------- telemetria
    // as origens e os motivos de falha como inteiro 0..N-1, para contar por cenário.
    public const int ORIG_CENTRO  = 0;
    /// <summary>
    /// Recorte origin: any index between the first and the last of the point table, see
    /// OrigemDoIndice.
    /// </summary>
    public const int ORIG_RECORTE = 1;
    public const int ORIG_LEGADO  = 2;
    public const int N_ORIG = 3;

    /// <summary>
    /// These codes index TelemetriaMedicao.PorMotivo, so they must stay dense from 0 to N_MOT-1.
    /// </summary>
    public const int MOT_SEM_SIMBOLO = 0;
    public const int MOT_BB_ELEMENTO = 1;
    public const int MOT_CRIAR       = 2;
    public const int MOT_BB_TAG      = 3;
    public const int MOT_EXCECAO     = 4;
    public const int N_MOT = 5;

    /// <summary>+30 ft, o deslocamento legado da tag.</summary>
    public const double LEGADO_FT = 30.0;

    /// <summary>
    /// Unknown codes map to "?" instead of throwing, so a bad index in telemetry still prints.
    /// </summary>
    public static string NomeOrigem(int o) => o switch
    {
        ORIG_CENTRO => "centro do elemento",
        ORIG_RECORTE => "puxado para dentro do recorte",
        ORIG_LEGADO => "legado +30 ft",
        _ => "?",
    };

    public static string NomeMotivo(int m) => m switch
    {
        MOT_SEM_SIMBOLO => "sem simbolo de tag",
        MOT_BB_ELEMENTO => "BB do elemento nulo na vista",
        MOT_CRIAR => "IndependentTag.Create falhou",
        MOT_BB_TAG => "BB da tag nulo em todos os pontos",
        MOT_EXCECAO => "excecao",
        _ => "?",
    };

    /// <summary>A cabeça centrada em (u, v), de meia-dimensão `mu`/`mv`, cabe toda dentro do
    /// retângulo do recorte (r0 .. r1)? Retângulo sem miolo (r1 &lt;= r0) → false.</summary>
    public static bool CabeNoRetangulo(double u, double v, double mu, double mv,
                                       double r0u, double r0v, double r1u, double r1v)
        => u - mu >= r0u && u + mu <= r1u && v - mv >= r0v && v + mv <= r1v;

    /// <summary>Calcula o ponto-alvo para a tentativa PUXADO PARA DENTRO: o ponto de origem encostado,
    /// eixo a eixo, no trecho do retângulo do recorte onde a cabeça cabe; num eixo em que a cabeça não
    /// cabe, vai ao centro do retângulo. Retângulo sem miolo (r1 ≤ r0) não aplica → false.
    /// Se o ponto já cabe, devolve-o INALTERADO com false: essa tentativa repetiria a do centro.</summary>
    public static bool PontoPuxadoParaDentro(double cU, double cV, double mu, double mv,
                                             double r0u, double r0v, double r1u, double r1v,
                                             out double u, out double v)
    {
        // The outputs are set before any early return, so a false result still carries the
        // original point.
        u = cU;
        v = cV;
        // The negated comparison also rejects NaN edges, which a plain r1u <= r0u test would let
        // through.
        if (!(r1u > r0u) || !(r1v > r0v)) return false;      // sem aresta → legado do chamador
        // A point that already fits would only repeat the centre attempt, so false tells the
        // caller to skip it.
        if (CabeNoRetangulo(cU, cV, mu, mv, r0u, r0v, r1u, r1v)) return false;
        double a, b;
        // encosta no trecho válido; se a cabeça não cabe no eixo, vai ao centro do retângulo
        a = r0u + mu; b = r1u - mu;
        // Clamp into [r0u+mu, r1u-mu]. Example: r0u=0, r1u=10, mu=2, cU=12 gives 8. If mu=6, then
        // a=6 > b=4 and u becomes the centre, 5.
        u = a <= b ? (cU < a ? a : cU > b ? b : cU) : 0.5 * (r0u + r1u);
        a = r0v + mv; b = r1v - mv;
        v = a <= b ? (cV < a ? a : cV > b ? b : cV) : 0.5 * (r0v + r1v);
        return true;
    }

    /// <summary>A origem de uma tentativa pelo índice na tabela {ponto da origem, pontos puxados, ...,
    /// legado de 30 ft}: 0 centro, n−1 legado (com n ≥ 2), o resto recorte. -1 se o índice é negativo.</summary>
    public static int OrigemDoIndice(int i, int n)
    {
        // The negative check comes first, so -1 (no attempt measured) never maps to an origin.
        if (i < 0) return -1;
        // With n=1 the only index is 0, which counts as centre, not legacy; the n>=2 guard keeps
        // that.
        if (i == n - 1 && n >= 2) return ORIG_LEGADO;
        if (i == 0) return ORIG_CENTRO;
        return ORIG_RECORTE;
    }

    /// <summary>
    /// Medição EM LOTE sem rótulo de motor: ver a sobrecarga com `motor`.
    /// </summary>
    public static Dictionary<int, (double larguraFt, double alturaFt)> MedirVarias(
        Document doc, View view,
        IList<(int alvoId, ElementId simbolo, Element alvoEl, XYZ ponto)> pedidos,
        Func<BoundingBoxXYZ, (double u0, double v0, double u1, double v1)?> bbParaUv)
        => MedirVarias(doc, view, pedidos, bbParaUv, null);

    /// <summary>
    /// Medição EM LOTE: coloca uma tag independente de teste por alvo, regenera UMA vez e mede cada
    /// uma no try próprio. Devolve Id do alvo → (larguraFt, alturaFt) da cabeça na vista. Todos os
    /// pedidos usam o mesmo conversor `bbParaUv`; `motor` rotula a telemetria.
    /// </summary>
    public static Dictionary<int, (double larguraFt, double alturaFt)> MedirVarias(
        Document doc, View view,
        IList<(int alvoId, ElementId simbolo, Element alvoEl, XYZ ponto)> pedidos,
        Func<BoundingBoxXYZ, (double u0, double v0, double u1, double v1)?> bbParaUv,
        string? motor)
    {
        // Attaches the one shared converter to every request, so the mixed path does all the work.
        var mistos = new List<(int alvoId, ElementId simbolo, Element alvoEl, XYZ ponto,
                               Func<BoundingBoxXYZ, (double u0, double v0, double u1, double v1)?> bbParaUv)>();
        if (pedidos != null)
            foreach (var (alvoId, simbolo, alvoEl, ponto) in pedidos)
                mistos.Add((alvoId, simbolo, alvoEl, ponto, bbParaUv));
        return MedirVariasMisto(doc, view, mistos, motor);
    }

    /// <summary>Versão MISTA do lote acima: cada pedido leva o seu conversor BB → UV. Uma tag de teste
    /// por pedido, UM regenerate, medição de cada uma no try próprio.</summary>
    public static Dictionary<int, (double larguraFt, double alturaFt)> MedirVariasMisto(
        Document doc, View view,
        IList<(int alvoId, ElementId simbolo, Element alvoEl, XYZ ponto,
               Func<BoundingBoxXYZ, (double u0, double v0, double u1, double v1)?> bbParaUv)> pedidos,
        string? motor)
    {
        var r = new Dictionary<int, (double, double)>();
        // A null or empty batch returns an empty map without creating tags or regenerating.
        if (pedidos == null || pedidos.Count == 0) return r;
        var swCriar = System.Diagnostics.Stopwatch.StartNew();

        var criadas = new List<(int id, IndependentTag tag,
                                Func<BoundingBoxXYZ, (double u0, double v0, double u1, double v1)?> bb)>(pedidos.Count);
        foreach (var (alvoId, simbolo, alvoEl, ponto, bbParaUv) in pedidos)
        {
            // Incomplete requests are skipped without a trace; their ids are simply absent from
            // the result.
            if (simbolo == null || alvoEl == null || ponto == null || bbParaUv == null) continue;
            IndependentTag tag;
            try
            {
                // Creation failures are swallowed per request, so one bad target does not abort
                // the batch.
                tag = IndependentTag.Create(doc, simbolo, view.Id, new Reference(alvoEl), false,
                                            TagOrientation.Horizontal, ponto);
            }
            catch { continue; }
            if (tag == null) continue;
            // Turning the leader off can fail on some tags; the tag is still measured, with
            // whatever leader state it has.
            try { tag.HasLeader = false; } catch { }
            criadas.Add((alvoId, tag, bbParaUv));
        }
        // Without any created tag there is nothing to regenerate, and no telemetry is counted.
        if (criadas.Count == 0) return r;
        var swReg = System.Diagnostics.Stopwatch.StartNew();
        // A single Regenerate covers all tags. If it throws, the whole batch counts as 0 measured
        // and returns empty.
        try { doc.Regenerate(); }
        catch { MedidaUnicaDaVista.Contar(view, motor, 0, 1, swCriar.ElapsedMilliseconds); return r; }
        VistaLeveDeMedida.AnotarRegeneracao(view, swReg.ElapsedMilliseconds);
        foreach (var (alvoId, tag, bb) in criadas)
        {
            try
            {
                var l = tag.get_BoundingBox(view);
                // A null bounding box or an unconvertible one leaves that id out of the map, as
                // does a failure.
                if (l == null) continue;
                var uv = bb(l);
                if (uv == null) continue;
                double dU = uv.Value.u1 - uv.Value.u0, dV = uv.Value.v1 - uv.Value.v0;
                // Both extents must exceed 1e-9 ft; degenerate boxes are dropped, not returned as
                // zero size.
                if (dU > 1e-9 && dV > 1e-9) r[alvoId] = (dU, dV);
            }
            catch { }
        }
        // The time recorded covers creation plus regeneration plus measuring, from swCriar.
        MedidaUnicaDaVista.Contar(view, motor, r.Count, 1, swCriar.ElapsedMilliseconds);
        return r;
    }

    #region Telemetria: o que a medição DEVOLVE, somado entre todos os clientes

    /// <summary>
    /// Totalizador da medição: quantas medições foram tentadas e devolvidas, por origem, e por que
    /// motivo faltaram as que não voltaram.
    /// </summary>
    public sealed class TelemetriaMedicao
    {
        /// <summary>Medições que devolveram número, por origem.</summary>
        public readonly int[] PorOrigem = new int[N_ORIG];
        /// <summary>
        /// Failures by reason; only unsuccessful Registrar calls land here.
        /// </summary>
        public readonly int[] PorMotivo = new int[N_MOT];
        public int Tentados, Medidos;

        public void Zerar()
        {
            System.Array.Clear(PorOrigem);
            System.Array.Clear(PorMotivo);
            Tentados = Medidos = 0;
        }

        public void Registrar(bool ok, int origem, int motivo)
        {
            Tentados++;
            // Out-of-range origin or reason codes still count in Tentados/Medidos but in no
            // bucket.
            if (ok) { Medidos++; if (origem >= 0 && origem < N_ORIG) PorOrigem[origem]++; }
            else if (motivo >= 0 && motivo < N_MOT) PorMotivo[motivo]++;
        }

        /// <summary>
        /// O trecho de texto que esta telemetria acrescenta ao resumo: medidas por origem, quantos não
        /// foram medidos e por quê, e o alarme dos alvos que ficaram com a medida de reserva.
        /// </summary>
        public string Complemento(int alvosNaReserva, double reservaLargMm, double reservaAltMm)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var c = new System.Text.StringBuilder();
            c.AppendFormat(inv, " | medidas por ponto (C1, dentro da vista): {0} {1}, {2} {3}, {4} {5}",
                           PorOrigem[ORIG_CENTRO], NomeOrigem(ORIG_CENTRO),
                           PorOrigem[ORIG_RECORTE], NomeOrigem(ORIG_RECORTE),
                           PorOrigem[ORIG_LEGADO], NomeOrigem(ORIG_LEGADO));
            // Equals the sum of PorMotivo only if every failure passed a valid reason code.
            int semMedida = Tentados - Medidos;
            c.AppendFormat(inv, " | nao medidos {0}", semMedida);
            if (semMedida > 0)
            {
                c.Append(':');
                bool primeiro = true;
                for (int i = 0; i < N_MOT; i++)
                {
                    if (PorMotivo[i] == 0) continue;
                    c.Append(primeiro ? " " : ", ").Append(NomeMotivo(i)).Append(' ').Append(PorMotivo[i]);
                    primeiro = false;
                }
            }
            if (alvosNaReserva > 0)
                c.AppendFormat(inv, " | ALARME: {0} alvo(s) SEM MEDIDA -> RESERVA {1:0} x {2:0} mm (o motor desvia de uma cabeca que nao e a da tag: leaders longos, posicoes vetadas perto da peca)",
                               alvosNaReserva, reservaLargMm, reservaAltMm);
            return c.ToString();
        }
    }
    #endregion

    /// <summary>
    /// Medição de VERDADE de uma tag na vista, caso a caso: a tag independente de teste é criada com
    /// HasLeader=false no primeiro ponto e, para cada ponto de `pontos`, movida para ele e regenerada;
    /// o primeiro ponto que produzir número (largura E altura &gt; 0) ganha. BB(view)==null conta como
    /// falha daquele ponto e passa ao seguinte.
    /// Devolve true se mediu, com (wFt, hFt) da cabeça e `tentativa` = índice em `pontos`; senão false,
    /// com `tentativa` = -1 e `motivo` dizendo por que (ver MOT_*), para a telemetria do chamador.
    /// </summary>
    public static bool Medir(Document doc, View view, ElementId simbolo, Element? el,
                             IList<XYZ> pontos,
                             Func<BoundingBoxXYZ, (double u0, double v0, double u1, double v1)?> bbParaUv,
                             out double wFt, out double hFt, out int tentativa, out int motivo)
    {
        wFt = 0; hFt = 0; tentativa = -1; motivo = -1;
        if (simbolo == null) { motivo = MOT_SEM_SIMBOLO; return false; }
        // An empty point list is reported as the element's null view box, the caller's reason for
        // having no point.
        if (pontos == null || pontos.Count == 0) { motivo = MOT_BB_ELEMENTO; return false; }

        IndependentTag? tag = null;
        try
        {
            // The tag is created at the first point; the loop then moves it there again before
            // regenerating.
            tag = IndependentTag.Create(doc, simbolo, view.Id, new Reference(el), false,
                                        TagOrientation.Horizontal, pontos[0]);
        }
        catch { tag = null; }
        if (tag == null) { motivo = MOT_CRIAR; return false; }
        try { tag.HasLeader = false; } catch { }
        // distingue, no motivo da falha, exceção de BB nulo
        bool houveExcecao = false;
        var swMedir = System.Diagnostics.Stopwatch.StartNew();
        int nTentativasR = 0;
        // The same tag is reused across points; it is never deleted here, undoing it is the
        // caller's job.
        for (int i = 0; i < pontos.Count; i++)
        {
            try
            {
                tag.TagHeadPosition = pontos[i];
                nTentativasR++;
                // Each point costs a full regeneration, unlike the batch path's single one.
                doc.Regenerate();
                var bb = tag.get_BoundingBox(view);
                if (bb == null) continue;
                var uv = bbParaUv(bb);
                if (uv == null) continue;
                double dU = uv.Value.u1 - uv.Value.u0, dV = uv.Value.v1 - uv.Value.v0;
                if (dU <= 1e-9 || dV <= 1e-9) continue;
                wFt = dU; hFt = dV; tentativa = i;
                MedidaUnicaDaVista.Contar(view, "avulsa", 1, nTentativasR, swMedir.ElapsedMilliseconds);
                return true;
            }
            catch { houveExcecao = true; continue; } // tag inválida para este ponto: segue
        }
        // nTentativasR counts points where the move succeeded, not all points in the list.
        MedidaUnicaDaVista.Contar(view, "avulsa", 0, nTentativasR, swMedir.ElapsedMilliseconds);
        motivo = houveExcecao ? MOT_EXCECAO : MOT_BB_TAG;
        return false; // nenhum ponto produziu número: legado
    }
}
