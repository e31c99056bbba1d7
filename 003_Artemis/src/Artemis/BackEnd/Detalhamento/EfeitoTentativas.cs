using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Efeito Tentativas: mostra na vista as posicoes que os motores de tag testam. Cada quadro
    /// lanca, numa transacao desfeita, uma tag em cada item na posicao do quadro, atualiza a tela
    /// e apaga as tags. Tres formas: o RANKING no fim do motor (Mostrar), o PULSO durante a busca
    /// (Pulso, a cada INTERVALO_MS, so na thread do Revit e fora das secoes paralelas) e o
    /// CONCORRENTE (a negociacao roda numa tarefa enquanto a vista pisca). O pulso da VISTA pisca
    /// as previas (PreviaDoEfeito) e as fontes registradas ate a etapa do tipo acabar.
    /// </summary>
    public static class EfeitoTentativas
    {
        public const string CHAVE = "efeito_tentativas";
        public const bool PADRAO = false;
        public const int PassoRank = 6;
        public const int QuadrosNoTeto = 12;
        public const int INTERVALO_MS = 150;
        public const int QUADROS_ENTRE_ETAPAS = 3;

        public static bool Ativo => CfgLeitura.LerBoolCfg(CHAVE, PADRAO);
        public static bool Ligado => Ativo;

        private static readonly object _lk = new object();
        private static readonly Stopwatch _relogio = Stopwatch.StartNew();
        private static long _ultimoQuadro = -INTERVALO_MS;
        private static int _threadRevit = -1;
        private static int _secaoParalela;
        private static bool _noQuadro;
        private static PulsoEfeito _pulsoMotor, _pulsoVista;
        private static readonly Dictionary<string, IList<ItemTentativa>> _previas = new Dictionary<string, IList<ItemTentativa>>();
        private static readonly Dictionary<string, Func<IList<ItemTentativa>>> _fontes = new Dictionary<string, Func<IList<ItemTentativa>>>();
        private static readonly List<string> _etapasMarcadas = new List<string>();
        private static int _quadrosDaVista;
        private static string _etapa = "";

        /// <summary>As etapas da vista: o plano do progresso; sem plano, as ja marcadas.</summary>
        public static IList<string> EtapasDaVista
        {
            get
            {
                IList<string> plano = ProgressoEtapasVista.Plano;
                return plano.Count > 0 ? plano : _etapasMarcadas.ToList();
            }
        }

        public static bool PodeMostrar(UIDocument uidoc, View vista, out string motivo)
        {
            motivo = null;
            if (!Ativo) motivo = CHAVE + " ausente ou false (padrao desligado; ligar: " + CHAVE + "=true)";
            else if (uidoc == null || vista == null) motivo = "sem vista";
            else if (vista.IsTemplate) motivo = "a vista e um modelo de vista";
            else if (uidoc.ActiveView == null || uidoc.ActiveView.Id != vista.Id) motivo = "a vista nao e a ativa (o efeito so aparece na vista da tela)";
            return motivo == null;
        }

        public static void LogPulado(string tipo, View vista, string motivo)
        {
            string nome = "?"; try { nome = vista.Name; } catch { }
            BatchLog.Log("  [EFEITO] " + tipo + " '" + nome + "': sem efeito - " + motivo);
        }

        /// <summary>O RANKING: cada tag passa pelas posicoes de PlanoTentativas.RanksUsados e termina na final.</summary>
        public static void Mostrar(UIDocument uidoc, View vista, string tipo, IList<ItemTentativa> itens)
        {
            if (itens == null || itens.Count == 0 || !_NaThreadDoRevit(true)) return;
            var ranks = itens.Select(it => PlanoTentativas.RanksUsados(it.Tamanho, it.IdxFinal, PassoRank, QuadrosNoTeto)).ToList();
            int quadros = ranks.Count == 0 ? 0 : ranks.Max(r => r.Count), mostrados = 0;
            for (int q = 0; q < quadros; q++)
            {
                int qq = q;
                mostrados += _Quadro(uidoc, vista, itens, i => qq < ranks[i].Count ? ranks[i][qq] : -1);
            }
            LogLinha(tipo, vista, string.Format(CultureInfo.InvariantCulture, "{0} tag(s), {1} quadro(s) do ranking", itens.Count, mostrados));
        }

        public static PulsoEfeito AbrirPulso(UIDocument uidoc, View vista, string tipo, Func<IList<ItemTentativa>> fonte)
        {
            string motivo;
            if (fonte == null || !PodeMostrar(uidoc, vista, out motivo)) return null;
            _threadRevit = Thread.CurrentThread.ManagedThreadId;
            var p = new PulsoEfeito { Uidoc = uidoc, Vista = vista, Tipo = tipo, Fonte = fonte };
            lock (_lk) _pulsoMotor = p;
            return p;
        }

        /// <summary>Fecha o pulso do motor; devolve quantos quadros ele mostrou.</summary>
        public static int FecharPulso(PulsoEfeito pulso, View vista)
        {
            if (pulso == null) return 0;
            lock (_lk) if (_pulsoMotor == pulso) _pulsoMotor = null;
            if (pulso.Quadros > 0) LogLinha(pulso.Tipo, vista, pulso.Quadros + " quadro(s) do pulso");
            return pulso.Quadros;
        }

        public static void AbrirPulsoDaVista(UIDocument uidoc)
        {
            View vista = uidoc == null ? null : VistaDoLote.Resolver(uidoc);
            string motivo;
            lock (_lk) _pulsoVista = null;
            if (!PodeMostrar(uidoc, vista, out motivo)) return;
            _threadRevit = Thread.CurrentThread.ManagedThreadId;
            lock (_lk) _pulsoVista = new PulsoEfeito { Uidoc = uidoc, Vista = vista, Tipo = "vista", Fonte = _FonteDaVista };
        }

        /// <summary>Um quadro do pulso aberto (o do motor antes do da vista), no maximo um a cada INTERVALO_MS.</summary>
        public static void Pulso()
        {
            PulsoEfeito p;
            lock (_lk) p = _pulsoMotor ?? _pulsoVista;
            if (p == null || !_NaThreadDoRevit(false) || _relogio.ElapsedMilliseconds - _ultimoQuadro < INTERVALO_MS) return;
            _PassoDoPulso(p);
        }

        /// <summary>Quadros do pulso da vista entre uma etapa e outra, sem esperar o intervalo.</summary>
        public static void QuadrosEntreEtapas(UIDocument uidoc, string etapa)
        {
            PulsoEfeito p;
            lock (_lk) p = _pulsoVista;
            if (p == null || uidoc == null || !_NaThreadDoRevit(false)) return;
            for (int i = 0; i < QUADROS_ENTRE_ETAPAS; i++) _PassoDoPulso(p);
        }

        public static EfeitoConcorrente AbrirConcorrente(UIDocument uidoc, View vista, string tipo)
        {
            string motivo;
            if (!PodeMostrar(uidoc, vista, out motivo)) return null;
            _threadRevit = Thread.CurrentThread.ManagedThreadId;
            return new EfeitoConcorrente { Uidoc = uidoc, Vista = vista, Tipo = tipo };
        }

        /// <summary>Fecha o concorrente; true quando ele chegou a mostrar quadros.</summary>
        public static bool FecharConcorrente(EfeitoConcorrente efeito, View vista)
        {
            if (efeito == null) return false;
            if (efeito.Quadros > 0) LogLinha(efeito.Tipo, vista, efeito.Quadros + " quadro(s) durante a negociacao");
            return efeito.Quadros > 0;
        }

        public static void EntrarSecaoParalela() { Interlocked.Increment(ref _secaoParalela); }
        public static void SairSecaoParalela() { Interlocked.Decrement(ref _secaoParalela); }

        /// <summary>Ha pulso aberto? quadros = os que ele ja mostrou.</summary>
        public static bool EmBuffer(out int quadros)
        {
            PulsoEfeito p;
            lock (_lk) p = _pulsoMotor ?? _pulsoVista;
            quadros = p == null ? 0 : p.Quadros;
            return p != null;
        }

        public static void RegistrarPrevia(string tipo, IList<ItemTentativa> itens)
        {
            if (tipo == null) return;
            lock (_lk) { if (itens == null || itens.Count == 0) _previas.Remove(tipo); else _previas[tipo] = itens; }
        }

        /// <summary>Registra a fonte de itens de um tipo no pulso da vista (as tags finais ids ja
        /// escondidas pelo chamador); false quando o efeito nao pode aparecer na vista.</summary>
        public static bool RegistrarFonteDaVista(UIDocument uidoc, View vista, string tipo, Func<IList<ItemTentativa>> fonte, List<long> ids)
        {
            string motivo;
            if (tipo == null || fonte == null || !PodeMostrar(uidoc, vista, out motivo)) return false;
            lock (_lk) _fontes[tipo] = fonte;
            return true;
        }

        /// <summary>Os itens do tipo que a vista tem (fonte registrada ou previa); null sem nenhum.</summary>
        public static IList<ItemTentativa> LequeDo(string tipo)
        {
            Func<IList<ItemTentativa>> f;
            IList<ItemTentativa> l;
            lock (_lk)
            {
                if (tipo != null && _fontes.TryGetValue(tipo, out f)) return f();
                return tipo != null && _previas.TryGetValue(tipo, out l) ? l : null;
            }
        }

        public static void MarcarEtapa(string etapa)
        {
            _etapa = etapa ?? "";
            lock (_lk) if (etapa != null && !_etapasMarcadas.Contains(etapa)) _etapasMarcadas.Add(etapa);
        }

        /// <summary>A etapa acabou: os tipos do motor dela saem do pulso da vista.</summary>
        public static void EtapaTerminou(string etapa)
        {
            lock (_lk)
                foreach (string tipo in PreviaDoEfeito.TiposDaEtapa(etapa)) { _previas.Remove(tipo); _fontes.Remove(tipo); }
            if (_etapa == etapa) _etapa = "";
        }

        public static string LinhaDaVista()
        {
            lock (_lk)
                return string.Format(CultureInfo.InvariantCulture, "efeito: {0} quadro(s) na vista, {1} etapa(s) marcadas{2}",
                    _quadrosDaVista, _etapasMarcadas.Count, Ativo ? "" : " (desligado)");
        }

        public static void FimDaVista()
        {
            if (Ativo) BatchLog.Log("  [EFEITO] fim da vista | " + LinhaDaVista());
            lock (_lk)
            {
                _pulsoMotor = null; _pulsoVista = null;
                _previas.Clear(); _fontes.Clear(); _etapasMarcadas.Clear();
                _quadrosDaVista = 0; _etapa = "";
            }
        }

        /// <summary>Apaga os avisos das transacoes do efeito (as tags de quadro podem sobrepor outras).</summary>
        public sealed class EngolirAvisosDoEfeito : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor m in fa.GetFailureMessages())
                    if (m.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(m);
                return FailureProcessingResult.Continue;
            }
        }

        private static IList<ItemTentativa> _FonteDaVista()
        {
            var itens = new List<ItemTentativa>();
            List<Func<IList<ItemTentativa>>> fontes;
            lock (_lk) { foreach (var l in _previas.Values) itens.AddRange(l); fontes = _fontes.Values.ToList(); }
            foreach (var f in fontes) { try { IList<ItemTentativa> l = f(); if (l != null) itens.AddRange(l); } catch { } }
            return itens;
        }

        private static void _PassoDoPulso(PulsoEfeito p)
        {
            IList<ItemTentativa> itens;
            try { itens = p.Fonte(); } catch { return; }
            int k = p.Passo++;
            p.Quadros += _Quadro(p.Uidoc, p.Vista, itens, i => itens[i].Tamanho > 0 ? k % itens[i].Tamanho : -1);
        }

        /// <summary>Desenha um quadro: a tag de cada item na posicao rank(i) (negativo = fora do quadro).</summary>
        internal static int _Quadro(UIDocument uidoc, View vista, IList<ItemTentativa> itens, Func<int, int> rank)
        {
            if (_noQuadro || uidoc == null || vista == null || itens == null || itens.Count == 0) return 0;
            _noQuadro = true;
            Document doc = uidoc.Document;
            var criadas = new List<ElementId>();
            Transaction t = doc.IsModifiable ? null : new Transaction(doc, "RaltaTix - efeito tentativas (desfeito)");
            try
            {
                if (t != null)
                {
                    FailureHandlingOptions opc = t.GetFailureHandlingOptions();
                    opc.SetFailuresPreprocessor(new EngolirAvisosDoEfeito());
                    t.SetFailureHandlingOptions(opc);
                    if (t.Start() != TransactionStatus.Started) return 0;
                }
                for (int i = 0; i < itens.Count; i++)
                {
                    ItemTentativa it = itens[i];
                    int r = rank(i);
                    if (it == null || it.Colocar == null || r < 0) continue;
                    try
                    {
                        ColocacaoTentativa c = it.Colocar(r);
                        if (c == null || c.Hospedeiro == null || c.Simbolo == null || c.Cabeca == null) continue;
                        var refH = new Reference(c.Hospedeiro);
                        var tag = IndependentTag.Create(doc, c.Simbolo, vista.Id, refH, c.ComLeader && !c.LeaderNoCreate, c.Orientacao, c.Cabeca);
                        criadas.Add(tag.Id);
                        if (tag.HasLeader && c.FimLeader != null) { tag.LeaderEndCondition = LeaderEndCondition.Free; tag.SetLeaderEnd(refH, c.FimLeader); }
                        if (tag.HasLeader && c.Cotovelo != null) tag.SetLeaderElbow(refH, c.Cotovelo);
                    }
                    catch { }
                }
                if (criadas.Count == 0) return 0;
                doc.Regenerate();
                uidoc.RefreshActiveView();
                _ultimoQuadro = _relogio.ElapsedMilliseconds;
                lock (_lk) _quadrosDaVista++;
                return 1;
            }
            finally
            {
                try { if (criadas.Count > 0) doc.Delete(criadas); } catch { }
                try { if (t != null && t.GetStatus() == TransactionStatus.Started) t.RollBack(); } catch { }
                _noQuadro = false;
            }
        }

        private static bool _NaThreadDoRevit(bool semPulsoAberto)
        {
            if (_secaoParalela > 0) return false;
            return semPulsoAberto || _threadRevit < 0 || Thread.CurrentThread.ManagedThreadId == _threadRevit;
        }

        private static void LogLinha(string tipo, View vista, string texto)
        {
            string nome = "?"; try { nome = vista.Name; } catch { }
            BatchLog.Log("  [EFEITO] " + tipo + " '" + nome + "': " + texto);
        }
    }

    /// <summary>Um pulso aberto: a fonte de itens e quantos quadros ja mostrou.</summary>
    public sealed class PulsoEfeito
    {
        internal UIDocument Uidoc;
        internal View Vista;
        internal string Tipo;
        internal Func<IList<ItemTentativa>> Fonte;
        internal int Passo;
        public int Quadros { get; internal set; }
    }

    /// <summary>O efeito que pisca a vista enquanto a negociacao roda numa tarefa.</summary>
    public sealed class EfeitoConcorrente
    {
        internal UIDocument Uidoc;
        internal View Vista;
        internal string Tipo;
        public int Quadros { get; private set; }

        /// <summary>Roda a acao numa tarefa; nesta thread (a do Revit), pisca os itens ate ela
        /// terminar. A excecao da acao sobe como veio.</summary>
        public void Rodar(Action acao, IList<ItemTentativa> itens)
        {
            if (itens == null || itens.Count == 0) { acao(); return; }
            Task tarefa = Task.Run(acao);
            int k = 0;
            while (!tarefa.Wait(EfeitoTentativas.INTERVALO_MS))
            {
                int kk = k++;
                Quadros += EfeitoTentativas._Quadro(Uidoc, Vista, itens, i => itens[i] != null && itens[i].Tamanho > 0 ? kk % itens[i].Tamanho : -1);
            }
            tarefa.GetAwaiter().GetResult();
        }
    }
}
