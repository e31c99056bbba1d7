/*
 * Times one 3D export run and appends one summary line per run to a log file, doing nothing while
 * data output is off. Iniciar opens a single static session that Medir, Contar and Definir feed,
 * and Encerrar detaches it and writes label, result, total time, phases and counters through
 * Linha. Only one session exists at a time, so calling Iniciar again drops the previous session
 * without writing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Artemis.Exportar.IFCColorido
{
    /* Cronômetro do Export 3D (Ifc/FBX/OBJ/NWC).
       Serve para descobrir onde o Export gasta tempo num projeto grande.

       Só mede e grava quando a saída de dados está ligada (SaidaDeDados.Ligada).

       Onde fica o arquivo:   %APPDATA%\Artemis\exportar_desempenho.log

       Uso:
          CronometroExport.Iniciar("Ifc");
          using(CronometroExport.Medir("Coletar elementos")) { ... }
          CronometroExport.Contar("elementos dos canos", n);
          CronometroExport.Encerrar(true); */
    public static class CronometroExport
    {
        /// <summary>
        /// The session shared by every call; null means nothing is measured, either because data
        /// output was off at Iniciar or because Encerrar already ran.
        /// </summary>
        static _Sessao _atual;

        public static string Caminho
        {
            get { try { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "exportar_desempenho.log"); } catch { return null; } }
        }

        public static void Iniciar(string rotulo)
        {
            try
            {
                // When output is off, the session stays null, so Medir hands out the no-op
                // disposable and Contar and Definir return at once.
                _atual = SaidaDeDados.Ligada ? new _Sessao { Rotulo = rotulo } : null;
            }
            catch { _atual = null; }
        }

        public static IDisposable Medir(string fase)
        {
            _Sessao s = _atual;
            // Callers can always wrap code in using, because a disposable comes back even without
            // a session.
            if(s == null) return _nada;
            return new _Medida(s, fase);
        }

        public static void Contar(string chave, long n)
        {
            _Sessao s = _atual;
            if(s == null) return;
            try { _Somar(s.Numeros, chave, n); } catch {}
        }

        /// <summary>
        /// Unlike Contar, this replaces the counter's value instead of adding to it, keeping the
        /// counter's first position in the output.
        /// </summary>
        public static void Definir(string chave, long n)
        {
            _Sessao s = _atual;
            if(s == null) return;
            try
            {
                for(int i = 0; i < s.Numeros.Count; i++)
                {
                    if(s.Numeros[i].Key == chave) { s.Numeros[i] = new KeyValuePair<string, long>(chave, n); return; }
                }
                s.Numeros.Add(new KeyValuePair<string, long>(chave, n));
            }
            catch {}
        }

        public static bool Ativo { get { return _atual != null; } }

        /* ok vai na linha como sim/nao; fases em ms e contadores seguem o total. */
        public static void Encerrar(bool ok)
        {
            _Sessao s = _atual;
            // The session is cleared before writing, so calls made later are ignored until the
            // next Iniciar.
            _atual = null;
            if(s == null) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("export ").Append(s.Rotulo).Append(" ok=").Append(ok ? "sim" : "nao");
                sb.Append(" total=").Append(s.Total.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)).Append("ms");
                // Phases appear in the order they were first measured; a phase name measured
                // twice, say 120 ms then 30 ms, prints once as 150ms.
                foreach(KeyValuePair<string, long> kv in s.Fases)
                {
                    sb.Append(" ").Append(kv.Key).Append("=").Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append("ms");
                }
                foreach(KeyValuePair<string, long> kv in s.Numeros)
                {
                    sb.Append(" ").Append(kv.Key).Append("=").Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                }
                Linha(sb.ToString());
            }
            catch {}
        }

        /* Linha solta (sem contador). */
        public static void Linha(string texto)
        {
            try
            {
                if(string.IsNullOrEmpty(texto)) return;
                // Output is checked again here, so a loose line is skipped even when no session
                // exists.
                if(!SaidaDeDados.Ligada) return;
                string c = Caminho;
                if(string.IsNullOrEmpty(c)) return;
                string p = Path.GetDirectoryName(c);
                if(!string.IsNullOrEmpty(p)) Directory.CreateDirectory(p);
                FileInfo inf = new FileInfo(c);
                // Once the log grows past 524288 bytes it is deleted and the new line starts a
                // fresh file.
                if(inf.Exists && inf.Length > 524288) File.Delete(c);
                File.AppendAllText(c,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + texto + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }
            catch {}
        }

        /// <summary>
        /// Keys are matched with ordinal, case-sensitive equality, so names differing only in case
        /// become separate entries.
        /// </summary>
        static void _Somar(List<KeyValuePair<string, long>> lista, string chave, long valor)
        {
            for(int i = 0; i < lista.Count; i++)
            {
                if(lista[i].Key == chave)
                {
                    lista[i] = new KeyValuePair<string, long>(chave, lista[i].Value + valor); return;
                }
            }
            lista.Add(new KeyValuePair<string, long>(chave, valor));
        }

        sealed class _Sessao
        {
            public string Rotulo;
            /// <summary>
            /// The stopwatch starts when Iniciar creates the session, so the total spans Iniciar to
            /// Encerrar.
            /// </summary>
            public Stopwatch Total = Stopwatch.StartNew();
            public List<KeyValuePair<string, long>> Fases = new List<KeyValuePair<string, long>>();
            public List<KeyValuePair<string, long>> Numeros = new List<KeyValuePair<string, long>>();
        }

        sealed class _Nada : IDisposable { public void Dispose() {} }
        static readonly _Nada _nada = new _Nada();

        sealed class _Medida : IDisposable
        {
            readonly _Sessao _s;
            readonly string _fase;
            readonly Stopwatch _sw = Stopwatch.StartNew();
            bool _fim;
            public _Medida(_Sessao s, string fase) { _s = s; _fase = fase; }
            public void Dispose()
            {
                // The flag makes a second Dispose a no-op, so one measurement is never added
                // twice.
                if(_fim) return; _fim = true;
                // A measurement disposed after Encerrar still adds to its captured session, but
                // that session's line is already written, so the time is lost.
                try { _Somar(_s.Fases, _fase, _sw.ElapsedMilliseconds); } catch {}
            }
        }
    }
}
