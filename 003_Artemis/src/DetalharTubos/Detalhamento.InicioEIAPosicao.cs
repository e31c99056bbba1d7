using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Artemis.BackEnd.Detalhamento;
#if REVIT2019
#else
using Autodesk.Revit.DB.Structure;
#endif
using Autodesk.Revit.UI;
using Artemis.BackEnd;
using Artemis.Acesso;
namespace DetalharTubos
{
    /// <summary>
    /// Detalhamento das tubulações e suportes de tubos.
    /// </summary>
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Marca um dos marcos da passada 1 do passo, no relógio do 1º tubo comprido.
        /// </summary>
        private void InicioTuboPasso(string nome)
        {
            Stopwatch rel = _inicioTuboRelogio;
            if (rel == null || _inicioTuboPassos == null) return;
            long agora = rel.ElapsedMilliseconds;
            if (_inicioTuboPassos.Length > 0) _inicioTuboPassos.Append(" | ");
            _inicioTuboPassos.Append(nome).Append(' ').Append(agora - _inicioTuboUltMs).Append(" ms");
            _inicioTuboUltMs = agora;
        }

        /// <summary>
        /// Grava o relatório do bloco do 1º tubo comprido.
        /// </summary>
        private void InicioTuboFechar()
        {
            Stopwatch rel = _inicioTuboRelogio;
            if (rel == null || _inicioTuboPassos == null) return;
            _inicioTuboRelogio = null;
            LogTubo("  [TUBO-INICIO] (08/11) preparo da passada " + NomeDaPassadaInicioTubo()
                  + ": " + _inicioTuboPassos
                  + " | total " + rel.ElapsedMilliseconds + " ms");
        }

