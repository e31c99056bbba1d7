using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Resultado acumulado de um L&R em lote. Mantem o resultado de CADA vista separadamente.
    /// Singleton de processo: o painel o consulta enquanto o lote roda, no mesmo processo.
    /// </summary>
    public static class RevisaoDoLote
    {
        /// <summary>
        /// Chave do documento ao qual o estado atual pertence.
        /// </summary>
        public static string DocumentoChave { get; private set; } = "";

        public static bool ModoRecalculo { get; set; }
        public static string PedidoRevisao { get; set; }

        /// <summary>
        /// Cancelamento/progresso fornecidos de fora do BackEnd.
        /// </summary>
        public static Func<bool> CancelamentoExterno { get; set; }
        public static Action<double, string> ProgressoExterno { get; set; }
        public static Func<System.DateTime?> HoraDoCancelamentoExterno { get; set; }

        private static int _versao;

        /// <summary>
        /// Aumenta a cada alteracao, para o painel se reconstruir.
        /// </summary>
        public static int Versao { get { lock (_lock) return _versao; } }

        private static readonly object _lock = new object();
        private static readonly Dictionary<long, ResultadoRevisaoVista> _porVista = new Dictionary<long, ResultadoRevisaoVista>();
        // O dicionario nao guarda ordem; a aba mostra as vistas na ordem em que o lote passou.
        private static readonly List<long> _ordem = new List<long>();

        // Avisos do sistema de fluxo por vista, guardados A PARTE: RegistrarConflitos refaz a
        // lista do motor e anexa estes por cima.
        private static readonly Dictionary<long, List<ConflitoResidualVista>> _avisosFluxo = new Dictionary<long, List<ConflitoResidualVista>>();

        // Junctions do sistema de fluxo por vista (uniao das declaradas pelos motores).
        private static readonly Dictionary<long, List<JuncaoFluxo>> _juncoesFluxo = new Dictionary<long, List<JuncaoFluxo>>();

        // Motores que gravaram setas em cada vista.
        private static readonly Dictionary<long, HashSet<string>> _motoresSeta = new Dictionary<long, HashSet<string>>();

        // Junctions declaradas por cada motor, por vista.
        private static readonly Dictionary<long, Dictionary<string, List<JuncaoFluxo>>> _juncoesPorMotor = new Dictionary<long, Dictionary<string, List<JuncaoFluxo>>>();

        // Avisos de fluxo declarados por cada motor, por vista.
        private static readonly Dictionary<long, Dictionary<string, List<ConflitoResidualVista>>> _avisosPorMotor = new Dictionary<long, Dictionary<string, List<ConflitoResidualVista>>>();

        public static string ChaveDoDocumento(Document doc)
        {
            if (doc == null) return "";
            try { return doc.PathName + "|" + doc.Title; }
            catch { return ""; }
        }

        /// <summary>
        /// Inicia UM lote de revisao com estado LIMPO (exceto em modo de recalculo).
        /// Versao aumenta para o painel se reconstruir.
        /// </summary>
        public static void IniciarLote(Document doc)
        {
            // In recalculation mode the previous batch state is kept so re-run views merge with
            // it; the document key and PedidoRevisao are left untouched too.
            if (ModoRecalculo) return;
            lock (_lock)
            {
                _porVista.Clear();
                _ordem.Clear();
                _avisosFluxo.Clear();
                _juncoesFluxo.Clear();
                _motoresSeta.Clear();
                _juncoesPorMotor.Clear();
                _avisosPorMotor.Clear();
                // The key comes from path and title; an unsaved document has an empty path, so
                // only the title separates it.
                DocumentoChave = ChaveDoDocumento(doc);
                PedidoRevisao = null;
                _versao++;
            }
        }

        /// <summary>
        /// Unlike IniciarLote, this clears even in recalculation mode and keeps DocumentoChave.
        /// </summary>
        public static void Limpar()
        {
            lock (_lock)
            {
                _porVista.Clear();
                _ordem.Clear();
                _avisosFluxo.Clear();
                _juncoesFluxo.Clear();
                _motoresSeta.Clear();
                _juncoesPorMotor.Clear();
                _avisosPorMotor.Clear();
                PedidoRevisao = null;
                _versao++;
            }
        }

        /// <summary>
        /// Classifica o tipo da vista para a aba do painel; e o tipo da vista no Revit que dita a aba.
        /// </summary>
        public static string TipoDaVista(View v)
        {
            if (v == null) return "Outra";
            try
            {
                switch (v.ViewType)
                {
                    case ViewType.FloorPlan:
                    case ViewType.AreaPlan:
                    case ViewType.EngineeringPlan:
                        return "Planta";
                    case ViewType.CeilingPlan:
                        return "Forro";
                    case ViewType.Section:
                        return "Corte";
                    case ViewType.Elevation:
                        return "Elevação";
                    case ViewType.ThreeD:
                        return "3D";
                    case ViewType.Detail:
                        return "Detalhe";
                }
            }
            catch { }
            return "Outra";
        }

        /// <summary>
        /// Caller must hold _lock; the first sighting of a view also fixes its position in the
        /// display order.
        /// </summary>
        private static ResultadoRevisaoVista _Garantir(long viewId)
        {
            ResultadoRevisaoVista r;
            if (!_porVista.TryGetValue(viewId, out r))
            {
                r = new ResultadoRevisaoVista { ViewId = viewId };
                _porVista[viewId] = r;
                _ordem.Add(viewId);
            }
            return r;
        }

        /// <summary>
        /// Falha/Destravada/Conflito suplantam status de peso igual ou menor; um re-registro ok
        /// nunca apaga o status ja registrado.
        /// </summary>
        private static int _Peso(StatusRevisaoVista s)
        {
            switch (s)
            {
                case StatusRevisaoVista.Falha: return 3;
                case StatusRevisaoVista.Destravada: return 2;
                case StatusRevisaoVista.Conflito: return 1;
                default: return 0;
            }
        }

        public static void RegistrarVista(View vista, StatusRevisaoVista status,
                                          string motivo, double segundos)
        {
            if (vista == null) return;
            long vid;
            try
            {
                // A view whose id cannot be read is ignored, since nothing can be keyed without
                // it.
                vid = ElementIdCompat.ValorId(vista.Id);
            }
            catch { return; }

            string nome;
            try
            {
                nome = vista.Name ?? "";
            }
            catch { nome = ""; }

            string tipo = TipoDaVista(vista);
            int escala = 0;
            try { escala = vista.Scale; } catch { }

            lock (_lock)
            {
                ResultadoRevisaoVista r = _Garantir(vid);
                r.Nome = nome;
                r.Tipo = tipo;
                // The first known positive scale is kept; later registrations do not change it,
                // only RegistrarConflitos does.
                if (escala > 0 && r.Escala <= 0) r.Escala = escala;
                // Soma por passada para vistas re-rodadas.
                if (segundos > 0) r.SegundosNoLote += segundos;
                // Ok never overwrites, so a view that already failed stays Falha after a clean
                // re-run; a heavier or equal status replaces status and reason, e.g. Destravada
                // (2) over Conflito (1), but Conflito (1) leaves Falha (3) as it is.
                if (_Peso(status) >= _Peso(r.Status) && status != StatusRevisaoVista.Ok)
                {
                    r.Status = status;
                    r.Motivo = motivo ?? "";
                }
                _versao++;
            }
        }

        /// <summary>
        /// Registra os conflitos residuais de uma vista depois de recalculada e re-deriva o
        /// Status a partir deles. Os avisos de fluxo ja registrados para a vista sao anexados.
        /// </summary>
        public static void RegistrarConflitos(long viewId,
                                              IList<ConflitoResidualVista> conflitos,
                                              int tagsLancadas,
                                              double areaTagsMm2,
                                              double areaVistaMm2,
                                              int escala,
                                              double calcMs,
                                              bool temRetrato)
        {
            lock (_lock)
            {
                ResultadoRevisaoVista r = _Garantir(viewId);
                // A base e o motor (COPIAS, sem o que e aviso de fluxo); o fluxo entra por cima.
                r.Conflitos = conflitos == null
                    ? new List<ConflitoResidualVista>()
                    : conflitos.Where(c => c != null && !c.Aviso).Select(c => c.Copia()).ToList();
                // Flow warnings are appended after the engine list is rebuilt, so a later
                // RegistrarConflitos never loses warnings already declared for the view; copies
                // keep the stored lists independent of the result.
                if (_avisosFluxo.TryGetValue(viewId, out List<ConflitoResidualVista> avisos)) r.Conflitos.AddRange(avisos.Select(c => c.Copia()));
                // Negative counts and areas, and non-positive view area, scale or time, mean
                // "unknown" and keep the stored value.
                if (tagsLancadas >= 0) r.TagsLancadas = tagsLancadas;
                if (areaTagsMm2 >= 0) r.AreaTagsMm2 = areaTagsMm2;
                if (areaVistaMm2 > 0) r.AreaVistaMm2 = areaVistaMm2;
                if (escala > 0) r.Escala = escala;
                if (calcMs > 0) r.CalcMs = calcMs;
                r.TemRetrato = temRetrato;
                // Counts each conflict registration, so a reader can tell the list was rebuilt
                // even when its content matches.
                r.VersaoConflitos++;
                _AplicarStatusConflitos(r);
                _versao++;
            }
        }

        // Conflito real, aviso de fluxo ou aviso por tubo neutro: so choque real e fluxo
        // mudam o status para "Conflito"; neutro so entra na mensagem.
        private static void _AplicarStatusConflitos(ResultadoRevisaoVista r)
        {
            // Falha and Destravada are never re-derived from conflicts, so registering conflicts
            // or warnings cannot downgrade them to Ok.
            if (r.Status != StatusRevisaoVista.Ok && r.Status != StatusRevisaoVista.Conflito) return;
            int real = r.Conflitos.Count(c => !c.Aviso);
            int fluxo = r.Conflitos.Count(c => c.Aviso && !c.Neutro);
            int neutro = r.Conflitos.Count(c => c.Aviso && c.Neutro);
            // Neutral warnings count only toward the message; with 0 real, 0 flow and 2 neutral
            // the status is Ok and the reason reads "2 tubos com sentido indeterminado".
            r.Status = real + fluxo > 0 ? StatusRevisaoVista.Conflito : StatusRevisaoVista.Ok;
            var partes = new List<string>();
            if (real > 0) partes.Add(real == 1 ? "1 tag com conflito" : real + " tags com conflito");
            if (fluxo > 0) partes.Add(fluxo == 1 ? "1 seta de fluxo inconsistente" : fluxo + " setas de fluxo inconsistentes");
            if (neutro > 0) partes.Add(neutro == 1 ? "1 tubo com sentido indeterminado" : neutro + " tubos com sentido indeterminado");
            // An empty list gives an empty reason, which clears any earlier Conflito text when the
            // view returns to Ok.
            r.Motivo = string.Join("\n", partes);
        }

        /// <summary>
        /// Avisos do sistema de fluxo de UMA vista. Substitui os avisos de todos os motores e
        /// re-deriva a lista de conflitos da vista (motor + fluxo) e o Status.
        /// </summary>
        public static void RegistrarAvisosFluxo(long viewId, IList<ConflitoResidualVista> avisos)
        {
            lock (_lock)
            {
                var lista = avisos == null ? new List<ConflitoResidualVista>() : avisos.Where(c => c != null).Select(c => { var x = c.Copia(); x.Aviso = true; return x; }).ToList();
                // Nothing to store and nothing stored before: return without touching the view, so
                // Versao does not change.
                if (lista.Count == 0 && !_avisosFluxo.ContainsKey(viewId)) return;
                // The whole-view call replaces every engine's warnings, so per-engine entries are
                // dropped; a later per-engine call starts a new union from that engine alone.
                _avisosPorMotor.Remove(viewId);
                _PorAvisosNaVista(viewId, lista);
            }
        }

        /// <summary>
        /// Variante POR MOTOR: cada disciplina declara os seus avisos, e a vista mostra a UNIAO.
        /// </summary>
        public static void RegistrarAvisosFluxo(long viewId, string motor, IList<ConflitoResidualVista> avisos)
        {
            lock (_lock)
            {
                var lista = avisos == null ? new List<ConflitoResidualVista>() : avisos.Where(c => c != null).Select(c => { var x = c.Copia(); x.Aviso = true; return x; }).ToList();
                Dictionary<string, List<ConflitoResidualVista>> da;
                if (!_avisosPorMotor.TryGetValue(viewId, out da))
                {
                    // An empty first declaration for a view with no stored warnings is a no-op,
                    // the same rule as the whole-view variant.
                    if (lista.Count == 0 && !_avisosFluxo.ContainsKey(viewId)) return;
                    _avisosPorMotor[viewId] = da = new Dictionary<string, List<ConflitoResidualVista>>(StringComparer.Ordinal);
                }
                // Each engine replaces only its own list; a null engine name shares the "" slot.
                da[motor ?? ""] = lista;
                // The union keeps the first warning seen per AlvoA, so a second engine reporting
                // the same target adds nothing to the count.
                _PorAvisosNaVista(viewId, UniaoAvisos(da.Values));
            }
        }

        // Chamado SOB _lock: troca os avisos de fluxo da vista e re-deriva o Status.
        private static void _PorAvisosNaVista(long viewId, List<ConflitoResidualVista> lista)
        {
            _avisosFluxo[viewId] = lista;
            ResultadoRevisaoVista r = _Garantir(viewId);
            // Only warnings are removed here; engine conflicts stay, and the new flow list is
            // added as copies so _avisosFluxo and the result never share instances.
            r.Conflitos = (r.Conflitos ?? new List<ConflitoResidualVista>()).Where(c => !c.Aviso).ToList();
            r.Conflitos.AddRange(lista.Select(c => c.Copia()));
            _AplicarStatusConflitos(r);
            _versao++;
        }

        // Uniao dos avisos, sem repetir o mesmo AlvoA.
        internal static List<ConflitoResidualVista> UniaoAvisos(IEnumerable<List<ConflitoResidualVista>> listas)
        {
            var uniao = new List<ConflitoResidualVista>();
            var vistos = new HashSet<long>();
            if (listas != null)
            {
                foreach (List<ConflitoResidualVista> l in listas)
                {
                    if (l == null) continue;
                    foreach (ConflitoResidualVista c in l)
                        if (c != null && vistos.Add(c.AlvoA)) uniao.Add(c);
                }
            }
            return uniao;
        }

        // Uniao das junctions por chave de Juncao, juntando os tubos sem repetir.
        internal static List<JuncaoFluxo> UniaoJuncoes(IEnumerable<List<JuncaoFluxo>> listas)
        {
            var uniao = new List<JuncaoFluxo>();
            var porJuncao = new Dictionary<long, JuncaoFluxo>();
            if (listas != null)
            {
                foreach (List<JuncaoFluxo> l in listas)
                {
                    if (l == null) continue;
                    foreach (JuncaoFluxo j in l)
                    {
                        if (j == null) continue;
                        JuncaoFluxo existente;
                        if (!porJuncao.TryGetValue(j.Juncao, out existente))
                        {
                            // A new entry is built instead of storing the input, so merging tubes
                            // later never changes the caller's JuncaoFluxo; e.g. tubes {5,5,7}
                            // become {5,7}.
                            existente = new JuncaoFluxo { Juncao = j.Juncao, Tubos = (j.Tubos ?? new long[0]).Distinct().ToArray() };
                            porJuncao[j.Juncao] = existente;
                            uniao.Add(existente);
                        }
                        else
                        {
                            // Same junction from another engine: tubes are merged without repeats,
                            // e.g. {5,7} and {7,9} give {5,7,9}.
                            existente.Tubos = (existente.Tubos ?? new long[0]).Concat(j.Tubos ?? new long[0]).Distinct().ToArray();
                        }
                    }
                }
            }
            return uniao;
        }

        /// <summary>
        /// Inicio do ciclo de fluxo desta vista: derruba junctions, marcas de seta e os avisos
        /// ANTIGOS da revisao, re-derivando o Status da vista quando havia avisos.
        /// </summary>
        public static void IniciarFluxoDaVista(long viewId)
        {
            lock (_lock)
            {
                _juncoesPorMotor.Remove(viewId);
                _juncoesFluxo.Remove(viewId);
                _motoresSeta.Remove(viewId);
                _avisosPorMotor.Remove(viewId);
                // With no stored warnings there is nothing to strip from the result, so the status
                // is left alone and Versao is not raised.
                if (!_avisosFluxo.Remove(viewId)) return;
                ResultadoRevisaoVista r;
                if (_porVista.TryGetValue(viewId, out r) && r.Conflitos != null
                    && r.Conflitos.Any(c => c.Aviso))
                {
                    r.Conflitos = r.Conflitos.Where(c => !c.Aviso).ToList();
                    _AplicarStatusConflitos(r);
                }
                // Versao rises even when the result held no warnings, since the flow list itself
                // was removed.
                _versao++;
            }
        }

        /// <summary>
        /// Junctions INTEIRAS do sistema de fluxo de uma vista, substituindo as declaradas por
        /// motor. Chamado MESMO com lista vazia — 'esta vista nao tem junction' e informacao.
        /// </summary>
        public static void RegistrarJuncoesFluxo(long viewId, IList<JuncaoFluxo> juncoes, IEnumerable<string> motoresComSeta)
        {
            lock (_lock)
            {
                _juncoesPorMotor.Remove(viewId);
                // An empty list is still stored, so JuncoesFluxo returns an empty list instead of
                // null for this view.
                _juncoesFluxo[viewId] = juncoes == null
                    ? new List<JuncaoFluxo>() : juncoes.Where(j => j != null).ToList();
                // Engines with arrows are replaced here, whereas the per-engine variant only adds
                // to the set.
                _motoresSeta[viewId] = new HashSet<string>(motoresComSeta ?? new string[0], StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Variante POR MOTOR: cada disciplina declara as suas junctions e as da vista saem
        /// pela UNIAO delas, por chave.
        /// </summary>
        public static void RegistrarJuncoesFluxo(long viewId, string motor, IList<JuncaoFluxo> juncoes, IEnumerable<string> motoresComSeta)
        {
            lock (_lock)
            {
                Dictionary<string, List<JuncaoFluxo>> da;
                if (!_juncoesPorMotor.TryGetValue(viewId, out da))
                    _juncoesPorMotor[viewId] = da = new Dictionary<string, List<JuncaoFluxo>>(StringComparer.Ordinal);
                da[motor ?? ""] = juncoes == null
                    ? new List<JuncaoFluxo>() : juncoes.Where(j => j != null).ToList();
                // The view's junctions are rebuilt from all engines each time, so one engine
                // re-declaring does not drop the others.
                _juncoesFluxo[viewId] = UniaoJuncoes(da.Values);
                HashSet<string> marca;
                if (!_motoresSeta.TryGetValue(viewId, out marca))
                    _motoresSeta[viewId] = marca = new HashSet<string>(StringComparer.Ordinal);
                foreach (string m in motoresComSeta ?? new string[0]) if (m != null) marca.Add(m);
            }
        }

        /// <summary>
        /// Junctions do sistema de fluxo desta vista (copia da lista) e os motores que gravaram
        /// setas nela. null = vista nunca relatada.
        /// </summary>
        public static List<JuncaoFluxo> JuncoesFluxo(long viewId, out HashSet<string> motoresComSeta)
        {
            lock (_lock)
            {
                motoresComSeta = null;
                List<JuncaoFluxo> juncoes;
                if (!_juncoesFluxo.TryGetValue(viewId, out juncoes)) return null;
                HashSet<string> marca;
                // The set is returned as is, not copied, so the caller sees later additions to it.
                if (_motoresSeta.TryGetValue(viewId, out marca)) motoresComSeta = marca;
                // ToList returns a new list, but the JuncaoFluxo items inside are the stored ones.
                return juncoes.ToList();
            }
        }

        /// <summary>
        /// Total de avisos de fluxo no lote. Soma as listas por VISTA.
        /// </summary>
        public static int AvisosFluxo { get { lock (_lock) return _avisosFluxo.Values.Sum(l => l.Count); } }

        /// <summary>
        /// Completa o nome/tipo de uma vista ja registrada, quando ainda faltam.
        /// </summary>
        public static void CompletarNome(long viewId, string nome, string tipo)
        {
            lock (_lock)
            {
                ResultadoRevisaoVista r;
                if (!_porVista.TryGetValue(viewId, out r)) return;
                if (string.IsNullOrEmpty(r.Nome)) r.Nome = nome ?? "";
                // "Outra" is the fallback from TipoDaVista, so it is treated as missing and may be
                // replaced.
                if (string.IsNullOrEmpty(r.Tipo) || r.Tipo == "Outra") r.Tipo = tipo ?? "Outra";
                _versao++;
            }
        }

        /// <summary>
        /// Marca uma vista como aprovada pelo colaborador no painel. Pura checagem visual,
        /// nao executa L&R.
        /// </summary>
        public static void MarcarAprovada(long viewId, bool aprovada)
        {
            lock (_lock)
            {
                ResultadoRevisaoVista r;
                if (_porVista.TryGetValue(viewId, out r))
                {
                    r.Aprovada = aprovada;
                    _versao++;
                }
            }
        }

        /// <summary>
        /// Repoe a vista ao que era antes: 'antes' NULL = a vista nunca tinha sido revisada na
        /// rodada e sai da lista; do contrario volta uma copia do resultado anterior.
        /// </summary>
        public static void Repor(long viewId, ResultadoRevisaoVista antes)
        {
            lock (_lock)
            {
                if (antes == null)
                {
                    // The order list is touched only when the view existed, so order and
                    // dictionary stay in step.
                    if (_porVista.Remove(viewId)) _ordem.Remove(viewId);
                }
                else
                {
                    // A view put back keeps its old position if present, or goes to the end if it
                    // had been removed.
                    if (!_porVista.ContainsKey(viewId)) _ordem.Add(viewId);
                    var c = antes.Copia();
                    // The id is forced to the key so a snapshot taken from another view cannot end
                    // up under a mismatched id.
                    c.ViewId = viewId;
                    _porVista[viewId] = c;
                }
                _versao++;
            }
        }

        /// <summary>
        /// Marca uma vista como recalculada. Nao altera o Status.
        /// </summary>
        public static void MarcarRecalculada(long viewId)
        {
            lock (_lock)
            {
                ResultadoRevisaoVista r;
                if (_porVista.TryGetValue(viewId, out r))
                {
                    r.Recalculada = true;
                    _versao++;
                }
            }
        }

        /// <summary>
        /// Returns copies in batch order so the panel can read them while the batch keeps writing.
        /// </summary>
        public static List<ResultadoRevisaoVista> Vistas()
        {
            lock (_lock)
            {
                var lista = new List<ResultadoRevisaoVista>(_ordem.Count);
                foreach (long vid in _ordem)
                {
                    ResultadoRevisaoVista r;
                    if (_porVista.TryGetValue(vid, out r)) lista.Add(r.Copia());
                }
                return lista;
            }
        }

        public static ResultadoRevisaoVista Obter(long viewId)
        {
            lock (_lock)
            {
                ResultadoRevisaoVista r;
                return _porVista.TryGetValue(viewId, out r) ? r.Copia() : null;
            }
        }

        public static int Total { get { lock (_lock) return _porVista.Count; } }
        public static int ComErro { get { lock (_lock) return _porVista.Values.Count(r => r.ComErro); } }
        public static int SemErro { get { lock (_lock) return _porVista.Values.Count(r => !r.ComErro); } }

        public static string Resumo()
        {
            lock (_lock)
            {
                int ok = _porVista.Values.Count(r => r.Status == StatusRevisaoVista.Ok);
                int conf = _porVista.Values.Count(r => r.Status == StatusRevisaoVista.Conflito);
                int dest = _porVista.Values.Count(r => r.Status == StatusRevisaoVista.Destravada);
                int falha = _porVista.Values.Count(r => r.Status == StatusRevisaoVista.Falha);
                int choques = _porVista.Values.Sum(r => r.Conflitos == null ? 0 : r.Conflitos.Count);
                int comRetrato = _porVista.Values.Count(r => r.TemRetrato);
                // Counts stored flow warnings, including neutral ones, and these are also inside
                // the conflict total above.
                int avisos = _avisosFluxo.Values.Sum(l => l.Count);
                return string.Format(
                    "[REVISAO] {0} vista(s): ok {1}, conflito {2} ({3} choque(s){4}), destravada {5}, falha {6}, com retrato {7}",
                    _porVista.Count, ok, conf, choques,
                    avisos > 0 ? ", dos quais " + avisos + " aviso(s) de seta de fluxo inconsistente" : "",
                    dest, falha, comRetrato);
            }
        }
    }
}
