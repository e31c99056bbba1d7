using System;
using System.Globalization;
using System.IO;
using System.Windows.Threading;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>Gates, caps de teste e memory accountant do GLB vivo.</summary>
    internal static class GlbOpcoes
    {
        public static bool? LegadoForcado;
        public static bool? VerificarVivoForcado;
        public static int? LimiteMbForcado;
        public static int? MaxMbTesteForcado;

        public static bool CaminhoLegado
        {
            get { return LegadoForcado ?? _Bool("ARTEMIS_GLB_LEGADO", "legado"); }
        }

        /// <summary>Gate de verificação: ligar via ARTEMIS_GLB_VERIFICAR=1 ou a chave "verificar"
        /// em %AppData%\Artemis\glb_opcoes.txt.</summary>
        public static bool VerificarVivo
        {
            get { return VerificarVivoForcado ?? _Bool("ARTEMIS_GLB_VERIFICAR", "verificar"); }
        }

        /// <summary>Teto de MEMÓRIA da gravação (1,5 GiB por padrão), em MB via
        /// ARTEMIS_GLB_LIMITE_MB ou a chave "limite_mb".</summary>
        public static long LimiteGravacaoBytes
        {
            get
            {
                int mb = LimiteMbForcado ?? _Int("ARTEMIS_GLB_LIMITE_MB", "limite_mb");
                // When the value is absent, zero, negative or unparsable, the limit is 1536 MB,
                // which is 1,610,612,736 bytes.
                return (mb > 0 ? mb : 1536) * 1048576L;
            }
        }

        /// <summary>Teste isolado (set ARTEMIS_GLB_MAX_MB_TESTE):
        /// exporta só os primeiros N MB de mesh — medição de corretude, nunca padrão.</summary>
        public static long MaxBytesTeste
        {
            get
            {
                int mb = MaxMbTesteForcado ?? _Int("ARTEMIS_GLB_MAX_MB_TESTE", "max_mb");
                // 0 means no test limit. For example, 50 becomes 52,428,800 bytes.
                return mb > 0 ? mb * 1048576L : 0;
            }
        }

        /// <summary>Deixa o dispatcher processar o que está pendente até a prioridade Background.</summary>
        public static void Bombear()
        {
            // A synchronous no-op at Background priority returns only after higher-priority queued
            // work has run. It must be called on a thread that has a dispatcher.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        private static bool _Bool(string env, string chaveArquivo)
        {
            string v = _Texto(env, chaveArquivo);
            // Only "1" or "true" in any casing switches a gate on; anything else, including
            // absence, leaves it off.
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static int _Int(string env, string chaveArquivo)
        {
            int n;
            return int.TryParse(
                _Texto(env, chaveArquivo),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out n) ? n : 0;
        }

        /// <summary>Só lê ambiente/arquivo com SaidaDeDados ligada; fora disso nunca obedece a eles.</summary>
        private static string _Texto(string env, string chaveArquivo)
        {
            try
            {
                // If reading the gate itself throws, that is treated the same as the gate being
                // off.
                if (!SaidaDeDados.Ligada)
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
            try
            {
                string env2 = Environment.GetEnvironmentVariable(env);
                // The environment variable wins over the file; an empty variable falls through to
                // the file.
                if (!string.IsNullOrEmpty(env2))
                {
                    return env2.Trim();
                }
            }
            catch
            {
            }
            return _DoArquivo(chaveArquivo);
        }

        private static string _DoArquivo(string chave)
        {
            try
            {
                if (!SaidaDeDados.Ligada)
                {
                    return null;
                }
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "glb_opcoes.txt");
                if (!File.Exists(path))
                {
                    return null;
                }
                foreach (string linha in File.ReadAllLines(path))
                {
                    // Lines without '=' or starting with '=' are ignored. The first matching key,
                    // compared case-insensitively, wins.
                    int eq = linha.IndexOf('=');
                    if (eq > 0 && string.Equals(linha.Substring(0, eq).Trim(), chave, StringComparison.OrdinalIgnoreCase))
                    {
                        return linha.Substring(eq + 1).Trim();
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
