using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    /// <summary>
    /// Resultado da junção dos DWG das pranchas em um DWG único.
    /// </summary>
    public sealed class ResultadoDwgUnico
    {
        public bool Ok;
        public string Arquivo;
        public string Motor;
        public int Folhas;
        public long Bytes;
        public int Codigo;
        public string Erro;
        public bool Cancelado;
        public string Relatorio;
        public List<string> Avisos = new List<string>();
    }

    /// <summary>
    /// Decide, na ENTREGA de uma sessão, se os DWG das pranchas saem "um por
    /// prancha" ou como UM arquivo só (1 prancha por modelo).
    /// </summary>
    public sealed class EntregaDwgPranchas<TFolha> : IDisposable
    {
        public const string SUFIXO_COMBINADO = " (Combinado)";
        public const string PREFIXO_TEMP = "ArtemisDwgUnico_";
        private readonly IList<TFolha> _folhas;
        private readonly string _pastaDwg;
        private readonly ExportSettings _cfg;
        private readonly Action<TFolha, ExportSettings> _porPrancha;
        private readonly Func<TFolha, ExportSettings, string, string> _paraTemporaria;
        private readonly Func<TFolha, string> _numero, _nomeFolha, _nomeArquivo;
        private readonly string _caminhoLog;
        private readonly string _trabalho;

        private string _detalhe;
        private int _seq;
        private bool _tentandoUnico;
        private readonly Dictionary<int, string> _naTemporaria = new Dictionary<int, string>();
        private readonly HashSet<string> _sobras = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _errosPorPrancha = new List<string>();

        // ----------------------------------------------------------------
        // O que o repositório pode ler
        // ----------------------------------------------------------------

        /// <summary>O DWG único foi pedido?</summary>
        public bool UnicoPedido { get; private set; }

        /// <summary>A junção ficou pronta?</summary>
        public bool UnicoGerado { get; private set; }

        /// <summary>Quantos DWG por prancha foram entregues de verdade?</summary>
        public int Entregues { get; private set; }

        /// <summary>Código do motivo da desistência (0 = não houve desistência).</summary>
        public int Codigo { get; private set; }

        /// <summary>Motivo em uma frase (sem quebra de linha).</summary>
        public string Motivo { get; private set; }

        /// <summary>O usuário cancelou durante a junção.</summary>
        public bool Cancelado { get; private set; }

        /// <summary>O resultado completo da junção (o arquivo e quantas folhas entraram).</summary>
        public ResultadoDwgUnico Juncao { get; private set; }

        /// <summary>Pasta de trabalho da sessão dentro do %TEMP% (null: não foi criada).</summary>
        public string PastaTrabalho { get { return _trabalho; } }

        /// <summary>Os DWG deixados na pasta Imagens que ainda não puderam ser apagados, em ordem alfabética.</summary>
        public IList<string> SobrasEmImagens
        {
            get
            {
                // A sorted copy is returned so callers cannot change _sobras and the order is
                // stable.
                return _sobras.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public EntregaDwgPranchas(IList<TFolha> folhas, string pastaDwg, ExportSettings cfg,
            bool dwgUnico,
            Action<TFolha, ExportSettings> exportarPorPrancha,
            Func<TFolha, ExportSettings, string, string> exportarParaTemporaria,
            Func<TFolha, string> numero, Func<TFolha, string> nomeFolha,
            Func<TFolha, string> nomeArquivo, string caminhoLog)
        {
            // A null list is treated as empty. With dwgUnico set, Concluir then finds nothing
            // missing and tries to merge, which fails inside _Juntar with code 1.
            _folhas = folhas ?? new List<TFolha>();
            _pastaDwg = pastaDwg;
            _cfg = cfg;
            _porPrancha = exportarPorPrancha;
            _paraTemporaria = exportarParaTemporaria;
            _numero = numero;
            _nomeFolha = nomeFolha;
            _nomeArquivo = nomeArquivo;
            _caminhoLog = caminhoLog;
            UnicoPedido = dwgUnico;

            // O jeito "um DWG por prancha" só é usado se o DWG único não foi pedido
            // ou não puder ser gerado.
            if (!dwgUnico) return;

            // The checks run in order and each returns on failure. No temporary folder is created
            // unless the tool exists and the version is supported.
            if (DwgUnicoJuntador.LocalizarExe() == null)
            {
                _detalhe = "procurado em: " + string.Join(" | ", DwgUnicoJuntador.Candidatos());
                _Desistir(-1, "o componente do DWG único (Artemis.DwgUnico.exe) não foi encontrado nesta instalação do RaltaTix; reinstale o RaltaTix");
                return;
            }
            if (DwgUnicoJuntador.VersaoAcad(cfg.DwgVersion) == null)
            {
                _Desistir(16, "o DWG único só é gerado nas versões 2010, 2013 e 2018 (escolhida: " + cfg.DwgVersion + ")");
                return;
            }

            try
            {
                // The folder name is PREFIXO_TEMP plus 8 hex digits, for example
                // ArtemisDwgUnico_3f9a1c02. Dispose deletes only folders whose names have this
                // shape.
                string trab = Path.Combine(Path.GetTempPath(), PREFIXO_TEMP + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(trab);
                _trabalho = trab;
            }
            catch (Exception ex)
            {
                _Desistir(-4, "não foi possível criar a pasta temporária da junção (" + ex.Message + ")");
                return;
            }

            _tentandoUnico = true;
        }

        /// <summary>
        /// Exporta uma prancha: para a pasta temporária enquanto o DWG único ainda é tentado,
        /// senão direto como DWG por prancha.
        /// Retorna o texto do erro da prancha, ou null quando deu certo.
        /// </summary>
        public string ExportarPrancha(TFolha folha)
        {
            if (_tentandoUnico)
            {
                // The Imagens folder is snapshotted before the temporary export, so any DWG the
                // export drops there can be told apart from files the user already had.
                var retrato = _RetratoDwg(_PastaImagens);
                try
                {
                    // The index in the selected list is the key for the temporary files. Concluir
                    // and _Juntar rely on every index from 0 to Count-1 being present, so a sheet
                    // outside the list stops the single-file attempt.
                    int idx = _folhas.IndexOf(folha);
                    if (idx < 0) throw new InvalidOperationException("prancha fora da lista selecionada");

                    // Each sheet gets its own subfolder (f001, f002, ...) so same-named exports
                    // from different sheets cannot overwrite each other. _seq only grows and is
                    // never reused.
                    string pasta = Path.Combine(_trabalho, "f" + (++_seq).ToString("000"));
                    Directory.CreateDirectory(pasta);
                    ExportSettings f2 = _cfg.Clonar();
                    // The temporary files are always written as 2018. The version the user chose
                    // is applied only when the files are merged (_cfg.DwgVersion is passed to
                    // Juntar).
                    f2.DwgVersion = ACADVersion.R2018; // temporária: formato mais novo
                    _naTemporaria[idx] = _paraTemporaria(folha, f2, pasta);
                    return null;
                }
                catch (Exception ex)
                {
                    // Exceptions are not rethrown; the method falls through and exports this same
                    // sheet per sheet, so one failure does not lose the sheet.
                    _Desistir(-3, "a prancha " + _Numero(folha) + " falhou no export do Revit (" + (ex.Message ?? "").Trim().TrimEnd('.') + ")");
                }
                finally
                {
                    _RecolherSobras(retrato);
                }
            }

            return _EntregarPorPrancha(folha);
        }

        /// <summary>Faz a junção com as folhas que estão na temporária ou, se ela não for possível, entrega os DWG por prancha que ainda faltavam.</summary>
        public List<string> Concluir(Action<int, int, string> progresso, Func<bool> cancelado)
        {
            var msgs = new List<string>();
            if (!UnicoPedido) return msgs;

            try
            {
                // A cancel before anything starts returns without the per-sheet fallback, so
                // sheets still in the temporary folder are not delivered.
                if (_Pediu(cancelado))
                {
                    Cancelado = true;
                    return msgs;
                }

                if (_tentandoUnico)
                {
                    // Se alguma prancha não tem DWG na temporária, a junção não é feita
                    var faltando = Enumerable.Range(0, _folhas.Count).Where(i => !_naTemporaria.ContainsKey(i)).ToList();
                    // Only up to four sheet numbers are listed, with "..." when more are missing,
                    // which keeps the reason on one line.
                    if (faltando.Count > 0)
                        _Desistir(-3, faltando.Count + " prancha(s) não chegaram à pasta temporária (" + string.Join(", ", faltando.Take(4).Select(i => _Numero(_folhas[i]))) + (faltando.Count > 4 ? "..." : "") + ")");
                    else
                    {
                        var res = _Juntar(progresso, cancelado);
                        if (res.Ok)
                        {
                            UnicoGerado = true;
                            // Clearing this marks that nothing is pending. Without it the
                            // per-sheet route below would not run on success anyway, because of
                            // the return, but the map would still hold the temporary paths.
                            _naTemporaria.Clear(); // as folhas viraram um DWG único
                            msgs.Add("OK: 1 DWG único (" + res.Folhas + " folhas) em\n   " + res.Arquivo);
                            return msgs;
                        }
                        if (res.Cancelado) { Cancelado = true; return msgs; }
                        _Desistir(res.Codigo, res.Erro);
                    }
                }

                // ---- o jeito "um DWG por prancha" ----
                // As pranchas que estavam na temporária são exportadas de novo, uma por uma, para a pasta de destino.
                var pendentes = _naTemporaria.Keys.OrderBy(i => i).ToList();
                _naTemporaria.Clear();
                for (int n = 0; n < pendentes.Count; n++)
                {
                    if (_Pediu(cancelado)) { Cancelado = true; break; }
                    var folha = _folhas[pendentes[n]];
                    // A failing progress callback is swallowed so it cannot stop the per-sheet
                    // delivery.
                    try { if (progresso != null) progresso(n + 1, pendentes.Count, "DWG único não gerado: exportando 1 DWG por prancha (" + _Numero(folha) + ")"); }
                    catch { }
                    string erro = _EntregarPorPrancha(folha);
                    if (erro != null) msgs.Add(erro);
                }
                // On cancel there is no warning line; Cancelado alone reports the outcome.
                if (!Cancelado) msgs.Add(LinhaAviso());
                return msgs;
            }
            catch (Exception ex)
            {
                _Desistir(1, "erro na junção: falha inesperada (" + ex.Message + ")");
                msgs.Add(LinhaAviso());
                return msgs;
            }
            finally
            {
                // Runs on every exit path, including cancel and early returns, so leftovers are
                // retried and the log is written whatever the outcome.
                _ApagarSobras();
                _GravarLog();
            }
        }

        /// <summary>A linha de ERRO. Deixa explícito que NÃO saiu o DWG único e o que foi gerado no lugar.</summary>
        public string LinhaAviso()
        {
            string motivo = (Motivo ?? "motivo desconhecido").Trim().TrimEnd('.', ' ');
            string lugar = Entregues > 0
                ? Entregues + " DWG por prancha em\n   " + _pastaDwg
                : "nenhum DWG por prancha (veja os erros acima)";
            return "ERRO DWG único:" + " não foi gerado. Motivo: " + motivo + " (código " + Codigo + "). No lugar dele: " + lugar;
        }

        /// <summary>Junta os DWG da temporária no arquivo combinado da pasta de destino.</summary>
        private ResultadoDwgUnico _Juntar(Action<int, int, string> progresso, Func<bool> cancelado)
        {
            string alvo = null; bool jaExistia = false;
            ResultadoDwgUnico r;
            try
            {
                // The combined file takes the first sheet's file name plus " (Combinado)", so this
                // needs at least one sheet. With an empty list the indexing throws and becomes
                // error code 1.
                alvo = Path.Combine(_pastaDwg, _nomeArquivo(_folhas[0]) + SUFIXO_COMBINADO + ".dwg");
                // This is recorded before merging, so that on failure only a file this run created
                // is deleted and an older combined file is left alone.
                jaExistia = File.Exists(alvo);

                var pedido = Enumerable.Range(0, _folhas.Count)
                    .Select(i => new KeyValuePair<string, string>(_naTemporaria[i], _nomeFolha(_folhas[i]))).ToList();

                r = DwgUnicoJuntador.Juntar(pedido, alvo, _cfg.DwgVersion,
                    Path.Combine(_pastaDwg, "Imagens"), _trabalho, progresso, cancelado,
                    _cfg.DwgMaiusculasAcentuadas);
            }
            catch (Exception ex)
            {
                r = new ResultadoDwgUnico { Codigo = 1, Erro = "erro na junção: falha inesperada (" + ex.Message + ")" };
            }
            Juncao = r;
            // Se a junção falhou e o arquivo combinado não existia antes, apaga o que tiver ficado na pasta.
            if (!r.Ok && alvo != null && !jaExistia)
            {
                try { if (File.Exists(alvo)) File.Delete(alvo); } catch { }
            }
            return r;
        }

        /// <summary>Exporta uma prancha direto para a pasta de destino. Devolve o texto do erro, ou null quando o DWG chegou.</summary>
        private string _EntregarPorPrancha(TFolha folha)
        {
            string arquivo = null, antes = null;
            try
            {
                // Leftovers are cleared before exporting into the destination, so the per-sheet
                // export does not run next to stale files in Imagens.
                if (_sobras.Count > 0) _ApagarSobras();
                string nome = _nomeArquivo(folha);
                arquivo = Path.Combine(_pastaDwg, nome + ".dwg");
                antes = _Identidade(arquivo);

                _porPrancha(folha, _cfg); // cria a pasta se não tiver e exporta
            }
            catch (Exception ex)
            {
                return _ErroPrancha(folha, ex.Message);
            }

            // A delivery counts only if the file's identity (creation time, write time, length)
            // changed. An export that silently leaves an old file in place is reported as an
            // error, not counted in Entregues.
            var agora = _Identidade(arquivo);
            if (agora != null && agora != antes) { Entregues++; return null; }

            string emImagens = Path.Combine(_PastaImagens, Path.GetFileName(arquivo));
            return _ErroPrancha(folha, "O DWG da prancha '" + _NomeFolha(folha) + "' foi exportado mas não chegou à pasta de destino (" + arquivo +
                ")" + (antes != null ? "; o arquivo que já estava lá não foi substituído (pode estar aberto em outro programa)" : "") +
                (File.Exists(emImagens) ? "; o DWG exportado ficou em " + emImagens : "") + ".");
        }

        /// <summary>Monta e guarda a linha de erro de uma prancha.</summary>
        private string _ErroPrancha(TFolha folha, string mensagem)
        {
            string linha = "ERRO DWG " + _Numero(folha) + ": " + mensagem;
            _errosPorPrancha.Add(linha);
            return linha;
        }

        private string _PastaImagens { get { return Path.Combine(_pastaDwg ?? "", "Imagens"); } }

        private static Dictionary<string, string> _RetratoDwg(string pasta)
        {
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!Directory.Exists(pasta)) return r;
                foreach (var arquivo in Directory.GetFiles(pasta, "*.dwg"))
                {
                    if (!arquivo.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) continue;
                    r[arquivo] = _Identidade(arquivo);
                }
            }
            catch { }
            return r;
        }

        private static string _Identidade(string arquivo)
        {
            try
            {
                var fi = new System.IO.FileInfo(arquivo);
                if (!fi.Exists) return null;
                // Identity string such as "638400000000000000|638400000000001000|52480". Null
                // means the file is missing or unreadable, so missing before and present after
                // always counts as new.
                return fi.CreationTimeUtc.Ticks + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
            }
            catch { return null; }
        }

        /// <summary>Marca como sobra os DWG novos ou alterados na pasta Imagens e tenta apagá-los.</summary>
        private void _RecolherSobras(Dictionary<string, string> r)
        {
            try
            {
                foreach (var kv in _RetratoDwg(_PastaImagens))
                {
                    string antes;
                    // A file is a leftover if it is new, or if it existed before but its identity
                    // changed. Files unchanged since the snapshot are never touched.
                    if (!r.TryGetValue(kv.Key, out antes) || antes != kv.Value)
                        _sobras.Add(kv.Key);
                }
            }
            catch { }
            _ApagarSobras();
        }

        private void _ApagarSobras()
        {
            foreach (var arquivo in _sobras.ToList())
            {
                try { if (File.Exists(arquivo)) File.Delete(arquivo); }
                catch { }
                // A file stays in _sobras only while it still exists, for example when it is
                // locked. That lets later calls, Concluir and Dispose retry the deletion.
                if (!File.Exists(arquivo)) _sobras.Remove(arquivo);
            }
        }

        private string _NomeFolha(TFolha f) { try { return _nomeFolha != null ? _nomeFolha(f) : _Numero(f); } catch { return _Numero(f); } }
        private void _Desistir(int codigo, string motivo)
        {
            // Only the first reason is kept, so Codigo and Motivo always describe the earliest
            // failure even if later steps fail too. Line breaks are replaced because LinhaAviso
            // and the log both expect Motivo to be a single line.
            if (Motivo == null) { Codigo = codigo; Motivo = (motivo ?? "").Replace("\r", " ").Replace("\n", " "); }
            // Clearing this flag sends every later ExportarPrancha call straight to the per-sheet
            // route, and makes Concluir re-export whatever already reached the temporary folder.
            _tentandoUnico = false;
        }

        private string _Numero(TFolha f) { try { return _numero != null ? _numero(f) : "?"; } catch { return "?"; } }
        private static bool _Pediu(Func<bool> cancelado) { try { return cancelado != null && cancelado(); } catch { return false; } }

        // ----------------------------------------------------------------
        // O log "como saiu"
        // ----------------------------------------------------------------

        private void _GravarLog()
        {
            if (!UnicoPedido || string.IsNullOrEmpty(_caminhoLog)) return;
            // When data output is switched off, no log file is created at all.
            if (!Artemis.SaidaDeDados.Ligada) return; // saída de dados desligada: nada vai ao disco
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("RaltaTix - Exportar Pranchas - DWG unico - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("pasta=" + _pastaDwg);
                sb.AppendLine("pranchas=" + _folhas.Count + " versao=" + _cfg.DwgVersion);
                string resultado = UnicoGerado ? "unico" : (Cancelado ? "cancelado" : "1-dwg-por-prancha");
                sb.AppendLine("resultado=" + resultado + " codigo=" + Codigo + " entregues=" + Entregues);
                if (!string.IsNullOrEmpty(Motivo)) sb.AppendLine("motivo=" + Motivo.Replace("\n", " "));
                if (!string.IsNullOrEmpty(_detalhe)) sb.AppendLine("detalhe=" + _detalhe);
                foreach (string erro in _errosPorPrancha) sb.AppendLine("erro_prancha=" + erro.Replace("\n", " "));
                // Files still listed here are the ones deletion could not remove.
                foreach (string sobra in SobrasEmImagens)
                    sb.AppendLine("sobra_em_imagens=" + sobra + " (preso por outro programa; nova tentativa ao fechar)");
                var j = Juncao;
                if (j != null)
                {
                    sb.AppendLine("juncao: ok=" + j.Ok + " codigo=" + j.Codigo + " motor=" + (j.Motor ?? "-") +
                        " folhas=" + j.Folhas + " bytes=" + j.Bytes + (j.Arquivo != null ? " arquivo=" + j.Arquivo : ""));
                    foreach (string ax in j.Avisos) sb.AppendLine("aviso=" + ax);
                    if (!string.IsNullOrEmpty(j.Relatorio)) { sb.AppendLine("---- relatorio do Artemis.DwgUnico.exe"); sb.Append(j.Relatorio); }
                }
                string diretorio = Path.GetDirectoryName(_caminhoLog);
                if (!string.IsNullOrEmpty(diretorio)) Directory.CreateDirectory(diretorio);
                // The log is overwritten on each run and written as UTF-8 without a BOM.
                File.WriteAllText(_caminhoLog, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { /* log nunca derruba a exportação */ }
        }

        public void Dispose()
        {
            try { _ApagarSobras(); } catch { }
            try
            {
                if (string.IsNullOrEmpty(_trabalho) || !Directory.Exists(_trabalho)) return;
                string f = Path.GetFullPath(_trabalho);
                string tmp = Path.GetFullPath(Path.GetTempPath());
                // só apaga o que tem formato de pasta de trabalho do Artemis dentro do TEMP — nunca raiz sem querer
                if (f.StartsWith(tmp, StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(f.TrimEnd('\\', '/')).StartsWith(PREFIXO_TEMP, StringComparison.Ordinal))
                    Directory.Delete(f, true);
            }
            catch { }
        }
    }
}
