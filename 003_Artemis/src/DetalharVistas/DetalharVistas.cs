using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.TelaCarregamento;
using Artemis.Shared;

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DetalharVistas
{
    /// <summary>
    /// Prepara no modelo do lote as familias-base proprias citadas no diario do
    /// usuario e confere os tipos pedidos, devolvendo uma linha de diagnostico.
    /// </summary>
    public static class PreparoFamiliasDoLote
    {
        /// <summary>
        /// Garante o preparo no Document do lote: le as familias citadas no
        /// diario, chama o GarantirPronto com essa lista e devolve a descricao
        /// de diagnostico seguida do veredicto da conferencia de tipos.
        /// </summary>
        public static string Garantir(Document doc)
        {
            if (doc == null)
            {
                return "sem documento";
            }
            EstadoPreparo estadoAntes = PreparoFamilias.Estado(doc);
            // The later check compares string references, not content. A new diagnostic line
            // counts as new only if GarantirPronto assigned a different string instance.
            String linhaAntes = PreparoFamilias.UltimaLinhaDiagnostico;
            Int32 preparos = 0;
            // Counts only transitions into Preparando for this Document. Events raised for other
            // documents during the call are ignored, so preparos reflects loads done by this call
            // only.
            Action<Document, EstadoPreparo> aoMudar = (Document d, EstadoPreparo e) =>
            {
                if (ReferenceEquals(d, doc) && e == EstadoPreparo.Preparando)
                {
                    preparos++;
                }
            };
            Boolean pronta;
            List<String> familiasCitadas = null;
            try
            {
                // Le o diario ANTES do preparo: as familias citadas vao para o
                // GarantirPronto.
                familiasCitadas = Artemis.FrontEnd.Familias.Actions.FamiliasProprias.CitadasNoCfgAtual();
            }
            catch
            {
                // Leitura auxiliar: falhar nao deve impedir a garantia basica.
                familiasCitadas = null;
            }
            // The handler is attached only around GarantirPronto. It never sees state changes from
            // before or after this call.
            PreparoFamilias.EstadoMudou += aoMudar;
            try
            {
                // A null familiasCitadas is passed through when the journal read failed.
                // GarantirPronto then runs with no list of cited families.
                pronta = PreparoFamilias.GarantirPronto(doc, familiasCitadas);
            }
            finally
            {
                // Detaching in finally keeps the static event from holding this closure when
                // GarantirPronto throws. The exception still propagates to the caller.
                PreparoFamilias.EstadoMudou -= aoMudar;
            }
            String linhaDepois = PreparoFamilias.UltimaLinhaDiagnostico;
            String descricao = Descrever(
                pronta, preparos, !ReferenceEquals(linhaDepois, linhaAntes),
                estadoAntes, PreparoFamilias.Estado(doc), linhaDepois);
            // Type checking runs even when pronta is false. The returned text always has the
            // preparation part first and the type verdict after " | ".
            return descricao + " | " + ConferirTipos(doc);
        }

        /// <summary>
        /// Confere no Document os tipos pedidos no diario. Os avisos ficam
        /// guardados para o relatorio do lote e a linha do diario e devolvida.
        /// </summary>
        public static String ConferirTipos(Document doc)
        {
            try
            {
                List<Artemis.Shared.TipoPedido> pedidos = null;
                try
                {
                    pedidos = Artemis.FrontEnd.Familias.Actions.FamiliasProprias.TiposPedidosNoCfgAtual();
                }
                catch
                {
                    // Leitura auxiliar do diario: falhar nao deve impedir a conferencia.
                    pedidos = null;
                }
                // A null pedidos is passed as is when the journal read failed.
                ResultadoConferenciaTipos conferenciaTipos = PreparoFamilias.ConferirTipos(doc, pedidos);

                // The previous check's warnings are dropped before the new ones are added. The
                // buffer only ever holds the latest check's warnings.
                lock (_avisosTiposPendentes)
                {
                    _avisosTiposPendentes.Clear();
                }
                if (conferenciaTipos != null && conferenciaTipos.Avisos != null)
                {
                    lock (_avisosTiposPendentes)
                    {
                        foreach (String aviso in conferenciaTipos.Avisos)
                        {
                            // Empty warnings and repeated texts are skipped, so each distinct
                            // warning enters the buffer once.
                            if (!String.IsNullOrEmpty(aviso) && !_avisosTiposPendentes.Contains(aviso))
                            {
                                _avisosTiposPendentes.Add(aviso);
                            }
                        }
                    }
                }
                return ConferenciaTiposRegra.LinhaDiario(conferenciaTipos);
            }
            catch (Exception exTipos)
            {
                // Any failure in the check becomes a "[TIPOS]" line instead of an exception, so
                // Garantir always gets text back.
                return "[TIPOS] excecao: " + exTipos.Message;
            }
        }

        // Buffer preenchido pela conferencia e esvaziado a cada nova conferencia.
        private static readonly List<String> _avisosTiposPendentes = new List<String>();

        /// <summary>
        /// Registra no relatorio do lote os avisos pendentes da ultima conferencia
        /// de tipos e devolve quantos entraram.
        /// </summary>
        public static Int32 RegistrarAvisosTiposNoRelatorio()
        {
            List<String> pendentes;
            lock (_avisosTiposPendentes)
            {
                // The copy is taken and the buffer cleared under the lock, and the report calls
                // happen outside it. A second call right after gets 0 and registers nothing again.
                pendentes = new List<String>(_avisosTiposPendentes);
                _avisosTiposPendentes.Clear();
            }
            foreach (String aviso in pendentes)
            {
                BatchMetrics.RegistrarAvisoTipo(aviso);
            }
            return pendentes.Count;
        }

        /// <summary>
        /// Descreve o resultado do preparo nesta chamada, com a linha atual de
        /// diagnostico.
        /// </summary>
        public static String Descrever(
            Boolean pronta, Int32 preparos, Boolean linhaNova,
            EstadoPreparo antes, EstadoPreparo depois, String linha)
        {
            String acao;
            // Order matters. A real load in this call wins over a new diagnostic line, and both
            // win over the final state. With preparos=1 and a new line, the text says "carga NESTA
            // chamada".
            if (preparos > 0)
            {
                acao = "carga NESTA chamada";
            }
            else if (linhaNova)
            {
                acao = "nao preparado nesta chamada (motivo na linha)";
            }
            else if (depois == EstadoPreparo.Preparado)
            {
                acao = "conferencia por nome, sem LoadFamily (0 avisos); linha da ULTIMA carga real";
            }
            else if (depois == EstadoPreparo.Falhou)
            {
                // Cache negativo: a mesma chamada nao reavalia nem reavisa.
                acao = "Erro segurado nesta chamada da API: sem nova tentativa, sem novo aviso; linha da carga que falhou";
            }
            else if (depois == EstadoPreparo.Preparando)
            {
                acao = "reentrada durante a carga: nada tocado";
            }
            else
            {
                acao = "sem acao";
            }
            return "GarantirPronto=" + (pronta ? "true" : "false")
                + " | " + antes.ToString() + "->" + depois.ToString()
                + " | preparos nesta chamada: " + preparos
                + " | " + acao
                + " | " + (String.IsNullOrEmpty(linha) ? "(sem linha)" : linha);
        }
    }

    /// <summary>
    /// Tela de carregamento do lote: uma barra por vista, planejada por tempos
    /// medidos na propria maquina, com progresso real por etapas e cancelamento.
    /// </summary>
    public sealed class ProgressoDoLote
    {

        /// Heuristica fixa, usada em SegundosHeuristica/HeuristicaPorTipo.
        public const Double SEG_PLANTA = 5.0;
        public const Double SEG_3D = 7.0;
        public const Double SEG_CORTE = 4.0;
        public const Double SEG_ELEVACAO = 4.0;
        public const Double SEG_OUTRO = 3.0;

        // Calibracao padrao (segundos por vista) quando o historico nao basta.
        public const Double CAL_MEDIA_PLANTA = 15.2;
        public const Double CAL_TIPICO_PLANTA = 15.0;
        public const Double CAL_MEDIA_CORTE = 21.8;
        public const Double CAL_TIPICO_CORTE = 15.0;
        public const Double CAL_MEDIA_3D = 13.9;
        public const Double CAL_TIPICO_3D = 14.0;
        public const Double CAL_MEDIA_ELEVACAO = 21.8;
        public const Double CAL_TIPICO_ELEVACAO = 15.0;
        public const Double CAL_OUTRO = 1.0;

        private readonly TelaCarregamentoPage _tela;
        private readonly Int32 _total;
        private readonly Action<String> _log;

        public ProgressoDoLote(TelaCarregamentoPage tela, IList<String> tiposPorVista)
            : this(tela, tiposPorVista, null, null)
        {
        }

        // Relogio do lote, usado no log.
        private readonly Stopwatch _sw = Stopwatch.StartNew();

        public ProgressoDoLote(TelaCarregamentoPage tela, IList<String> tiposPorVista, Action<String> log, String caminhoLogHistorico)
        {
            _tela = tela;
            _log = log;
            // A null list gives a total of 0 views. Log lines then show "vista 1/0".
            _total = tiposPorVista != null ? tiposPorVista.Count : 0;
            // Without a local screen, nothing is calibrated or planned. Every later method that
            // checks _tela returns early, except RegistrarCancelamento and FimDoLotePausado.
            if (_tela == null)
            {
                // Sem tela local, o progresso e o cancelamento vem do dialog da revisao.
                _LigarEsperaDaRevisao();
                return;
            }
            try { _tela.DefinirTotal(_total); } catch { }
            CalibragemTempo cal;
            // If reading the history throws, calibration is redone without a path. This yields the
            // fixed values with the summary "sem historico -> V0.2".
            try { cal = CalibragemInicial(caminhoLogHistorico, tiposPorVista); }
            catch { cal = CalibragemInicial(null, tiposPorVista); }
            _Log("  [PROGRESSO] calibragem da barra: " + cal.Resumo);
            // The plan receives the per-type mean, the median and the default for types missing
            // from both maps.
            try { _tela.PlanejarPorTempo(tiposPorVista, cal.Media, cal.Tipico, cal.Padrao); }
            catch { }
            try
            {
                // Barra por etapas reais: a tela recebe a fracao de cada etapa e
                // o motor consulta o cancelamento da tela.
                ProgressoEtapasVista.Assinar(_EnviarEtapas, _TelaCancelada);
                _tela.AtivarProgressoPorEtapas();
            }
            catch { }
            // The cancellation time comes from the screen. If the screen does not provide it, the
            // delegate returns null.
            try { CancelamentoRapido.Armar(_QuandoPediuCancelamento); }
            catch { }
        }

        private DateTime? _QuandoPediuCancelamento()
        {
            try { return _tela?.CanceladoEmUtc; }
            catch { return null; }
        }
        private void _EnviarEtapas(Double fracao, String texto, Boolean semPrevisao)
        {
            try { _tela?.ProgressoRealDaVista(fracao, texto, semPrevisao); }
            catch { }
        }

        /// <summary>
        /// Com a revisao do lote em modo de recalculo, liga o progresso por
        /// etapas e o cancelamento ao dialog dela. Sem cancelamento externo,
        /// nada muda.
        /// </summary>
        private static void _LigarEsperaDaRevisao()
        {
            try
            {
                if (!RevisaoDoLote.ModoRecalculo)
                {
                    return;
                }
                // Without an external cancellation function, neither step progress nor
                // cancellation is wired, even if external progress exists.
                Func<Boolean> cancelar = RevisaoDoLote.CancelamentoExterno;
                if (cancelar == null)
                {
                    return;
                }
                Action<Double, String> prog = RevisaoDoLote.ProgressoExterno;
                ProgressoEtapasVista.Assinar(
                    (fracao, texto, semPrevisao) =>
                    {
                        // The no-forecast flag is dropped here, because the external dialog takes
                        // only the fraction and the text.
                        try { prog?.Invoke(fracao, texto); }
                        catch { }
                    },
                    cancelar);
                Func<DateTime?> quando = RevisaoDoLote.HoraDoCancelamentoExterno;
                // A null time source is replaced with one that always returns null, so Armar never
                // receives null.
                CancelamentoRapido.Armar(quando ?? (() => null));
            }
            catch { }
        }

        private Boolean _TelaCancelada()
        {
            try { return _tela != null && _tela.Cancelado; }
            catch { return false; }
        }

        private void _Log(String s)
        {
            if (_log == null)
            {
                return;
            }
            try { _log(s); }
            catch { }
        }

        /// <summary>
        /// Tempos por tipo de vista usados para planejar a barra: media, tipico
        /// (mediana) e o padrao para tipos sem dado, com um resumo para o log.
        /// </summary>
        public sealed class CalibragemTempo
        {
            public Dictionary<String, Double> Media = new Dictionary<String, Double>(StringComparer.Ordinal);
            public Dictionary<String, Double> Tipico = new Dictionary<String, Double>(StringComparer.Ordinal);
            /// <summary>
            /// Types with no entry in Media or Tipico fall back to this value, 1.0 s for both mean
            /// and typical.
            /// </summary>
            public Double Padrao = CAL_OUTRO;
            public String Resumo = "";
        }

        /// <summary>
        /// Calibra cada tipo da barra pelo historico da propria maquina.
        /// </summary>
        public static CalibragemTempo CalibragemInicial(String caminhoLogHistorico)
        {
            return CalibragemInicial(caminhoLogHistorico, null);
        }

        /// <summary>
        /// Calibra cada tipo pelo historico: com pelo menos 3 medidas usa media e
        /// mediana; abaixo disso fica a calibracao fixa (V0.2).
        /// </summary>
        /// <param name="tiposDoLote">
        /// Tipos das vistas do lote. Um tipo "base@nivel" usa o historico do
        /// proprio nivel ou, sem medidas suficientes, os tempos do tipo base.
        /// </param>
        public static CalibragemTempo CalibragemInicial(
            String caminhoLogHistorico, IList<String> tiposDoLote)
        {
            CalibragemTempo r = new CalibragemTempo();
            r.Media["PlantaBaixa"] = CAL_MEDIA_PLANTA;
            r.Tipico["PlantaBaixa"] = CAL_TIPICO_PLANTA;
            r.Media["Corte"] = CAL_MEDIA_CORTE;
            r.Tipico["Corte"] = CAL_TIPICO_CORTE;
            r.Media["Vista3D"] = CAL_MEDIA_3D;
            r.Tipico["Vista3D"] = CAL_TIPICO_3D;
            r.Media["Elevacao"] = CAL_MEDIA_ELEVACAO;
            r.Tipico["Elevacao"] = CAL_TIPICO_ELEVACAO;

            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            HistoricoTempoVistas.Resultado lido = null;
            if (!String.IsNullOrEmpty(caminhoLogHistorico))
            {
                // A null result from Ler is treated the same as having no path.
                lido = HistoricoTempoVistas.Ler(caminhoLogHistorico);
            }
            if (lido == null)
            {
                sb.Append("sem historico -> V0.2");
            }
            else
            {
                // Sizes are in KB with no decimals. For example, 3584 bytes shows as "4 KB" after
                // rounding.
                sb.Append(string.Format(
                    inv,
                    "historico {0} arquivo(s), {1:0} KB lidos em {2:0} ms, {3} linha(s) [FASE-VISTA]{4}",
                    lido.ArquivosLidos,
                    lido.BytesLidos / 1024.0,
                    lido.Ms,
                    lido.LinhasFaseVista,
                    String.IsNullOrEmpty(lido.Erro) ? "" : " (erro: " + lido.Erro + ")"));
            }

            // The keys are copied first because r.Media is written inside the loop. Only the four
            // fixed base types are walked here.
            foreach (String tipo in new List<String>(r.Media.Keys))
            {
                List<Double> amostras = null;
                if (lido != null)
                {
                    lido.FatiasPorTipo.TryGetValue(tipo, out amostras);
                }
                Int32 n = amostras != null ? amostras.Count : 0;
                // Three or more samples replace both values. With samples 10, 12 and 20, the mean
                // is 14.0 and the median is 12.0. With two samples, the fixed calibration stays
                // and the log notes "(historico so 2)".
                if (n >= 3)
                {
                    r.Media[tipo] = HistoricoTempoVistas.Media(amostras);
                    r.Tipico[tipo] = HistoricoTempoVistas.Mediana(amostras);
                    sb.Append(string.Format(
                        inv, " | {0}=historico({1}) {2:0.0}/{3:0.0}s",
                        tipo, n, r.Media[tipo], r.Tipico[tipo]));
                }
                else
                {
                    sb.Append(string.Format(
                        inv, " | {0}=V0.2{1} {2:0.0}/{3:0.0}s",
                        tipo, n > 0 ? " (historico so " + n + ")" : "", r.Media[tipo], r.Tipico[tipo]));
                }
            }

            if (tiposDoLote != null)
            {
                HashSet<String> consulta = new HashSet<String>(StringComparer.Ordinal);
                foreach (String tipoPedido in tiposDoLote)
                {
                    // Types already calibrated, including the four base types, are skipped. Empty
                    // and repeated entries are also skipped. The set only deduplicates the
                    // "base@nivel" entries.
                    if (String.IsNullOrEmpty(tipoPedido)
                        || r.Media.ContainsKey(tipoPedido)
                        || !consulta.Add(tipoPedido))
                    {
                        continue; // ja calibrado, vazio ou repetido
                    }
                    Int32 ponto = tipoPedido.IndexOf('@');
                    // This skips both a missing '@' and an '@' in the first position. Such types
                    // get no entry and fall to Padrao when the bar is planned.
                    if (ponto <= 0)
                    {
                        continue; // nao e o formato "base@nivel": o padrao manda
                    }
                    String tipoBase = tipoPedido.Substring(0, ponto);
                    // Historico do proprio nivel, com a mesma contagem minima do tipo base.
                    List<Double> amostrasNivel = null;
                    if (lido != null)
                    {
                        lido.FatiasPorTipo.TryGetValue(tipoPedido, out amostrasNivel);
                    }
                    Int32 nNivel = amostrasNivel != null ? amostrasNivel.Count : 0;
                    // The level uses the same minimum of 3 samples as the base type. For example,
                    // "Corte@2" with 4 samples gets its own mean and median.
                    if (nNivel >= 3)
                    {
                        r.Media[tipoPedido] = HistoricoTempoVistas.Media(amostrasNivel);
                        r.Tipico[tipoPedido] = HistoricoTempoVistas.Mediana(amostrasNivel);
                        sb.Append(string.Format(
                            inv, " | {0}=historico do nivel({1}) {2:0.0}/{3:0.0}s",
                            tipoPedido, nNivel, r.Media[tipoPedido], r.Tipico[tipoPedido]));
                        continue;
                    }
                    // With fewer than 3 level samples, the level copies the base type's values
                    // after any history adjustment. For example, "Corte@2" with no history takes
                    // 21.8/15.0.
                    Double media;
                    if (!r.Media.TryGetValue(tipoBase, out media))
                    {
                        // A base outside the map, such as "Telhado@1", gets 1.0 s for both values.
                        media = r.Padrao; // base fora do mapa usa o padrao
                    }
                    Double tipico;
                    if (!r.Tipico.TryGetValue(tipoBase, out tipico))
                    {
                        tipico = r.Padrao;
                    }
                    r.Media[tipoPedido] = media;
                    r.Tipico[tipoPedido] = tipico;
                    sb.Append(string.Format(
                        inv, " | {0}=tipo base{1} {2:0.0}/{3:0.0}s",
                        tipoPedido, nNivel > 0 ? " (historico do nivel so " + nNivel + ")" : "", media, tipico));
                }
            }

            sb.Append(string.Format(inv, " | outro={0:0.0}s (media/tipico)", r.Padrao));
            r.Resumo = sb.ToString();
            return r;
        }

        /// <summary>
        /// Segundos heuristicos de cada tipo de vista (estimativa, nao medida):
        /// planta 5 s, 3D 7 s, corte e elevacao 4 s, demais 3 s.
        /// </summary>
        public static Double SegundosHeuristica(String tipo)
        {
            // The comparison is an exact ordinal match. A "base@nivel" type or a different
            // capitalization falls to SEG_OUTRO, 3 s.
            switch (tipo)
            {
                case "PlantaBaixa": return SEG_PLANTA;
                case "Vista3D": return SEG_3D;
                case "Corte": return SEG_CORTE;
                case "Elevacao": return SEG_ELEVACAO;
                default: return SEG_OUTRO;
            }
        }

        // Mapa da heuristica fixa por tipo de vista.
        public static Dictionary<String, Double> HeuristicaPorTipo() =>
            new Dictionary<String, Double>(StringComparer.Ordinal)
            {
                ["PlantaBaixa"] = SEG_PLANTA,
                ["Vista3D"] = SEG_3D,
                ["Corte"] = SEG_CORTE,
                ["Elevacao"] = SEG_ELEVACAO,
            };

        /// <summary>Ultimo ProgressoExibido aplicado na Janela (0..1); 0 sem tela local.</summary>
        public Double BarraExibida
        {
            get
            {
                if (_tela == null)
                {
                    return 0;
                }
                try { return _tela.ProgressoExibido; }
                catch { return 0; }
            }
        }

        public void IniciarVista(Int32 indice, String nome)
        {
            if (_tela == null)
            {
                return;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The index is 0-based in calls and 1-based in the log. Index 0 of 5 logs "vista 1/5".
            _Log(string.Format(
                inv, "  [PROGRESSO] vista {0}/{1} inicio: barra={2:0.0}% decorrido={3:0.0}s (teto antes do fim: 99%)",
                indice + 1, _total, BarraExibida * 100.0, _sw.Elapsed.TotalSeconds));
            // The screen is advanced before the new view is opened, then its timing is started by
            // index. This order is kept on every call.
            try { _tela.Avancar(null); } catch { }
            try { _tela.IniciarVista(nome); } catch { }
            try { _tela.InicioVistaTempo(indice); } catch { }
            // Zera o progresso por etapas da vista que comeca.
            try { ProgressoEtapasVista.IniciarVista(); } catch { }
        }

        /// <summary>Troca a legenda de fase do tempo (Exportando PNG/Abrindo/Desenhando).</summary>
        public void Fase(String fase)
        {
            if (_tela == null)
            {
                return;
            }
            try { _tela.FaseVistaTempo(fase); }
            catch { }
        }

        public void ConcluirVista(Int32 indice, String nome, Double tempoSeg, Boolean falhou, Boolean pulada)
        {
            if (_tela == null)
            {
                return;
            }
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                _Log(string.Format(
                    inv, "  [PROGRESSO] vista {0}/{1} fim ({2}): etapas {3} de {4}, fracao real antes do fim={5:0.0}%, ultimo texto=\"{6}\"",
                    indice + 1, _total, pulada ? "pulada" : falhou ? "falhou" : "ok",
                    ProgressoEtapasVista.EtapasConcluidas, ProgressoEtapasVista.EtapasPlanejadas,
                    ProgressoEtapasVista.FracaoAtual * 100.0, ProgressoEtapasVista.TextoAtual));
            }
            catch { }
            // The screen gets falhou but not pulada. Only the timing call receives pulada.
            try { _tela.ConcluirVista(nome, tempoSeg, falhou); } catch { }
            try { _tela.FimVistaTempo(indice, pulada); } catch { }
        }

        public void RegistrarCancelamento(Int32 indice, String nome, String onde)
        {
            try
            {
                // The stop is recorded before the time is read, so MsDoPedidoAteParada can cover
                // this stop.
                CancelamentoRapido.RegistrarParada(onde);
                // When null, the log says "tempo nao medido" instead of a time in ms.
                Double? ate = CancelamentoRapido.MsDoPedidoAteParada;
                Boolean carimboTela = CancelamentoRapido.CarimboDaTela;
                Int32 concluidas = ProgressoEtapasVista.EtapasConcluidas;
                Int32 planejadas = ProgressoEtapasVista.EtapasPlanejadas;
                _Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "  [CANCELAMENTO] vista {0}/{1} \"{2}\" — parou em \"{3}\" · etapas mantidas: {4} de {5} (a etapa aberta foi desfeita: nenhuma tag dela entrou) · {6} entre o pedido e a parada",
                    indice + 1, _total, nome ?? "(?)", onde ?? "",
                    concluidas, planejadas,
                    ate.HasValue
                        ? ate.Value.ToString("0", CultureInfo.InvariantCulture) + " ms"
                            + (carimboTela ? "" : " (carimbo estimado: a tela nao deu a hora do clique)")
                        : "tempo nao medido"));
            }
            catch { }
        }

        /// <summary>
        /// Conclui o tempo do lote na tela (barra a 100%).
        /// </summary>
        public void Fim()
        {
            if (_tela == null)
            {
                return;
            }
            try { _tela.ConcluirLoteTempo(); } catch { }
        }

        /// <summary>
        /// Fecha o sublote corrente sem encerrar a conjunta (mesma fronteira
        /// de <see cref="FimDoLote"/>: encerra a telemetria de etapas e desarma o
        /// cancelamento), sem levar a barra a 100%.
        /// </summary>
        public void FimDoLotePausado()
        {
            // This runs even without a local screen, so subscriptions wired to the review dialog
            // are also closed at this boundary.
            _Log(string.Format(
                CultureInfo.InvariantCulture,
                "  [PROGRESSO] lote PAUSADO: barra={0:0.0}% decorrido={1:0.0}s (tela pausada, sem 100%)",
                BarraExibida * 100.0, _sw.Elapsed.TotalSeconds));
            try { ProgressoEtapasVista.Encerrar(); } catch { }
            try { CancelamentoRapido.Desarmar(); } catch { }
        }

        public void FimDoLote()
        {
            if (_tela == null)
            {
                return;
            }
            Boolean cancelado = false;
            // If reading the flag throws, the batch is treated as not cancelled and the log claims
            // 100%.
            try { cancelado = _tela.Cancelado; } catch { }
            _Log(string.Format(
                CultureInfo.InvariantCulture,
                cancelado
                    ? "  [PROGRESSO] fim do lote com a tela CANCELADA pelo usuario: barra={0:0.0}% decorrido={1:0.0}s (sem 100%)"
                    : "  [PROGRESSO] fim do lote: barra antes do fim={0:0.0}% decorrido={1:0.0}s -> 100% (quadro final {2} ms na tela)",
                BarraExibida * 100.0, _sw.Elapsed.TotalSeconds, 900));
            // A telemetria de etapas termina aqui, na fronteira do lote.
            try { ProgressoEtapasVista.Encerrar(); } catch { }
            // O cancelamento unificado e desarmado junto, para nao vazar ao lote seguinte.
            try { CancelamentoRapido.Desarmar(); } catch { }
            // The time is concluded on the screen before Encerrar closes it. Both run even when
            // the batch was cancelled.
            Fim();
            try { _tela.Encerrar(); } catch { }
        }

    }
}
