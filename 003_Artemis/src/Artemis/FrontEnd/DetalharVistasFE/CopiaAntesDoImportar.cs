using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE {
    // Copia de seguranca do Importar Layout: guarda os arquivos que o import mexe e os devolve, descarta
    // ou preserva conforme o caso.
    internal sealed class CopiaAntesDoImportar {
        /// <summary>
        /// Orphaned copies are renamed to "&lt;folder&gt;.orfao-&lt;stamp&gt;", which
        /// _PastasDaCopia never matches, so recovery never picks up a preserved copy again.
        /// </summary>
        internal const string NOME_PASTA = "antes-do-importar";
        private const string MANIFESTO = "manifesto.txt";
        // Manifesto: versao=1, criado, dono=<pid>|<startUtcTicks>, carimbo=<sha do cfg que a sessao aceitou>,
        // importando, cfg, arquivo=<existia>|<copia>|<caminho>, padrao=<pasta>|<mascara>.
        internal static string _controleNegativoTeste;  // 'copia-a-cada-import' | 'sem-acompanhar' | 'sem-restauro' | 'sem-descarte' | 'sem-recuperacao' | 'sem-importando'
        internal static Func<bool> _outroRevitTeste;    // substitui a consulta aos processos do Revit

        private readonly string _pasta;
        private string _cfg;
        private string _carimbo;   // o cfg aceito pela sessao
        private string _criado;
        private string _dono;
        private bool _importando;  // marcado antes da primeira troca do import
        private readonly List<Entrada> _arquivos = new List<Entrada>();
        private readonly List<KeyValuePair<string, string>> _padroes = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// -1 means nothing has been seen yet, and -2 means the cfg was absent. Because neither
        /// value can come from a real file, the first AcompanharCfg call always hashes.
        /// </summary>
        private long _vistoTam = -1, _vistoData = -1; // estado do cfg visto por ultimo; muda = gravaram algo

        internal List<string> NaoDevolvidos { get; private set; } = new List<string>();
        internal bool FalhaDefinitiva { get; private set; } // a copia sumiu ou corrompeu - retentar nao ajuda
        private CopiaAntesDoImportar(string pasta) { _pasta = pasta; }

        internal string Pasta { get { return _pasta; } }
        internal string CaminhoCfg { get { return _cfg; } }
        internal string CopiaDoCfg {
            get {
                Entrada e = _Achar(_cfg);
                return e != null && e.Existia ? Path.Combine(_pasta, e.Copia) : null;
            }
        }

        // Pasta da copia, ao lado do arquivo de configuracao.
        internal static string PastaPadrao() {
            return Path.Combine(Path.GetDirectoryName(ArtemisConfig.CaminhoArquivo), NOME_PASTA);
        }

        // Lista dos arquivos que o Importar Layout mexe: o cfg, seu .bak_import e, num .artemis ou .zip, os .rfa
        // copiados para Familias; um .rvt no pacote acrescenta o padrao modelos_de_vista*. A 'levaAoDocumento'
        // fica ligada quando o pacote traz .rfa ou .rvt.
        internal static void ArquivosDoImportar(string arquivoLayout, string cfg, string pastaArtemis,
            List<string> arquivos, List<KeyValuePair<string, string>> padroes, out bool levaAoDocumento) {
            levaAoDocumento = false;
            arquivos.Add(cfg);
            arquivos.Add(cfg + ".bak_import");
            string ext = (Path.GetExtension(arquivoLayout) ?? "").ToLowerInvariant();
            if (ext != ".artemis" && ext != ".zip") return; // outros formatos: o cfg basta
            bool temRvt = false;
            try {
                using (ZipArchive zip = ZipFile.OpenRead(arquivoLayout)) {
                    foreach (ZipArchiveEntry e in zip.Entries) {
                        string nome = Path.GetFileName((e.FullName ?? "").Replace('/', '\\'));
                        if (string.IsNullOrEmpty(nome)) continue;
                        string en = (Path.GetExtension(nome) ?? "").ToLowerInvariant();
                        if (en == ".rfa") {
                            string copia = Path.Combine(pastaArtemis, "Familias", nome);
                            if (!arquivos.Contains(copia, StringComparer.OrdinalIgnoreCase)) arquivos.Add(copia);
                            levaAoDocumento = true;
                        } else if (en == ".rvt") temRvt = true;
                    }
                }
            } catch { /* zip ilegivel: fica so o cfg */ }
            if (temRvt) {
                padroes.Add(new KeyValuePair<string, string>(pastaArtemis, "modelos_de_vista*"));
                levaAoDocumento = true;
            }
        }

        // Como ArquivosDoImportar, mais cada .rfa que nao e de fabrica na pasta do usuario de cada ano, de 2022
        // ate o ano do Revit (2027 quando o ano nao e conhecido).
        internal static void ArquivosDoImportarComAno(string arquivoLayout, string cfg, string pastaArtemis,
            int anoHost, List<string> arquivos, List<KeyValuePair<string, string>> padroes, out bool levaAoDocumento) {
            int antes = arquivos.Count;
            ArquivosDoImportar(arquivoLayout, cfg, pastaArtemis, arquivos, padroes, out levaAoDocumento); // reusa a logica base
            int final = anoHost > 0 ? anoHost : 2027;
            List<string> extras = new List<string>();
            for (int i = antes; i < arquivos.Count; i++) {
                string p = arquivos[i];
                if (!string.Equals(Path.GetExtension(p), ".rfa", StringComparison.OrdinalIgnoreCase)) continue;
                string nome = Path.GetFileName(p);
                if (PreparoFamiliasRegra.EhFamiliaDeFabrica(Path.GetFileNameWithoutExtension(nome))) continue;
                for (int ano = 2022; ano <= final; ano++) {
                    string alvo = Path.Combine(PreparoFamiliasRegra.PastaDoUsuario(Path.Combine(pastaArtemis, "Familias"), ano), nome);
                    if (!arquivos.Contains(alvo, StringComparer.OrdinalIgnoreCase) && !extras.Contains(alvo, StringComparer.OrdinalIgnoreCase)) extras.Add(alvo);
                }
            }
            arquivos.AddRange(extras);
        }

        // Cria a copia. Se a pasta principal e de outra sessao viva, ou a sobra nela nao sai, usa a pasta com o pid.
        internal static CopiaAntesDoImportar Nova(string pastaPadrao, string cfg) {
            string pasta = pastaPadrao;
            // Fallback folder named "<main>-<pid>", for example "antes-do-importar-4120".
            // _PastasDaCopia matches exactly this "-digits" suffix, so recovery and
            // OutraSessaoAberta also scan these folders.
            string alternativa = pastaPadrao + "-" + Process.GetCurrentProcess().Id;
            CopiaAntesDoImportar apinhada = _Abrir(pastaPadrao); // a pasta principal pode ser de outra sessao
            // A copy left by a crashed session or by this same process is not "another live
            // owner", so the main folder is reused after _TirarSobra clears it.
            if (apinhada != null && _DonoVivoOutro(apinhada._dono)) pasta = alternativa;
            if (!_TirarSobra(pasta)) { // sobra com manifesto e preservada, nao apagada
                // If the fallback folder is already the one that failed, there is nowhere else to
                // go, so creating the copy fails rather than overwriting a preserved copy.
                if (string.Equals(pasta, alternativa, StringComparison.OrdinalIgnoreCase) || !_TirarSobra(alternativa)) {
                    throw new IOException("A cópia de um import anterior está presa em '" + pasta +
                        "' e não pôde ser guardada. Feche o programa que está usando essa pasta e importe de novo.");
                }
                _Diario(cfg, "copia: sobra presa em '" + pasta + "' (preservada); esta copia vai para '" + alternativa + "'");
                pasta = alternativa;
            }
            Directory.CreateDirectory(pasta);
            CopiaAntesDoImportar c = new CopiaAntesDoImportar(pasta) {
                _cfg = cfg, _criado = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff"), _dono = _DonoAtual()
            };
            c._GravarManifesto();
            _Diario(cfg, "copia: criada em '" + pasta + "'");
            return c;
        }

        // Ha uma copia cujo dono e outra sessao ainda viva?
        internal static bool OutraSessaoAberta(string pastaPadrao) {
            foreach (string pasta in _PastasDaCopia(pastaPadrao)) {
                try {
                    CopiaAntesDoImportar c = _Abrir(pasta);
                    if (c != null && _DonoVivoOutro(c._dono)) return true;
                } catch { /* manifesto ilegivel: ignora a pasta */ }
            }
            return false;
        }

        // Ha outro processo do Revit alem deste?
        internal static bool OutroRevitAberto() {
            if (_outroRevitTeste != null) return _outroRevitTeste();
            try {
                int meu;
                using (Process falo = Process.GetCurrentProcess()) { meu = falo.Id; }
                bool outro = false;
                foreach (Process p in Process.GetProcessesByName("Revit")) {
                    using (p) { if (p.Id != meu) outro = true; }
                }
                return outro;
            } catch {
                // sem como consultar os processos: assume que ha outro
                return true;
            }
        }

        // Dono: pid + inicio do processo em UTC - o pid do Windows e reciclado, o inicio distingue os processos.
        private static string _DonoAtual() {
            using (Process falo = Process.GetCurrentProcess()) {
                return falo.Id + "|" + falo.StartTime.ToUniversalTime().Ticks;
            }
        }

        // O dono e outro processo ainda vivo (mesmo pid e mesmo inicio)? Dono vazio, igual a este, invalido ou
        // de processo que nao existe mais: nao.
        private static bool _DonoVivoOutro(string dono) {
            // An empty owner, an owner equal to this process, or a malformed owner is never
            // treated as a live rival, so a folder like that can always be recovered or reused.
            if (string.IsNullOrEmpty(dono) || dono == _DonoAtual()) return false;
            string[] it = dono.Split('|');
            int pid; long ticks;
            if (it.Length != 2 || !int.TryParse(it[0], out pid) || !long.TryParse(it[1], out ticks)) return false;
            try {
                using (Process p = Process.GetProcessById(pid)) {
                    // The pid exists but its start time cannot be read. Assuming it is alive
                    // leaves the folder untouched rather than risking another session's copy.
                    try { return p.StartTime.ToUniversalTime().Ticks == ticks; }
                    catch { return true; }
                }
            } catch (ArgumentException) {
                return false;
            } catch {
                // Any other failure counts as alive, for the same reason: when in doubt, the
                // folder is not touched.
                return true;
            }
        }

        // Acrescenta a copia os arquivos e padroes que faltam. Idempotente.
        internal void Garantir(IEnumerable<string> arquivos, IEnumerable<KeyValuePair<string, string>> padroes) {
            // 'copia-a-cada-import' e controle negativo de teste: recopia os ja guardados a cada chamada.
            bool sobrescrever = _controleNegativoTeste == "copia-a-cada-import";
            foreach (string caminho in arquivos ?? Enumerable.Empty<string>()) _GarantirArquivo(caminho, sobrescrever);
            foreach (KeyValuePair<string, string> p in padroes ?? Enumerable.Empty<KeyValuePair<string, string>>()) {
                if (_padroes.Any(q => string.Equals(q.Key, p.Key, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(q.Value, p.Value, StringComparison.OrdinalIgnoreCase))) continue;
                if (Directory.Exists(p.Key)) foreach (string f in Directory.GetFiles(p.Key, p.Value)) _GarantirArquivo(f, sobrescrever);
                // The pattern is recorded even with no matching files: on restore, every file that
                // matches it and has no entry is deleted.
                _padroes.Add(p); // registrado mesmo vazio: o que o import criar com a mascara sai na devolucao
            }
            // O carimbo nasce do cfg em disco na primeira chamada.
            if (_carimbo == null) { _carimbo = _Sha(_cfg); _Visto(); }
            _GravarManifesto();
            _Diario(_cfg, "copia: " + _arquivos.Count + " arquivo(s), " + _padroes.Count + " padrao(oes) guardados");
        }

        private void _GarantirArquivo(string caminho, bool sobrescrever) {
            if (string.IsNullOrEmpty(caminho)) return;
            Entrada e = _Achar(caminho);
            if (e != null && !sobrescrever) return;
            // Copy names come from the position in the list: the first file is c000.bin and the
            // third is c002.bin. Names stay unique only because entries are never removed.
            string copia = e != null ? e.Copia : "c" + _arquivos.Count.ToString("000") + ".bin";
            string destino = Path.Combine(_pasta, copia);
            // arquivo ausente: registrado como nao existente - a devolucao apaga o que o import criar
            bool existia = File.Exists(caminho) && CfgTexto.CopiarIntacto(caminho, destino);
            // When the source no longer exists, a stale copy from an earlier overwrite is deleted
            // so Existia=false and the folder agree.
            if (!existia && File.Exists(destino)) File.Delete(destino);
            if (e == null) _arquivos.Add(new Entrada { Caminho = caminho, Copia = copia, Existia = existia });
            else e.Existia = existia;
        }

        // importando=1 enquanto o import troca arquivos; o carimbo novo encerra a marca.
        internal void MarcarImportando() { _importando = true; _GravarManifesto(); }
        internal void AtualizarCarimbo() { _carimbo = _Sha(_cfg); _Visto(); _importando = false; _GravarManifesto(); }

        // Estado barato do cfg: so tamanho e data da ultima gravacao.
        private void _Visto() {
            try { _Estado(_cfg, out _vistoTam, out _vistoData); } catch { _vistoTam = _vistoData = -1; }
        }
        private static void _Estado(string caminho, out long tam, out long data) {
            FileInfo fi = new FileInfo(caminho); fi.Refresh(); // sem o refresh o estado pode vir de cache
            if (!fi.Exists) { tam = -2; data = -2; return; }
            tam = fi.Length;
            data = fi.LastWriteTimeUtc.Ticks;
        }

        // Compara o cfg com o visto por ultimo: "igual", "ambigua" (mudou com outro Revit aberto - carimbo
        // mantido) ou "sessao" (mudou nesta sessao - carimbo novo).
        internal string AcompanharCfg() {
            if (_controleNegativoTeste == "sem-acompanhar") return "igual"; // controle negativo de teste
            try {
                long tam, data;
                _Estado(_cfg, out tam, out data);
                // The cheap size-and-date check comes first. The hash runs only when one of them
                // changed.
                if (tam == _vistoTam && data == _vistoData) return "igual";
                // The new state is recorded before hashing, so one change is hashed once and not
                // on every tick.
                _vistoTam = tam; _vistoData = data;
                string sha = _Sha(_cfg);
                if (string.Equals(sha, _carimbo, StringComparison.Ordinal)) return "igual";
                // With another Revit running, the change may come from that process, so the stamp
                // is not moved. The caller gets "ambigua" and decides.
                if (OutroRevitAberto()) {
                    _Diario(_cfg, "copia: o cfg mudou com outro Revit aberto - carimbo mantido (ambigua)");
                    return "ambigua";
                }
                _carimbo = sha;
                _GravarManifesto(); // o carimbo novo precisa sobreviver a uma queda
                _Diario(_cfg, "copia: o cfg mudou na sessao - carimbo novo");
                return "sessao";
            } catch { return "igual"; } // leitura do disco falhou: o proximo tick repete
        }

        // O cfg difere do carimbo da sessao e tambem da copia.
        internal bool CfgMudouDeFora() {
            try {
                string sha = _Sha(_cfg);
                // A missing copy and a missing cfg both hash to "(ausente)". A cfg that is still
                // absent therefore counts as matching the copy, not as changed from outside.
                string cop = CopiaDoCfg == null ? "(ausente)" : _Sha(CopiaDoCfg);
                // True only when the cfg matches neither what the session accepted nor what was
                // saved. Either match means the change is explained.
                return !string.Equals(sha, _carimbo, StringComparison.Ordinal)
                    && !string.Equals(sha, cop, StringComparison.Ordinal);
            } catch { return false; }
        }

        // O cfg e byte a byte igual a copia (ou os dois estao ausentes).
        internal bool CfgIgualACopia() {
            string cop = CopiaDoCfg; bool exC = File.Exists(_cfg);
            // True only if both are absent. Exactly one being present means they differ.
            if (cop == null || !exC) return cop == null && !exC;
            return File.ReadAllBytes(cop).SequenceEqual(File.ReadAllBytes(_cfg));
        }

        // Devolve os arquivos da copia por cima dos atuais e apaga os que o import criou.
        // FalhaDefinitiva=true: a copia de algum arquivo nao existe ou e ilegivel e nenhum ficou travado - a
        // pasta e preservada, retentar nao traz o que nao esta la.
        internal bool Restaurar() {
            FalhaDefinitiva = false;
            // Reset on every call, so the caller reads only this attempt's result.
            NaoDevolvidos = new List<string>();
            if (_controleNegativoTeste == "sem-restauro") return false;
            List<string> projetos = new List<string>(), sem = new List<string>();
            foreach (Entrada e in _arquivos) {
                try {
                    // CopiarIntacto returning false means the copy is missing or unreadable. That
                    // is not a lock, so it goes to "sem", not "projetos".
                    if (e.Existia) { if (!CfgTexto.CopiarIntacto(Path.Combine(_pasta, e.Copia), e.Caminho)) sem.Add(e.Caminho); }
                    else if (File.Exists(e.Caminho)) File.Delete(e.Caminho); // nao existia antes: o import que criou
                } catch (Exception ex) { projetos.Add(e.Caminho); _Diario(_cfg, "copia: devolver '" + e.Caminho + "' falhou: " + ex.GetType().Name + ": " + ex.Message); }
            }
            foreach (KeyValuePair<string, string> p in _padroes) { // o que chegou com o import e nao estava na copia sai
                try {
                    if (!Directory.Exists(p.Key)) continue;
                    // Matches are judged against the entries, so files that existed when Garantir
                    // ran survive, whether or not they were restored above.
                    foreach (string f in Directory.GetFiles(p.Key, p.Value))
                        if (_Achar(f) == null) File.Delete(f);
                } catch (Exception ex) { projetos.Add(Path.Combine(p.Key, p.Value)); _Diario(_cfg, "copia: devolver padrao '" + p.Value + "' falhou: " + ex.GetType().Name + ": " + ex.Message); }
            }
            // The folder is deleted only when everything came back. Any leftover keeps the
            // manifest so a later load can try again.
            if (projetos.Count == 0 && sem.Count == 0) {
                _Apagar();
                _Diario(_cfg, "copia: devolvida (" + _arquivos.Count + " arquivo(s))");
                return true;
            }
            NaoDevolvidos.AddRange(projetos); NaoDevolvidos.AddRange(sem);
            if (sem.Count > 0) {
                _Diario(_cfg, "copia: SEM A COPIA de " + sem.Count + " arquivo(s): " + string.Join(" | ", sem));
            }
            // Only when missing copies are the sole problem is the folder moved aside. Retrying
            // cannot help, and a locked file would keep it in place for the next attempt.
            if (projetos.Count == 0) {
                FalhaDefinitiva = true; // a copia sumiu ou corrompeu: retentar em toda carga nao traz o que nao esta la
                Preservar("a copia de " + sem.Count + " arquivo(s) sumiu");
            } else _Diario(_cfg, "copia: NAO devolvida - " + projetos.Count + " arquivo(s) travado(s); o marcador fica para a proxima tentativa");
            return false;
        }

        // "Salvar como Modelo": o importado fica e a copia e apagada.
        internal bool Descartar() {
            // Returns true even if the folder could not be fully deleted. _Apagar handles that
            // case itself.
            if (_controleNegativoTeste == "sem-descarte") return false;
            _Apagar();
            _Diario(_cfg, "copia: descartada (Salvar como Modelo: o importado fica)");
            return true;
        }

        // Renomeia a pasta da copia para .orfao-<data> em vez de apagar.
        internal void Preservar(string motivo) {
            string nome = _NomeOrfao(_pasta);
            // On failure the folder stays under its recovery name with the manifest intact, so a
            // later recovery will find it again.
            try { Directory.Move(_pasta, nome); }
            catch (Exception e) { _Diario(_cfg, "copia: preservar em '" + nome + "' falhou (" + e.Message + "); fica em '" + _pasta + "'"); return; }
            _Diario(_cfg, "copia: preservada em '" + nome + "', nada aplicado (" + motivo + ")");
        }

        // Apaga a pasta; se nao sair e o manifesto ainda estiver la, renomeia como orfa.
        private void _Apagar() {
            bool escondido = false;
            // The manifest goes first. If the recursive delete then stops halfway, the leftover
            // has no manifest and is treated as incomplete and deleted, never restored over newer
            // files.
            try { File.Delete(Path.Combine(_pasta, MANIFESTO)); escondido = true; } catch { }
            try { Directory.Delete(_pasta, true); return; } catch { }
            // Only when the manifest could not be deleted is the folder renamed, so a stale
            // manifest is not recovered as a crashed session.
            if (!escondido) try { Directory.Move(_pasta, _NomeOrfao(_pasta)); } catch { }
        }

        private static string _NomeOrfao(string pasta) {
            // The name has second precision, so two preservations in the same second get "-2",
            // "-3" and so on.
            string basePreservada = pasta + ".orfao-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string nome = basePreservada; int seq = 2;
            while (Directory.Exists(nome) || File.Exists(nome)) nome = basePreservada + "-" + seq++;
            return nome;
        }

        // Sobra de uma sessao que caiu: devolve a copia. Pasta de outra sessao viva nao se mexe.
        internal static string RecuperarSeSobrou(string pastaPadrao) {
            // With no parent folder there can be no copy, and enumerating it would throw.
            if (!Directory.Exists(Path.GetDirectoryName(pastaPadrao))) return "nada"; // pasta pai ausente: nada a recuperar
            if (_controleNegativoTeste == "sem-recuperacao") { return Directory.Exists(pastaPadrao) ? "desligada" : "nada"; }
            string resultado = "nada";
            foreach (string pasta in _PastasDaCopia(pastaPadrao)) {
                string r = _RecuperarPasta(pasta);
                // "restaurada" wins once seen. Otherwise the result of the last folder checked is
                // reported.
                if (resultado != "restaurada") resultado = r;
            }
            return resultado;
        }

        private static IEnumerable<string> _PastasDaCopia(string pastaPadrao) {
            string pai = Path.GetDirectoryName(pastaPadrao); string nome = Path.GetFileName(pastaPadrao);
            if (!Directory.Exists(pai)) yield break;
            foreach (string p in Directory.GetDirectories(pai, nome + "*")) {
                string filho = Path.GetFileName(p);
                // The "*" wildcard also returns names like ".orfao-..." or other suffixes. The
                // regex keeps only the main folder and "-<digits>" folders.
                if (filho == nome || Regex.IsMatch(filho, "^" + Regex.Escape(nome) + "-\\d+$")) yield return p;
            }
        }

        private static string _RecuperarPasta(string pasta) {
            CopiaAntesDoImportar c = _Abrir(pasta);
            // A folder without a readable manifest and cfg cannot be restored, so it is deleted.
            if (c == null) { try { Directory.Delete(pasta, true); } catch { } return "incompleta"; }
            if (_DonoVivoOutro(c._dono)) return "em-uso";
            if (c._arquivos.Count == 0) {
                // sobrou de um "Nova" que caiu antes do 1o Garantir: nada guardado, a pasta e apagada
                try { Directory.Delete(pasta, true); } catch { }
                return "incompleta";
            }
            // Queda no meio do import, sem outro Revit aberto: devolve mesmo que o cfg tenha mudado.
            bool interrompido = c._importando && _controleNegativoTeste != "sem-importando" && !OutroRevitAberto();
            // Fora disso, cfg que mudou depois da queda e preservado em vez de sobrescrito pela copia antiga.
            if (!interrompido && c.CfgMudouDeFora()) {
                c.Preservar("o cfg mudou fora da sessao depois da queda");
                return "orfa";
            }
            _Diario(c._cfg, "copia: sobrou de uma sessao que caiu (" + pasta + ")" + (interrompido ? " no meio da mescla" : "") + " - devolvendo");
            if (c.Restaurar()) return "restaurada";
            // sem copia = definitivo; com arquivo travado = a proxima carga tenta de novo
            if (c.FalhaDefinitiva) return "sem-copia";
            return "falhou";
        }

        // True = a pasta nao existe mais. Com manifesto a sobra e preservada em .orfao e nunca apagada: pode ser
        // a unica defesa de um cfg ja estragado. Sem manifesto a pasta e apagada.
        private static bool _TirarSobra(string pasta) {
            if (!Directory.Exists(pasta)) return true;
            if (!File.Exists(Path.Combine(pasta, MANIFESTO))) {
                // Without a manifest there is nothing that can be restored, so deleting loses no
                // information.
                try { Directory.Delete(pasta, true); return true; }
                catch { return false; }
            }
            // A folder with a manifest is moved aside, never deleted. Moving fails if a file
            // inside is held open, and the caller then tries the fallback folder.
            try { Directory.Move(pasta, _NomeOrfao(pasta)); return true; }
            catch { return false; }
        }

        private static void _Diario(string cfg, string msg) {
            // The log is best effort. A logging failure must never abort a restore or a copy.
            try { CfgTexto.Diario(cfg, "[GERENCIAR] " + msg); } catch { }
        }

        private void _GravarManifesto() {
            List<string> linhas = new List<string> { "# RaltaTix - copia de antes do Importar Layout do Gerenciar (D-165). Nao edite.",
                "versao=1", "criado=" + _criado, "dono=" + _dono, "carimbo=" + _carimbo,
                "importando=" + (_importando ? "1" : "0"), "cfg=" + _cfg };
            // The entry order is written as kept, and copy names depend on it (see
            // _GarantirArquivo).
            foreach (Entrada e in _arquivos) linhas.Add("arquivo=" + (e.Existia ? "1" : "0") + "|" + e.Copia + "|" + e.Caminho);
            foreach (KeyValuePair<string, string> p in _padroes) linhas.Add("padrao=" + p.Key + "|" + p.Value);
            // Rewritten whole on every change, so the manifest always reflects the latest state
            // for crash recovery.
            CfgTexto.GravarLinhas(Path.Combine(_pasta, MANIFESTO), linhas);
        }

        // Manifesto ausente ou sem cfg: null.
        private static CopiaAntesDoImportar _Abrir(string pasta) {
            string m = Path.Combine(pasta, MANIFESTO);
            if (!File.Exists(m)) return null;
            CopiaAntesDoImportar c = new CopiaAntesDoImportar(pasta);
            foreach (string linha in File.ReadAllLines(m, Encoding.UTF8)) {
                int i = linha.IndexOf('=');
                // Lines starting with "#" are comments. A line with no key before "=" is skipped
                // rather than failing the load.
                if (linha.StartsWith("#") || i < 1) continue;
                string k = linha.Substring(0, i), v = linha.Substring(i + 1);
                if (k == "criado") c._criado = v;
                else if (k == "dono") c._dono = v.Length == 0 ? null : v;
                else if (k == "carimbo") c._carimbo = v.Length == 0 ? null : v;
                else if (k == "importando") c._importando = v == "1";
                else if (k == "cfg") c._cfg = v;
                else if (k == "arquivo") {
                    // The limit of 3 keeps everything after the second "|" as the path.
                    string[] it = v.Split(new[] { '|' }, 3);
                    if (it.Length == 3) c._arquivos.Add(new Entrada { Existia = it[0] == "1", Copia = it[1], Caminho = it[2] });
                } else if (k == "padrao") {
                    string[] it = v.Split(new[] { '|' }, 2);
                    if (it.Length == 2) c._padroes.Add(new KeyValuePair<string, string>(it[0], it[1]));
                }
            }
            // Without a cfg path the stamp checks and restore have no target, so this counts as no
            // copy.
            return string.IsNullOrEmpty(c._cfg) ? null : c;
        }

        private Entrada _Achar(string caminho) {
            return _arquivos.FirstOrDefault(x => string.Equals(x.Caminho, caminho, StringComparison.OrdinalIgnoreCase));
        }

        internal static string _Sha(string caminho) {
            // cfg ausente tem nome proprio: "(ausente)"
            if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return "(ausente)";
            // The hash is uppercase hex without dashes, compared ordinally against the stored
            // stamp.
            using (SHA256 sha = SHA256.Create()) using (FileStream fs = File.OpenRead(caminho)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        private sealed class Entrada {
            internal string Caminho;
            internal bool Existia;
            internal string Copia;
        }
    }
}
