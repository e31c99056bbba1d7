using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ComprasDoMeuJeito;

namespace ListaMateriaisCore
{
    public static partial class ListaMateriaisBackend
    {
        /// <summary>
        /// Gera a Lista de Materiais dos pavimentos marcados: lê as peças das categorias por faixa
        /// de cota, dá nome a cada uma (dicionário do usuário, senão o motor de nomenclatura),
        /// agrupa por pavimento e escreve o PDF e/ou o Excel em <paramref name="pastaBase"/>.
        /// Interativo com janela dona: as chaves novas vão para a conferência dos nomes, que
        /// roda sem travar o Revit e termina a lista sozinha. <paramref name="aoApurar"/> recebe
        /// as seções agrupadas (pavimento → linhas); com <paramref name="listarSemEmitir"/> nenhum
        /// arquivo é escrito.
        /// </summary>
        public static void GerarLista(UIApplication app, List<NivelNode> nodesAtivos, BuiltInCategory[] cats,
            bool gerarPdf, bool gerarExcel, bool totalGeral, string pastaBase, string nomeBase,
            object owner, object lbl,
            Action<string, string> abrirCarregamento, Action fecharCarregamento,
            Action<string> etapa, Action<int> pct, bool interativo = false,
            bool listarSemEmitir = false, Action<Dictionary<string, List<ResumoLM>>> aoApurar = null)
        {
            if (System.Threading.Interlocked.CompareExchange(ref _ConferenciaPendente, 0, 0) == 1)
            {
                fecharCarregamento?.Invoke();
                _Aviso(MSG_CONF_PENDENTE);
                return;
            }
            Document doc = app.ActiveUIDocument.Document;
            _AcelLimpar();
            _VolumesTotais.Clear(); _MarcadosQueEntraram.Clear(); _ExcluidosPorMarcador.Clear();
            _NomesPorChave.Clear(); _OcorrenciasPorChave.Clear();
            ListaMateriaisConfig cfg = ListaMateriaisConfigManager.Carregar();
            var st = new _EstadoFinal
            {
                NodesAtivos = nodesAtivos, TotalGeral = totalGeral, AoApurar = aoApurar,
                Titulo = string.IsNullOrWhiteSpace(nomeBase) ? doc.Title : nomeBase, NomeBase = nomeBase, PastaBase = pastaBase,
                GerarPdf = gerarPdf && !listarSemEmitir, GerarExcel = gerarExcel && !listarSemEmitir, Interativo = interativo,
                FecharCarregamento = fecharCarregamento, EtapaCarregamento = etapa, CfgLM = cfg,
                ChavesDeRegra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                KitPorPai = new Dictionary<long, Dictionary<string, int>>(),
                NovosMapeamentos = new Dictionary<string, SugestaoNome>(StringComparer.OrdinalIgnoreCase)
            };
            if (owner != null) _Dono(st, owner, lbl);
            var kitVolPorPai = new Dictionary<long, Dictionary<string, double>>();

            // 1) Dicionário do usuário (com a semente de fábrica oferecida uma vez) e o contexto do projeto.
            etapa?.Invoke("Lendo e nomeando as peças");
            var dic = NomenclaturaManager.CarregarComStatus();
            try { SementeDicionario.Garantir(dic); } catch { }
            try { st.Ctx = ContextoProjeto.Aprender(doc, cats); } catch { st.Ctx = new ContextoProjeto(); }

            // 2) Peças por pavimento: o meio da caixa decide a faixa (cota do nível ± offsets, em metros).
            var validos = new List<Tuple<Element, NivelNode, string, string>>();
            var coletados = ColetorComVinculos.Coletar(doc, cats, cfg.IncluirVinculos, cfg.VinculosSelecionados);
            for (int i = 0; i < coletados.Count; i++)
            {
                Element el = coletados[i].Elemento;
                if (i % 50 == 0) pct?.Invoke(40 * i / Math.Max(1, coletados.Count));
                BoundingBoxXYZ bb = ColetorComVinculos.CaixaNoHost(coletados[i]);
                if (bb == null) continue;
                double midZ = (bb.Min.Z + bb.Max.Z) / 2.0;
                NivelNode node = nodesAtivos.FirstOrDefault(n => midZ >= n.Bounds.First().ZMin + n.OffsetBase / 0.3048
                                                                && midZ < n.Bounds.Last().ZMax + n.OffsetTopo / 0.3048);
                if (node == null) { _ForaDeFaixa++; continue; }
                ElementType tipo = _TipoDe(el);
                string fam = tipo?.FamilyName ?? "Desconhecido", tip = tipo?.Name ?? "?";
                // "Não listar" na descrição da peça ou do tipo: fica fora da lista.
                if (_DizNaoListar(el) || _DizNaoListar(tipo)) continue;
                string diam = CarrinhoBackend._GetDiametroMult(el, tipo);
                string ang = "";
                if (CarrinhoBackend._NomePedeAngulo((fam + " " + tip).ToLower()))
                {
                    double? a = CarrinhoBackend._GetNumericAngle(el, tipo);
                    _AnguloPorPeca[el] = a;
                    if (a.HasValue) ang = (a >= 43 && a <= 47) || (a >= 133 && a <= 137) ? "45" : (a >= 88 && a <= 92) ? "90" : $"[INEXISTENTE: {Math.Round(a.Value, 1)}]";
                }
                string chave = $"{fam} || {tip} || {ang} || {diam}".Replace(" ||  || ", " || ").TrimEnd('|', ' ');
                string motor = null;
                try { motor = NomenclaturaInteligente.Resolver(el, tipo, st.Ctx)?.Nome; } catch { }
                if (string.IsNullOrWhiteSpace(motor) || motor.Length < 3) motor = CarrinhoBackend._ExtrairNomePadrao(el, tipo);
                if (string.IsNullOrWhiteSpace(motor) || motor.Length < 3) motor = NomenclaturaInteligente.FallbackFamiliaTipo(fam, tip, st.Ctx);
                if (!_NomesPorChave.TryGetValue(chave, out var nomes)) _NomesPorChave[chave] = nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                nomes.Add(motor);
                _OcorrenciasPorChave[chave] = (_OcorrenciasPorChave.TryGetValue(chave, out int oc) ? oc : 0) + 1;
                if (!dic.ContainsKey(chave) && !st.NovosMapeamentos.ContainsKey(chave))
                    st.NovosMapeamentos[chave] = new SugestaoNome
                    {
                        ChaveOriginal = chave, FamiliaOriginal = fam, TipoOriginal = tip, Diametro = diam, Angulo = ang,
                        Sugestoes = _MontarSugestoes(motor, null, fam, tip, diam, st.Ctx), NomeEscolhido = motor
                    };
                validos.Add(Tuple.Create(el, node, chave, motor));
            }
            UltimaColheita = st.NovosMapeamentos;
            _Tempo("LEITURA: " + validos.Count + " pecas validas");

            // 3) Um item por peça (o leitor grava o que leu quando a conferência pode refazê-lo).
            etapa?.Invoke("Montando os itens");
            bool conferir = interativo && owner != null && st.NovosMapeamentos.Count > 0;
            int n = validos.Count;
            var leitores = new _LeitorItem[n];
            var resultados = new _ResultadoItem[n];
            var tempo = new _TempoItens();
            st.Itens = new List<_Item>();
            st.Pendentes = new List<_Pendente>();
            for (int i = 0; i < n; i++)
            {
                leitores[i] = new _LeitorItem(validos[i].Item1, conferir);
                resultados[i] = _MontarItem(leitores[i], validos[i].Item2.Name, validos[i].Item3, validos[i].Item4,
                    dic, st.ChavesDeRegra, st.KitPorPai, kitVolPorPai, st.Ctx, tempo);
                var r = resultados[i];
                if (r == null) continue;
                if (r.TemVolConcreto) _VolumesTotais["concreto"] = (_VolumesTotais.TryGetValue("concreto", out double v) ? v : 0) + r.VolConcreto;
                st.Itens.Add(r.Item);
                st.Pendentes.Add(r.Pend);
                if (i % 50 == 0) pct?.Invoke(40 + 50 * i / Math.Max(1, n));
            }
            if (n == 0)
            {
                fecharCarregamento?.Invoke();
                if (st.TemDono) _Status(st, "");
                if (interativo) _Aviso("Nenhum elemento válido encontrado nas faixas marcadas.");
                return;
            }

            // 4) Chaves novas com janela dona: a conferência dos nomes termina a lista (sem travar o Revit).
            if (conferir) { _Conferir(st, validos, leitores, resultados, dic, kitVolPorPai, doc, abrirCarregamento); return; }
            _Finalizar(st);
        }