        // Grava no log o tempo da leitura da tabela do projeto, separado em coletor, conectores e distâncias.
        private void InicioTuboLinhaDaTabela(int elementos, double msLeitura, long ticksConectores, double msDistancias, string erro)
        {
            double msConectores = ticksConectores * 1000.0 / Stopwatch.Frequency;
            LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-INICIO] (08/11) tabela do projeto lida agora, na linha do Revit (1x por lote): {0} elemento(s) em {1:0} ms = coletor {2:0} ms | conectores e registro {3:0} ms | distancias do projeto {4:0} ms{5}",
                elementos, msLeitura, msLeitura - msConectores - msDistancias, msConectores, msDistancias,
                string.IsNullOrEmpty(erro) ? "" : " | ERRO: " + erro));
        }

        /// <summary>
        /// O gravador de posições está ligado? (tubo_ia_posicoes_gravar, lido uma vez por execução).
        /// </summary>
        private bool IAPosLigado()
        {
            if (_iaPosLigado < 0)
            {
                _iaPosLigado = LerBoolCfgTubo("tubo_ia_posicoes_gravar", false) ? 1 : 0;
                if (_iaPosLigado == 1)
                {
                    try { _iaPosAmostra = Math.Max(1, (int)LerDoubleCfgTubo("tubo_ia_posicoes_amostra", MIN_LEN_TELA_MM)); } catch { }
                    try { _iaPosMaxTubo = Math.Max(POLUICAO_TUBO_PADRAO, (int)LerDoubleCfgTubo("tubo_ia_posicoes_max_tubo", 3000)); } catch { }
                }
            }
            return _iaPosLigado == 1;
        }

        /// <summary>
        /// O arquivo .csv da execução, em %appdata%\Artemis\IA\posicoes, com o cabeçalho da vista.
        /// null se falhar a pasta/arquivo.
        /// </summary>
        private string IAPosArquivo()
        {
            if (_iaPosArquivo != null) return _iaPosArquivo;
            try
            {
                string pasta = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "Artemis", "IA", "posicoes");
                System.IO.Directory.CreateDirectory(pasta);
                long vid = _view != null ? _view.Id.ValorId() : 0;
                string arquivo = System.IO.Path.Combine(pasta,
                    string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd_HHmmss_fff}_{1}.csv",
                                  DateTime.Now, vid));
                StringBuilder cab = new StringBuilder();
                cab.AppendLine("# IA-POSICOES fase 0 (05.2.89) | doc=" + (_doc != null ? _doc.Title.Replace(';', ',') : "")
                    + " | vista=" + vid + " | nome=" + (_view != null ? _view.Name.Replace(';', ',') : "")
                    + " | tipo=" + (_view != null ? _view.ViewType.ToString() : "")
                    + " | escala=" + (_view != null ? _view.Scale.ToString(CultureInfo.InvariantCulture) : "")
                    + " | nivel=" + _nivelAplicadoTubo.ToString(CultureInfo.InvariantCulture)
                    + " | recorte_mm=" + RecorteMmFolhaIAPos());
                cab.AppendLine("T;tubo;n_leque;idx_start;teto_universo;tag_w;tag_h   (tag_w/h = a medida da tag de PARTIDA, a mesma unidade das C)");
                cab.AppendLine("C;tubo;i;geracao;universo;start;fase;variante;degrau;sinal;alt_pref;meio;s_mm;n_mm;w;h;com_leader;leader_mm;dist_mm;nota;nota_leader;nota_regua;penal_pref;cab_anot;anel;peso_anel;peso_aperto;alem_ponta;u;v;env_hu;env_hv");
                cab.AppendLine("F;tubo;geracao_final;geracao_partida;trocou");
                System.IO.File.WriteAllText(arquivo, cab.ToString(), new UTF8Encoding(false));
                _iaPosArquivo = arquivo;
            }
            catch (Exception ex)
            {
                _iaPosLigado = 0;
                LogTubo("  [IA-POSICOES] gravador desligado (nao criou o arquivo): " + ex.Message);
            }
            return _iaPosArquivo;
        }

        /// <summary>
        /// O recorte da folha em mm (do cabeçalho).
        /// </summary>
        private string RecorteMmFolhaIAPos()
        {
            try
            {
                if (_view == null || !_view.CropBoxActive) return "0x0";
                BoundingBoxXYZ bb = _view.CropBox;
                double mm = 304.8 / Math.Max(1, _view.Scale);
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#}x{1:0.#}",
                    (bb.Max.X - bb.Min.X) * mm, (bb.Max.Y - bb.Min.Y) * mm);
            }
            catch { return "0x0"; }
        }

        /// <summary>
        /// Grava o cabeçalho de um tubo (T) e as candidatas do leque (C).
        /// </summary>
        private void IAPosGravarLeque(long tubo, List<PossibilidadeTagTubo> leque, int idxStart, bool[] manter, int teto)
        {
            IAPosGuardarSombra(tubo, leque, idxStart, manter, teto);
            if (!IAPosLigado() || leque == null) return;
            try
            {
                string arquivo = IAPosArquivo();
                if (arquivo == null) return;
                CultureInfo ci = CultureInfo.InvariantCulture;
                StringBuilder sb = new StringBuilder(64 * Math.Min(leque.Count, _iaPosMaxTubo) + 64);
                PossibilidadeTagTubo st = idxStart >= 0 && idxStart < leque.Count ? leque[idxStart]
                                        : leque.Count > 0 ? leque[0] : null;
                sb.Append("T;").Append(tubo).Append(';').Append(leque.Count).Append(';').Append(idxStart).Append(';')
                  .Append(teto).Append(';')
                  .Append(st != null ? st.w.ToString("0.#####", ci) : "0").Append(';')
                  .Append(st != null ? st.h.ToString("0.#####", ci) : "0").Append('\n');
                int nv = 0;
                for (int i = 0; i < leque.Count && nv < _iaPosMaxTubo; i++)
                {
                    bool naEtapa = manter != null ? manter[i] : i < teto;
                    bool eStart = i == idxStart;
                    if (!(naEtapa || eStart || i % _iaPosAmostra == 0)) continue;
                    PossibilidadeTagTubo c = leque[i];
                    sb.Append("C;").Append(tubo).Append(';').Append(i).Append(';').Append(c.geracao).Append(';')
                      .Append(naEtapa ? 1 : 0).Append(';').Append(eStart ? 1 : 0).Append(';')
                      .Append(c.fase).Append(';').Append(c.variante).Append(';').Append(c.degrau).Append(';')
                      .Append(c.sinal).Append(';').Append(c.alturaPreferida ? 1 : 0).Append(';').Append(c.modeloMeio ? 1 : 0).Append(';')
                      .Append(c.s.ToString("0.###", ci)).Append(';').Append(c.n.ToString("0.###", ci)).Append(';')
                      .Append(c.w.ToString("0.#####", ci)).Append(';').Append(c.h.ToString("0.#####", ci)).Append(';')
                      .Append(c.comLeader ? 1 : 0).Append(';').Append(c.leaderMm.ToString("0.###", ci)).Append(';')
                      .Append(c.distMm.ToString("0.###", ci)).Append(';')
                      .Append(c.nota).Append(';').Append(c.notaLeader).Append(';').Append(c.notaRegua).Append(';')
                      .Append(c.penalPref).Append(';').Append(c.cabecaAnotacao ? 1 : 0).Append(';').Append(c.anel).Append(';')
                      .Append(c.pesoAnelD388).Append(';').Append(c.pesoApertoPonta).Append(';')
                      .Append(c.alemDaPonta ? 1 : 0).Append(';')
                      .Append(c.u.ToString("0.####", ci)).Append(';').Append(c.v.ToString("0.####", ci)).Append(';')
                      .Append(c.aabbHU.ToString("0.####", ci)).Append(';').Append(c.aabbHV.ToString("0.####", ci))
                      .Append('\n');
                    nv++;
                }
                lock(_iaPosLock)
                System.IO.File.AppendAllText(arquivo, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogTubo("  [IA-POSICOES] ERRO gravando o leque do tubo " + tubo + " (o detalhamento segue igual): " + ex.Message);
            }
        }

        /// <summary>
        /// O candidato que FICOU em um tubo (F) -- um por tubo.
        /// </summary>
        private void IAPosGravarEscolha(long tubo, PossibilidadeTagTubo final, PossibilidadeTagTubo partida)
        {
            if (final != null && IAPosSombraLigada())
                lock (_iaPosLock) _iaPosFinal[tubo] = final.geracao;
            if (!IAPosLigado() || final == null) return;
            try
            {
                string arquivo = IAPosArquivo();
                if (arquivo == null) return;
                string l = "F;" + tubo + ";" + final.geracao + ";" + (partida != null ? partida.geracao : -1) + ";"
                         + (partida != null && partida.geracao != final.geracao ? 1 : 0) + "\n";
                lock(_iaPosLock)
                System.IO.File.AppendAllText(arquivo, l, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// A sombra da IA está ligada? (tubo_ia_posicoes_sombra; o modelo é carregado na 1ª leitura).
        /// </summary>
        private bool IAPosSombraLigada()
        {
            if (_iaPosSombra < 0)
            {
                _iaPosSombra = 0;
                if (LerBoolCfgTubo("tubo_ia_posicoes_sombra", false))
                {
                    string caminho = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                        "Artemis", "IA", "modelo_posicoes_v1.txt");
                    try { _iaPosModelo = Artemis.BackEnd.Detalhamento.IASentido.Carregar(caminho); _iaPosSombra = 1; }
                    catch (Exception ex) { LogTubo("  [IA-POSICOES-SOMBRA] modelo NAO carregado (nada muda): " + ex.Message); }
                }
            }
            return _iaPosSombra == 1;
        }

        /// <summary>Guarda as candidatas de um tubo (já podadas e na ordem da etapa) p/ a sombra no fim do lote.</summary>
        private void IAPosGuardarSombra(long tubo, List<PossibilidadeTagTubo> leque, int idxStart, bool[] manter, int teto)
        {
            if (leque == null || !IAPosSombraLigada()) return;
            try
            {
                var lista = new List<Artemis.BackEnd.Detalhamento.IAPosicao.Cand>();
                for (int i = 0; i < leque.Count; i++)
                {
                    bool naEtapa = manter != null ? manter[i] : i < teto;
                    if (!naEtapa) continue;
                    PossibilidadeTagTubo c = leque[i];
                    var cd = new Artemis.BackEnd.Detalhamento.IAPosicao.Cand { I = i, Ger = c.geracao, Start = i == idxStart,
                        U = Math.Round(c.u, 4), V = Math.Round(c.v, 4), HU = Math.Round(c.aabbHU, 4), HV = Math.Round(c.aabbHV, 4),
                        F = new[] { c.fase, c.variante, c.degrau, c.sinal, c.alturaPreferida ? 1.0 : 0, c.modeloMeio ? 1.0 : 0,
                            Math.Round(c.s, 3), Math.Round(c.n, 3), Math.Round(c.w, 5), Math.Round(c.h, 5),
                            c.comLeader ? 1.0 : 0, Math.Round(c.leaderMm, 3), Math.Round(c.distMm, 3),
                            c.nota, c.notaLeader, c.notaRegua, c.penalPref,
                            c.cabecaAnotacao ? 1.0 : 0, c.anel, c.pesoAnelD388, c.pesoApertoPonta, c.alemDaPonta ? 1.0 : 0 } };
                    lista.Add(cd);
                }
                if (lista.Count > 0)
                    lock(_iaPosLock) _iaPosCands[tubo] = lista;
            }
            catch { }
        }

        /// <summary>
        /// No fim do lote, compara a posição da escolha final na ordem da IA e na ordem de hoje
        /// e grava o resumo no log (nada muda no detalhamento).
        /// </summary>
        private void IAPosSombraFim()
        {
            if (_iaPosSombra != 1) return;
            try
            {
                Dictionary<long, List<Artemis.BackEnd.Detalhamento.IAPosicao.Cand>> cands;
                Dictionary<long, int> fins;
                lock (_iaPosLock)
                {
                    cands = new Dictionary<long, List<Artemis.BackEnd.Detalhamento.IAPosicao.Cand>>(_iaPosCands);
                    fins = new Dictionary<long, int>(_iaPosFinal);
                    _iaPosCands.Clear();
                    _iaPosFinal.Clear();
                }
                if (cands.Count == 0) return;
                Stopwatch rel = System.Diagnostics.Stopwatch.StartNew();
                double escala = _view != null ? _view.Scale : 0;
                Dictionary<long, List<Dictionary<string, double>>> pistas = Artemis.BackEnd.Detalhamento.IAPosicao.Pistas(cands, escala);
                int n = 0, nTrocou = 0, np1 = 0, np3 = 0, nc1 = 0, nc3 = 0;
                int ein1 = 0, ein3 = 0, ecr1 = 0, ecr3 = 0;
                foreach (var par in pistas)
                {
                    int gfin; if (!fins.TryGetValue(par.Key, out gfin)) continue;
                    var cd = cands[par.Key];
                    int idxFin = cd.FindIndex(x => x.Ger == gfin);
                    if (idxFin < 0) continue;
                    n++;
                    bool nohFora = !cd[idxFin].Start;
                    if (nohFora) nTrocou++;
                    var ordem = Artemis.BackEnd.Detalhamento.IAPosicao.OrdemIA(_iaPosModelo, cd, par.Value);
                    int p1 = ordem.IndexOf(idxFin);
                    var ordemInt = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(cd, x => x.I));
                    int p3 = ordemInt.FindIndex(x => x.Ger == gfin);
                    if (p1 < 1) { np1++; if (nohFora) ein1++; }
                    if (p1 < 3) { np3++; if (nohFora) ein3++; }
                    if (p3 < 1) { nc1++; if (nohFora) ecr1++; }
                    if (p3 < 3) { nc3++; if (nohFora) ecr3++; }
                }
                if (n == 0) return;
                CultureInfo ci = CultureInfo.InvariantCulture;
                LogTubo(string.Format(ci,
                    "  [IA-POSICOES-SOMBRA] {0} tubo(s) com escolha final: a escolhida estaria em 1o na IA {1} / hoje {2}; entre as 3 primeiras IA {3} / hoje {4} | onde a negociacao trocou a partida ({5}): 1o IA {6} / hoje {7}; 3 primeiras IA {8} / hoje {9} | {10} ms (nada mudou no detalhamento)",
                    n, np1, nc1, np3, nc3, nTrocou, ein1, ecr1, ein3, ecr3, rel.ElapsedMilliseconds));
            }
            catch (Exception ex) { LogTubo("  [IA-POSICOES-SOMBRA] erro (nada muda): " + ex.Message); }
        }

        /// <summary>
        /// Reordena pela IA o leque de cada tubo do lote ainda não ordenado e ajusta a candidata atual
        /// e a de partida; com a partida da IA ligada, a candidata atual pode passar a ser a que ela indica.
        /// </summary>
        private void IAPosOrdenarTubo(List<EscolhaTuboNego> cols)
        {
            if (cols == null || cols.Count == 0) return;
            if (_iaPosOrdemTubo == null)
                _iaPosOrdemTubo = new Artemis.BackEnd.Detalhamento.IAPosicoesMotor(
                    "tubo", "tubo", LerBoolCfgTubo, LerDoubleCfgTubo, LogTubo);
            Artemis.BackEnd.Detalhamento.IAPosicoesMotor motor = _iaPosOrdemTubo;
            if (!motor.Ordenar || !motor.OrdemPronta()) return;
            try
            {
                Stopwatch rel = Stopwatch.StartNew();
                Dictionary<long, List<Artemis.BackEnd.Detalhamento.IAPosicao.Cand>> lotes
                    = new Dictionary<long, List<Artemis.BackEnd.Detalhamento.IAPosicao.Cand>>();
                for (int r = 0; r < cols.Count; r++)
                {
                    EscolhaTuboNego t = cols[r];
                    if (t == null || t.leque == null || t.leque.Count == 0 || t.iaOrdem != 0) continue;
                    List<Artemis.BackEnd.Detalhamento.IAPosicao.Cand> cs
                        = new List<Artemis.BackEnd.Detalhamento.IAPosicao.Cand>(t.leque.Count);
                    for (int i = 0; i < t.leque.Count; i++)
                    {
                        PossibilidadeTagTubo p = t.leque[i];
                        cs.Add(IAPosCandTubo(p, i, t.idxPartida));
                    }
                    lotes[r] = cs;
                }
                Dictionary<long, int> parts;
                Dictionary<long, int[]> ord = motor.CalcularOrdem(lotes, _escala, out parts);
                int nMudou = 0, nPart = 0;
                foreach (var par in lotes)
                {
                    EscolhaTuboNego t = cols[(int)par.Key];
                    t.iaOrdem = 1;
                    int[] o;
                    bool temOrdem = ord.TryGetValue(par.Key, out o);
                    if (temOrdem)
                    {
                        int pNovo = Artemis.BackEnd.Detalhamento.IAPosicoesMotor.NovaPosicao(o, t.idx);
                        int sNovo = Artemis.BackEnd.Detalhamento.IAPosicoesMotor.NovaPosicao(o, t.idxPartida);
                        Artemis.BackEnd.Detalhamento.IAPosicoesMotor.Aplicar(t.leque, o);
                        t.idx = pNovo; t.idxPartida = sNovo;
                        t.iaOrdem = 2;
                        nMudou++;
                    }
                    int idxInt = par.Value.FindIndex(x => x.Start);
                    if (motor.Partida && parts.TryGetValue(par.Key, out int pPart)
                        && pPart != idxInt && par.Value[pPart].Nota == 0.0)
                    {
                        int sNovo = temOrdem ? Artemis.BackEnd.Detalhamento.IAPosicoesMotor.NovaPosicao(o, pPart) : pPart;
                        if (sNovo >= 0) { t.idx = sNovo; nPart++; }
                    }
                }
                motor.LogOrdem(lotes.Count, nMudou, nPart, rel.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                LogTubo("  [IA-POSICOES-ORDEM] (tubo) ERRO (o que faltou ficou na ordem de hoje): " + ex.Message);
            }
        }

        /// <summary>Uma candidata de um tubo no formato do motor (booleanos viram 1/0).</summary>
        private static Artemis.BackEnd.Detalhamento.IAPosicao.Cand IAPosCandTubo(PossibilidadeTagTubo p, int i, int idxStart)
        {
            return Artemis.BackEnd.Detalhamento.IAPosicoesMotor.NovaCand(i, i, i == idxStart,
                p.u, p.v, p.aabbHU, p.aabbHV,
                new[] { p.fase, p.variante, p.degrau, p.sinal, p.alturaPreferida ? 1.0 : 0, p.modeloMeio ? 1.0 : 0,
                    p.s, p.n, p.w, p.h, p.comLeader ? 1.0 : 0, p.leaderMm, p.distMm,
                    p.nota, p.notaLeader, p.notaRegua, p.penalPref,
                    p.cabecaAnotacao ? 1.0 : 0, p.anel, p.pesoAnelD388, p.pesoApertoPonta, p.alemDaPonta ? 1.0 : 0 });
        }

        /// <summary>
        /// Marca as posições de comp cujos tubos tiveram o leque reordenado pela IA (iaOrdem == 2).
        /// null = nenhuma.
        /// </summary>
        private static bool[] IAPosSemMonoTubo(List<EscolhaTuboNego> cols, List<int> comp)
        {
            bool[] s = null;
            for (int c = 0; c < comp.Count; c++)
                if (cols[comp[c]].iaOrdem == 2)
                {
                    if (s == null) s = new bool[comp.Count];
                    s[c] = true;
                }
            return s;
        }

        /// <summary>
        /// A IA da gota na água está ligada? Lê uma vez a cfg tubo_fluxo_agua_ia_aplica (padrão ligada),
        /// o modelo em %appdata%\Artemis\IA\modelo_agua_v1.txt e o limiar tubo_fluxo_agua_ia_limiar
        /// (padrão = o do modelo). Qualquer falha desliga a IA pelo resto da execução e avisa no log.
        /// </summary>
        private bool AguaIALigada()
        {
            if (!_aguaIALido)
            {
                _aguaIALido = true;
                _aguaIAAplica = LerBoolCfgTubo("tubo_fluxo_agua_ia_aplica", true);
                if (_aguaIAAplica)
                {
                    _aguaIACaminho = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Artemis", "IA", "modelo_agua_v1.txt");
                    try
                    {
                        if (!System.IO.File.Exists(_aguaIACaminho))
                            _aguaIAErro = "sem o arquivo " + _aguaIACaminho;
                        else {
                            _aguaIAModelo = Artemis.BackEnd.Detalhamento.IASentido.Carregar(_aguaIACaminho);
                            _aguaIALimiar = LerDoubleCfgTubo("tubo_fluxo_agua_ia_limiar", _aguaIAModelo.Limiar);
                        }
                    }
                    catch (Exception ex) { _aguaIAErro = ex.Message; _aguaIAModelo = null; }
                    if (_aguaIAModelo != null)
                        LogTubo(string.Format(CultureInfo.InvariantCulture,
                            "  [TUBO-FLUXO-AGUA-IA] modelo {0}: {1} arvores, {2} pistas, limiar {3:0.00} (cfg tubo_fluxo_agua_ia_limiar)",
                            _aguaIACaminho, _aguaIAModelo.Arvores.Count, _aguaIAModelo.Nomes.Length, _aguaIALimiar));
                    else
                        LogTubo("  [TUBO-FLUXO-AGUA-IA] modelo NAO carregado (o motor de agua segue sem IA): " + _aguaIAErro);
                }
            }
            return _aguaIAAplica && _aguaIAModelo != null;
        }

        /// <summary>
        /// Já há resposta da IA guardada para esta gota?
        /// </summary>
        private bool AguaIAJaDecidido(long id, out XYZ p)
        {
            p = null;
            return _aguaIAResposta != null && _aguaIAResposta.TryGetValue(id, out p);
        }
    }
}
