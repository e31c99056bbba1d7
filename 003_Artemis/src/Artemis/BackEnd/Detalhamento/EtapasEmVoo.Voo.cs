using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// O voo em si: cada vista guarda as etapas feitas e as pendentes (a continuacao que grava, por
    /// motor). O calculo lancado roda fora da linha do Revit (Lancar); o que ele precisa ler do
    /// documento vai para a fila de leituras, que a linha do Revit atende enquanto espera
    /// (EsperarAtendendo). A cadeia da vista enfileira os calculos tardios de outros motores.
    /// </summary>
    public static partial class EtapasEmVoo
    {
        private static readonly object _lk = new object();
        private static readonly Dictionary<long, HashSet<string>> _feitas = new Dictionary<long, HashSet<string>>();
        private static readonly HashSet<long> _visitadas = new HashSet<long>();
        private static readonly Dictionary<long, Dictionary<string, Func<Result>>> _pendentes = new Dictionary<long, Dictionary<string, Func<Result>>>();
        private static readonly Dictionary<long, Task> _cadeias = new Dictionary<long, Task>();
        private static readonly Dictionary<long, List<string>> _tardios = new Dictionary<long, List<string>>();
        private static readonly Queue<Action> _leituras = new Queue<Action>();
        private static Task _ultimaLancada;
        private static long _gravando = long.MinValue;
        private static int _lote = int.MinValue;

        /// <summary>O motor que a etapa corrente deixa adiar (null: nenhum).</summary>
        public static string PodeAdiar { get; set; }

        /// <summary>O lote fechou: calculos ainda em vaga param.</summary>
        public static bool LoteEncerrado { get; set; }

        /// <summary>O tubo le o documento uma vez e grava depois (so no voo).</summary>
        public static bool LerUmaVezTubo => Ligado && CfgLeitura.LerBoolCfg("etapas_em_voo_ler_uma_vez_tubo", true);

        public static bool PodeAdiarAgora(string motor) => Ligado && !ForaDoRevit && string.Equals(PodeAdiar, motor, StringComparison.Ordinal);

        public static bool Rodar(long vid, string etapa)
        {
            lock (_lk) { _NoLote(); return !_feitas.TryGetValue(vid, out HashSet<string> f) || !f.Contains(etapa); }
        }

        public static void Feita(long vid, string etapa)
        {
            lock (_lk)
            {
                _NoLote();
                if (!_feitas.TryGetValue(vid, out HashSet<string> f)) _feitas[vid] = f = new HashSet<string>(StringComparer.Ordinal);
                f.Add(etapa);
            }
        }

        /// <summary>A vista ja foi visitada neste lote (a primeira consulta a marca).</summary>
        public static bool Visitada(long vid)
        {
            lock (_lk) { _NoLote(); return !_visitadas.Add(vid); }
        }

        public static bool TemPendente(long vid)
        {
            lock (_lk) { _NoLote(); return _pendentes.TryGetValue(vid, out var p) && p.Count > 0; }
        }

        /// <summary>A etapa parou no meio (ficou pendente): ainda nao terminou nesta vista.</summary>
        public static bool Parou(long vid) => TemPendente(vid);

        private static void _Guardar(long vid, string motor, Func<Result> f)
        {
            lock (_lk)
            {
                _NoLote();
                if (!_pendentes.TryGetValue(vid, out var p)) _pendentes[vid] = p = new Dictionary<string, Func<Result>>(StringComparer.Ordinal);
                p[motor] = f;
            }
            Log("vista " + vid + ": " + motor + " pendente");
        }

        /// <summary>A continuacao guardada do motor nesta vista, ou null.</summary>
        public static Func<Result> Retirar(long vid, string motor)
        {
            lock (_lk)
            {
                if (!_pendentes.TryGetValue(vid, out var p) || !p.TryGetValue(motor, out Func<Result> f)) return null;
                p.Remove(motor);
                return (Func<Result>)(() => { _gravando = vid; try { return f(); } finally { _gravando = long.MinValue; } });
            }
        }

        /// <summary>O calculo ja voa: quando a vista voltar, espera-o (aguardar) e grava (retomar).</summary>
        public static void AdiarDividido(long vid, string motor, Action aguardar, Func<Result> retomar)
        {
            _Guardar(vid, motor, () => { aguardar(); return retomar(); });
        }

        /// <summary>Com calculo desta vista em voo, o resto do motor espera a volta; true se adiou.</summary>
        public static bool AdiarSemCalculo(long vid, string motor, Func<Result> continuar, Func<Result> agora)
        {
            if (!PodeAdiarAgora(motor) || !TemPendente(vid)) return false;
            _Guardar(vid, motor, continuar);
            agora();
            return true;
        }

        /// <summary>Sem calculo em voo: o calculo e a gravacao ficam guardados para quando a vista voltar; true se adiou.</summary>
        public static bool AdiarSemCalculo(long vid, string motor, Action calculo, Func<Result> gravar)
        {
            if (!PodeAdiarAgora(motor)) return false;
            AdiarDividido(vid, motor, calculo, gravar);
            return true;
        }

        /// <summary>Lote continuo: a gravacao fica para quando a vista abrir; false se nao pode guardar.</summary>
        public static bool GuardarParaGravar(long vid, string motor, Func<Result> gravar)
        {
            if (!Ligado || !Continuo || GravandoAgora(vid)) return false;
            _Guardar(vid, motor, gravar);
            return true;
        }

        public static bool GravandoAgora(long vid) => _gravando == vid;

        public static Result ResultadoComVoo(ProgressoMotorTags prog)
        {
            return Result.Succeeded;
        }

        public static Task Lancar(Action calculo, Task depois = null)
        {
            Action a = () => { _foraDoRevit = true; try { calculo(); } finally { _foraDoRevit = false; } };
            return depois == null ? Task.Run(a) : depois.ContinueWith(_ => a(), TaskScheduler.Default);
        }

        public static Task<T> Lancar<T>(Func<T> calculo, Task depois = null)
        {
            Func<T> f = () => { _foraDoRevit = true; try { return calculo(); } finally { _foraDoRevit = false; } };
            return depois == null ? Task.Run(f) : depois.ContinueWith(_ => f(), TaskScheduler.Default);
        }

        /// <summary>
        /// Leitura do documento pedida por um calculo em voo: roda na linha do Revit (na fila que
        /// EsperarAtendendo atende); o padrao volta se ninguem atender em 30 s.
        /// </summary>
        public static T LerNoRevit<T>(Func<T> ler, T padrao)
        {
            if (!ForaDoRevit) return ler();
            T r = padrao;
            using (var feito = new ManualResetEventSlim(false))
            {
                lock (_leituras) _leituras.Enqueue(() => { try { r = ler(); } catch { } finally { feito.Set(); } });
                return feito.Wait(30000) ? r : padrao;
            }
        }

        private static void _AtenderLeituras()
        {
            while (true)
            {
                Action a;
                lock (_leituras) { if (_leituras.Count == 0) return; a = _leituras.Dequeue(); }
                a();
            }
        }

        public static void UsarComoUltimaLancada(Task t) { _ultimaLancada = t; }

        public static void EsquecerUltimaLancada() { _ultimaLancada = null; }

        /// <summary>Enfileira na cadeia da vista um calculo tardio do motor, depois do ultimo lancado.</summary>
        public static void EncadearNaCadeia(long vid, string motor, Action calculo)
        {
            lock (_lk)
            {
                Task antes = _cadeias.TryGetValue(vid, out Task c) ? c : null;
                if (_ultimaLancada != null) antes = antes == null ? _ultimaLancada : Task.WhenAll(antes, _ultimaLancada);
                _cadeias[vid] = Lancar(calculo, antes);
                if (!_tardios.TryGetValue(vid, out List<string> l)) _tardios[vid] = l = new List<string>();
                if (!l.Contains(motor)) l.Add(motor);
            }
        }

        /// <summary>A cadeia de calculos tardios da vista (null sem cadeia) e os motores dela.</summary>
        public static Task CadeiaDaVista(long vid, out HashSet<string> tardios)
        {
            lock (_lk)
            {
                tardios = _tardios.TryGetValue(vid, out List<string> l) ? new HashSet<string>(l, StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
                return _cadeias.TryGetValue(vid, out Task c) ? c : null;
            }
        }

        /// <summary>Como CadeiaDaVista, para quem divide o calculo em duas partes em volta da cadeia (chave etapas_em_voo_d466).</summary>
        public static Task CadeiaDaVistaD466(long vid, out HashSet<string> tardios)
        {
            Task c = CadeiaDaVista(vid, out tardios);
            return CfgLeitura.LerBoolCfg("etapas_em_voo_d466", true) ? c : null;
        }

        public static bool NaCadeia(HashSet<string> tardios, string motor) => tardios != null && tardios.Contains(motor);

        /// <summary>Lote novo (LoteId mudou): as vistas, pendencias e cadeias do anterior saem. Chamar com _lk.</summary>
        private static void _NoLote()
        {
            if (_lote == LoteId) return;
            _lote = LoteId;
            _feitas.Clear(); _visitadas.Clear(); _pendentes.Clear(); _cadeias.Clear(); _tardios.Clear();
        }
    }
}