        private static void _Conferir(_EstadoFinal st, List<Tuple<Element, NivelNode, string, string>> validos, _LeitorItem[] leitores,
            _ResultadoItem[] resultados, Dictionary<string, EntradaNomenclatura> dic, Dictionary<long, Dictionary<string, double>> kitVolPorPai,
            Document doc, Action<string, string> abrirCarregamento)
        {
            var conf = new _Conferencia();
            var volumesAntes = _VolumesTotais.ToList();
            _AbrirConferencia(st.Owner, conf, st.NovosMapeamentos.Values.OrderBy(x => x.ChaveOriginal).ToList());
            st.FecharCarregamento?.Invoke();
            _EntregarConferencia(conf, st, validos, leitores, resultados, volumesAntes, dic, st.ChavesDeRegra,
                st.KitPorPai, kitVolPorPai, st.Ctx, doc, abrirCarregamento);
        }

        // A janela dona e o rótulo de status chegam como object: sem janela (um clique, testes) nenhum tipo do WPF é tocado.
        private static void _Dono(_EstadoFinal st, object owner, object lbl)
        {
            st.Owner = (System.Windows.Window)owner;
            st.Lbl = (System.Windows.Controls.TextBlock)lbl;
            st.TemDono = true;
        }

        private static void _Status(_EstadoFinal st, string txt) { _SetStatus(st.Owner, st.Lbl, txt); }

