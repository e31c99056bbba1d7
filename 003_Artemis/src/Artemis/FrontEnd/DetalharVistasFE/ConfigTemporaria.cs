using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Constrói um preferencias.cfg TEMPORÁRIO (mescla do real + overrides) e
    /// mantém o original restaurável a partir do snapshot tirado na aplicação.
    /// </summary>
    public class ConfigTemporaria
    {
        // Linhas do .cfg USUÁRIO ORIGINAL, capturadas ao aplicar. Restaurar() regrava só isto —
        // o temporário é reconstruído a partir daqui + override, nunca a partir do que foi gravado.
        private List<string> _backupLinhas;

        /// <summary>Override <c>chave=valor</c> a aplicar SOBRE as configurações do usuário — NÃO
        /// substitui o arquivo. Chaves que o override não menciona ficam exatamente como o usuário
        /// configurou.</summary>
        private Dictionary<string, string> _temporario;

        // Linhas de BLOCOS multi-valor (Load.familia=A,B,C): sai a linha inteira do original antes de acrescentar as do override — senão sobraria Load.familia=custom E Load.familia=A,B.
        private List<string> _linhasMultiValor;

        // Chaves REMOVIDAS do temporário: as linhas do cfg do usuário com essas chaves não são copiadas.
        private List<string> _chavesRemovidas;

        // Linhas do cfg temporário do lote, base para as camadas e para VoltarAoLote().
        private List<string> _linhasDoLote;

        private bool _camadaAtiva;

        // Quantos lotes deste processo estão com o cfg temporário aplicado e ainda não restaurado.
        private static int _lotesAtivosNoProcesso;

        private bool _contouAtivo;

        public static readonly TimeSpan FOLGA_CARIMBO = TimeSpan.FromSeconds(2);
        private static readonly string PREF_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
        private static readonly string PREF_PATH = Path.Combine(PREF_DIR, "preferencias.cfg");
        private static readonly string BACKUP_PATH = Path.Combine(PREF_DIR, "preferencias.cfg.antes-do-temporario");
        public static readonly int[] ESPERAS_RELEITURA_MS = new int[] { 0, 100, 250, 500 };

        public ConfigTemporaria(Dictionary<string, string> valoresTemporarios, List<string> linhasMultiValor = null)
            : this(valoresTemporarios, linhasMultiValor, null)
        {
        }

        public ConfigTemporaria(Dictionary<string, string> valoresTemporarios, List<string> linhasMultiValor, List<string> chavesRemovidas)
        {
            _temporario = valoresTemporarios ?? new Dictionary<string, string>();
            _linhasMultiValor = linhasMultiValor;
            _chavesRemovidas = chavesRemovidas;
        }

        // Se sobrou o backup do modo "utilizar uma vez" (o Revit caiu no lote anterior), devolve-o ao cfg real.
        // Backup de um lote em curso (deste ou de outro processo vivo) não é tocado; backup mais antigo que o cfg é arquivado.
        public static bool RecuperarSeSobrouBackup()
        {
            try
            {
                if (!File.Exists(BACKUP_PATH))
                {
                    return false;
                }
                Directory.CreateDirectory(PREF_DIR);
                string dono = _LerDono();
                bool esteProcesso = dono != null && dono == _DonoAtual();
                // Another live process owning the backup, or an unrestored batch in this process,
                // means the backup still holds the true original. Restoring it now would overwrite
                // the temporary cfg that batch is using.
                if (_DonoVivoOutro(dono) || (esteProcesso && _lotesAtivosNoProcesso > 0))
                {
                    try
                    {
                        BatchLog.Log("  [CFG] backup do modo 'utilizar uma vez' e de um lote EM CURSO (" + (esteProcesso ? "este Revit" : "outro Revit, " + dono) + ") - nao tocado na abertura.");
                    }
                    catch { }
                    return false;
                }
                // The temporary cfg is always written after the backup and then restamped two
                // seconds newer. A cfg newer than the backup therefore means the user saved
                // preferences after the crash. The backup is archived rather than restored, so
                // those later edits are not overwritten.
                if (File.Exists(PREF_PATH) && File.GetLastWriteTimeUtc(PREF_PATH) > File.GetLastWriteTimeUtc(BACKUP_PATH))
                {
                    try
                    {
                        File.Move(BACKUP_PATH, BACKUP_PATH + ".orfao-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    }
                    catch { }
                    _ApagarDono();
                    return false;
                }
                File.Copy(BACKUP_PATH, PREF_PATH, true);
                File.Delete(BACKUP_PATH);
                _ApagarDono();
                try
                {
                    BatchLog.Log("  [CFG] backup do modo 'utilizar uma vez' foi restaurado na abertura (o Revit deve ter caido no lote anterior).");
                }
                catch { }
                RecarregarConferindo(CfgTexto.LerLinhas(PREF_PATH), false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string _CaminhoDono()
        {
            return BACKUP_PATH + ".dono";
        }

        // Identifica este processo: PID e instante de início em UTC.
        internal static string _DonoAtual()
        {
            using (System.Diagnostics.Process pr = System.Diagnostics.Process.GetCurrentProcess())
            {
                return pr.Id.ToString() + "|" + pr.StartTime.ToUniversalTime().Ticks.ToString();
            }
        }

        // Verdadeiro se o dono registrado é OUTRO processo que ainda está rodando.
        internal static bool _DonoVivoOutro(string dono)
        {
            if (string.IsNullOrEmpty(dono) || dono == _DonoAtual())
            {
                return false;
            }
            // StartTime completa a identificação do dono: PID sozinho pode ser reaproveitado. Em UTC, igual ao resto do registro.
            string[] pt = dono.Split('|');
            int pid;
            long ticks;
            if (pt.Length != 2 || !int.TryParse(pt[0], out pid) || !long.TryParse(pt[1], out ticks))
            {
                return false;
            }
            try
            {
                using (System.Diagnostics.Process pr = System.Diagnostics.Process.GetProcessById(pid))
                {
                    // Matching the start time as well as the PID keeps a recycled PID from
                    // counting as the owner. The ticks must be in UTC, as they are in _DonoAtual,
                    // or the comparison never matches.
                    try { return pr.StartTime.ToUniversalTime().Ticks == ticks; }
                    catch { return true; } // sem como provar o reaproveitamento do PID: conta como vivo
                }
            }
            catch (System.ArgumentException) { return false; } // PID já não corresponde a nenhum processo vivo
            catch { return true; }                             // permissão/erro de sistema sem como provar: conta como vivo
        }
        private static string _LerDono()
        {
            try
            {
                string p = _CaminhoDono();
                return File.Exists(p) ? File.ReadAllText(p).Trim() : null;
            }
            catch { return null; }
        }
        // Registra este processo como dono do backup, a menos que o dono registrado seja outro processo vivo.
        private static void _GravarDonoSeLivre()
        {
            // The first process to write the backup keeps ownership. A second instance starting a
            // batch while the first is still alive does not claim the owner record, so the file
            // stays tied to the process whose backup it holds.
            try { if (_DonoVivoOutro(_LerDono())) { return; } File.WriteAllText(_CaminhoDono(), _DonoAtual()); } catch { }
        }
        private static void _ApagarDono()
        {
            try { string p = _CaminhoDono(); if (File.Exists(p)) { File.Delete(p); } } catch { }
        }

        // Recarrega o cache de configuração e confere que as chaves gravadas foram lidas.
        // Devolve o número de tentativas, ou -1 se a releitura falhou (ou lança, se pedido).
        public static int RecarregarConferindo(IList<string> linhasGravadas, bool lancar)
        {
            // An input with no key=value lines counts as success on the first reload. Otherwise
            // success means the cache saw at least one key, not every expected key. The waits are
            // 0, 100, 250 and 500 ms, so at most four reads over about 850 ms.
            int esperadas = _ContarChaves(linhasGravadas);
            int tentativas = 0;
            foreach (int espera in ESPERAS_RELEITURA_MS)
            {
                if (espera > 0)
                {
                    System.Threading.Thread.Sleep(espera);
                }
                tentativas++;
                try { ArtemisConfig.Recarregar(); } catch { }
                if (esperadas == 0)
                {
                    return tentativas;
                }
                int lidas;
                try { lidas = ArtemisConfig.ChavesDoArquivo; } catch { lidas = 0; }
                if (lidas > 0)
                {
                    return tentativas;
                }
            }
            string msg = "o cfg foi gravado mas a releitura falhou: 0 de " + esperadas.ToString() + " chave(s) no cache depois de " + tentativas.ToString() + " tentativa(s) (arquivo preso por outro programa?)";
            try { BatchLog.Log("  [CFG] " + msg); } catch { }
            if (lancar)
            {
                throw new IOException(msg);
            }
            return -1;
        }

        private static int _ContarChaves(IList<string> linhas)
        {
            if (linhas == null)
            {
                return 0;
            }
            int n = 0;
            foreach (string linha in linhas)
            {
                string t = (linha ?? "").Trim();
                if (t.Length != 0 && !t.StartsWith("#") && t.IndexOf('=') >= 1)
                {
                    n++;
                }
            }
            return n;
        }

        public void AplicarTemporariamente()
        {
            // Any leftover from a crashed batch is resolved first, so the lines captured below are
            // the user's real settings and not an old temporary cfg.
            try { RecuperarSeSobrouBackup(); } catch { }

            _backupLinhas = new List<string>();
            if (File.Exists(PREF_PATH))
            {
                foreach (string linha in CfgTexto.LerLinhas(PREF_PATH))
                {
                    _backupLinhas.Add(linha);
                }
            }
            List<string> linhas = MontarLinhasTemporarias(_backupLinhas, _temporario, _linhasMultiValor, _chavesRemovidas);

            Directory.CreateDirectory(PREF_DIR);
            try
            {
                // An existing backup is never overwritten, because it may already be the pre-batch
                // original left by another batch or instance. Byte-exact copying is tried first.
                // The lines read earlier are only a fallback.
                if (!File.Exists(BACKUP_PATH) && !CfgTexto.CopiarIntacto(PREF_PATH, BACKUP_PATH))
                {
                    CfgTexto.GravarLinhas(BACKUP_PATH, _backupLinhas);
                }
            }
            catch { }
            // The owner record is written only when a backup exists. An owner with no backup would
            // keep later recoveries from treating this process as finished.
            if (File.Exists(BACKUP_PATH))
            {
                _GravarDonoSeLivre();
            }
            // This guard keeps a repeated AplicarTemporariamente on the same instance from
            // counting twice. Restaurar decrements the counter only once.
            if (!_contouAtivo)
            {
                _contouAtivo = true;
                System.Threading.Interlocked.Increment(ref _lotesAtivosNoProcesso);
            }

            // The temporary cfg is written after the backup exists. If the batch crashes from here
            // on, the next start can still recover the original.
            CfgTexto.GravarLinhas(PREF_PATH, linhas);
            _linhasDoLote = linhas;
            _camadaAtiva = false;
            _CarimbarBackup();
            RecarregarConferindo(linhas, false);
        }

        public List<string> LinhasDoLote
        {
            get { return _linhasDoLote != null ? new List<string>(_linhasDoLote) : null; }
        }

        public bool CamadaAtiva
        {
            get { return _camadaAtiva; }
        }

        public void AplicarCamada(CamadaLayout camada)
        {
            if (camada == null)
            {
                throw new ArgumentNullException("camada");
            }
            AplicarCamada(camada.Valores, camada.LinhasMulti);
        }

        // Grava o cfg do lote com mais uma camada de valores por cima.
        public void AplicarCamada(IDictionary<string, string> valores, IList<string> linhasMulti)
        {
            if (_linhasDoLote == null)
            {
                throw new InvalidOperationException("AplicarCamada antes de AplicarTemporariamente: nao ha cfg do lote.");
            }
            // The layer is merged over the batch lines, not over the user's lines. Removed keys
            // were already applied when those batch lines were built, so null is passed here.
            List<string> linhas = MontarLinhasTemporarias(_linhasDoLote, valores, linhasMulti, null);
            Directory.CreateDirectory(PREF_DIR);
            // This flag is set before the write, so a failed write or reread still reports a layer
            // as active and VoltarAoLote can undo it.
            _camadaAtiva = true;
            CfgTexto.GravarLinhas(PREF_PATH, linhas);
            _CarimbarBackup();
            // Throws when the reread fails, unlike the initial apply, which only logs the failure.
            RecarregarConferindo(linhas, true);
        }

        public void VoltarAoLote()
        {
            if (_linhasDoLote == null)
            {
                return;
            }
            Directory.CreateDirectory(PREF_DIR);
            CfgTexto.GravarLinhas(PREF_PATH, _linhasDoLote);
            _CarimbarBackup();
            RecarregarConferindo(_linhasDoLote, true);
            // This flag is cleared only after the reread succeeds. If the reread throws, the layer
            // still counts as active.
            _camadaAtiva = false;
        }

        // Mantém o backup mais novo que o cfg temporário, para que a recuperação na abertura não o tome por órfão.
        private static void _CarimbarBackup()
        {
            try
            {
                if (!File.Exists(BACKUP_PATH) || !File.Exists(PREF_PATH))
                {
                    return;
                }
                // Without the extra two seconds, a file system with coarse timestamps could give
                // the cfg a write time equal to or later than the backup's. The check at startup
                // would then archive a backup that is still valid as an orphan.
                File.SetLastWriteTimeUtc(BACKUP_PATH, File.GetLastWriteTimeUtc(PREF_PATH) + FOLGA_CARIMBO);
            }
            catch { }
        }

        public static List<string> MontarLinhasTemporarias(IList<string> linhasOriginais, IDictionary<string, string> temporario, IList<string> linhasMultiValor, IList<string> chavesRemovidas)
        {
            HashSet<string> chavesOverride = new HashSet<string>(temporario != null ? temporario.Keys : (IEnumerable<string>)new string[0], StringComparer.OrdinalIgnoreCase);
            HashSet<string> removidas = new HashSet<string>(chavesRemovidas ?? new string[0], StringComparer.OrdinalIgnoreCase);

            List<string> resultado = new List<string>();
            foreach (string linha in linhasOriginais ?? new string[0])
            {
                int eq = linha.IndexOf('=');
                if (eq > 0)
                {
                    string chave = linha.Substring(0, eq).Trim();
                    // Keys are compared trimmed and case-insensitively, so "Chave = x" in the user
                    // file is replaced by an override on "chave". Lines without '=' or starting
                    // with '=' are always kept.
                    if (chavesOverride.Contains(chave) || removidas.Contains(chave))
                    {
                        continue;
                    }
                }
                resultado.Add(linha);
            }

            if (temporario != null)
            {
                foreach (KeyValuePair<string, string> kv in temporario)
                {
                    // Overrides are appended in dictionary order after the surviving user lines. A
                    // key in both the user file and the override therefore appears only once.
                    resultado.Add(kv.Key + "=" + kv.Value);
                }
            }

            if (linhasMultiValor != null)
            {
                HashSet<string> chavesMulti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string linha in linhasMultiValor)
                {
                    int eq = linha.IndexOf('=');
                    if (eq > 0)
                    {
                        chavesMulti.Add(linha.Substring(0, eq).Trim());
                    }
                }
                if (chavesMulti.Count > 0)
                {
                    // A whole multi-value block replaces every line with the same key. This
                    // includes lines just added from the override dictionary, so the block wins
                    // over a single override.
                    resultado = resultado.Where(l =>
                    {
                        int eq = l.IndexOf('=');
                        return eq <= 0 || !chavesMulti.Contains(l.Substring(0, eq).Trim());
                    }).ToList();
                }
                resultado.AddRange(linhasMultiValor);
            }
            return resultado;
        }

        public void Restaurar()
        {
            if (_backupLinhas == null)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(PREF_DIR);
                CfgTexto.GravarLinhas(PREF_PATH, _backupLinhas);
                // The user's lines are written back even when another live process owns the
                // backup. In that case the backup file and owner record are left for that owner to
                // clean up.
                if (!_DonoVivoOutro(_LerDono()))
                {
                    try
                    {
                        if (File.Exists(BACKUP_PATH))
                        {
                            File.Delete(BACKUP_PATH);
                        }
                    }
                    catch { }
                    _ApagarDono();
                }
                RecarregarConferindo(_backupLinhas, false);
                // Clearing these lines makes a second Restaurar a no-op. It also makes
                // AplicarCamada throw until the cfg is applied again.
                _backupLinhas = null;
                _linhasDoLote = null;
                _camadaAtiva = false;
            }
            finally
            {
                // The counter is released in finally, so a failed write does not leave recovery
                // permanently blocked for this process.
                if (_contouAtivo)
                {
                    _contouAtivo = false;
                    System.Threading.Interlocked.Decrement(ref _lotesAtivosNoProcesso);
                }
            }
        }
    }
}