        /// <summary>Abre "Confira os nomes" na thread da janela dona, sem esperar; a resposta chega em conf.</summary>
        private static void _AbrirConferencia(System.Windows.Window owner, _Conferencia conf, List<SugestaoNome> novos)
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var w = new Artemis.FrontEnd.CriarCarrinhoFE.MapeamentoWindow(novos) { Owner = owner };
                    conf.Janela = w;
                    _RoteiroDeTeste(w);
                    w.Closed += (s, e) =>
                    {
                        conf.Resposta = new _RespostaConferencia { Cancelou = !w.Confirmou, SemSalvar = w.SemSalvar, Resultados = w.Resultados };
                        conf.Respondeu.Set();
                    };
                    if (conf.FecharJa) w.Close(); else w.Show();
                }
                catch (Exception ex)
                {
                    conf.Resposta = new _RespostaConferencia { Cancelou = true, Erro = ex };
                    conf.Respondeu.Set();
                }
            }));
        }

        private static void _Aviso(string msg)
        {
            System.Windows.MessageBox.Show(msg, "RaltaTix - Lista de Materiais");
        }

        /// <summary>
        /// Agrupa os itens por pavimento (e o TOTAL GERAL, conforme o modo de seções), entrega o
        /// apurado a quem pediu e escreve os arquivos.
        /// </summary>
        private static void _Finalizar(_EstadoFinal st)
        {
            st.EtapaCarregamento?.Invoke("Agrupando os materiais");
            ListaMateriaisConfig cfg = st.CfgLM ?? new ListaMateriaisConfig();
            foreach (var p in st.Pendentes)
            {
                if (p.Marcado) _MarcadosQueEntraram.Add(p.ChaveNP);
                _PolimentoFinal(p.Item.Descricao, st.Ctx, out string f1, out string f2);
                p.Item.Descricao = f2;
            }
            var dados = new Dictionary<string, List<ResumoLM>>();
            if (cfg.ModoSecoes != ModoSecoes.ApenasTotal)
                foreach (var node in st.NodesAtivos)
                {
                    var linhas = AgruparSimples(st.Itens.Where(i => i.Pavimento == node.Name));
                    if (linhas.Count > 0) dados[node.Name] = linhas;
                }
            if (st.TotalGeral || cfg.ModoSecoes != ModoSecoes.ApenasPavimento) dados["TOTAL GERAL"] = AgruparSimples(st.Itens);
            _TemTotalGeral = dados.ContainsKey("TOTAL GERAL");
            // Tubo sem barra curada leva a barra da configuração (a mesma que o PDF e o Excel usam).
            foreach (var r in dados.Values.SelectMany(l => l))
                if (r.Unidade == "m" && r.TamanhoBarra <= 0) r.TamanhoBarra = cfg.TamanhoBarra;
            st.AoApurar?.Invoke(dados);

            var gerados = new List<string>();
            string baseArq = Path.Combine(st.PastaBase ?? "", _SanitizarNomeArquivo(st.NomeBase ?? "Lista_de_Materiais"));
            if (st.GerarPdf && _TentarEscrever(baseArq + ".pdf", p => GerarPdf(p, st.Titulo, dados, cfg))) gerados.Add(baseArq + ".pdf");
            if (st.GerarExcel && _TentarEscrever(baseArq + ".xls", p => GerarXmlExcel(p, st.Titulo, dados, cfg))) gerados.Add(baseArq + ".xls");
            try { st.FecharCarregamento?.Invoke(); } catch { }
            if (st.TemDono) _Status(st, gerados.Count > 0 ? "Lista de Materiais gerada." : "");
            if (cfg.AbrirAposGerar)
                foreach (string g in gerados)
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(g) { UseShellExecute = true }); } catch { }
        }
    }
}
