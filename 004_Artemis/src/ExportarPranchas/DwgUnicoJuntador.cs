using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    // "DWG único": junta as pranchas recém-exportadas num único DWG por meio de um executável à parte.
    // Este é o lado do add-in: acha o executável, grava a lista das folhas na ordem de impressão, chama o
    // processo e interpreta as linhas "DWGU|..." que ele escreve no stdout.
    public static class DwgUnicoJuntador
    {
        // Códigos de saída do executável.
        public const int OK = 0;
        /// <summary>
        /// Exit codes from 1 to 17 are the ones the helper program returns; _Mensagem turns each
        /// known code into the message shown to the user.
        /// </summary>
        public const int INTERNO = 1;
        public const int USO = 2;
        public const int ENTRADA = 3;
        public const int XREF = 10;
        public const int MEMORIA = 11;
        public const int CHECAGEM = 12;
        public const int GRAVACAO = 13;
        public const int SEM_AUTOCAD = 14;
        public const int AUTOCAD = 15;
        public const int VERSAO = 16;
        public const int GEOMETRIA = 17;
        // códigos só do lado C#: não vêm do executável
        public const int SEM_COMPONENTE = -1;
        /// <summary>
        /// Negative codes cannot come from the helper, so they never collide with its exit codes.
        /// </summary>
        public const int NAO_EXECUTOU = -2;
        public const int PRANCHA_FALHOU = -3;
        public const int PASTA_TEMPORARIA = -4;

        public const string NOME_EXE = "Artemis.DwgUnico.exe";

        // Ano da pasta de addins do Revit onde o executável também é procurado.
        const string ANO = "2027";

        // Onde procurar o executável, em ordem:
        //  1. DwgUnico\Artemis.DwgUnico.exe ao lado da dll deste assembly;
        //  2. pasta de addins do ANO (%AppData%\Autodesk\Revit\Addins\{ANO}\RaltaTix\DwgUnico).
        public static List<string> Candidatos()
        {
            List<string> c = new List<string>();
            try
            {
                // Location may be empty, for example when the assembly was loaded from bytes; the
                // add-in folder candidate is then skipped and only the AppData one remains.
                string onde = typeof(DwgUnicoJuntador).Assembly.Location;
                if (!String.IsNullOrEmpty(onde))
                    c.Add(Path.Combine(Path.GetDirectoryName(onde), "DwgUnico", NOME_EXE));
            }
            catch { }
            c.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", ANO, "RaltaTix", "DwgUnico", NOME_EXE));
            return c;
        }

        /// <summary>
        /// Returns the first candidate that exists, in the order Candidatos gives; null when none
        /// is found. Errors while probing a path are swallowed so the next candidate is still
        /// tried.
        /// </summary>
        public static String LocalizarExe()
        {
            foreach (String c in Candidatos())
            {
                try { if (File.Exists(c)) return c; }
                catch { }
            }
            return null;
        }

        // Código da versão de DWG passado em --versao; só 2010, 2013 e 2018 são aceitas (as demais dão null).
        public static String VersaoAcad(ACADVersion v)
        {
            if (v == ACADVersion.R2010) return "AC1024";
            if (v == ACADVersion.R2013) return "AC1027";
            if (v == ACADVersion.R2018) return "AC1032";
            return null;
        }

        public static ResultadoDwgUnico Juntar(IList<KeyValuePair<string, string>> folhas, string saidaFinal,
            ACADVersion versao, string pastaImagens, string pastaTrabalho,
            Action<int, int, string> progresso, Func<bool> cancelado)
        {
            return Juntar(folhas, saidaFinal, versao, pastaImagens, pastaTrabalho, progresso, cancelado, true);
        }

        // Junta as folhas num único DWG em saidaFinal. folhas: DWG de cada prancha e seu rótulo, na ordem de
        // impressão. pastaTrabalho: pasta temporária desta junção (lista, relatório e trabalho do executável).
        // progresso(feitas, total, rotulo): chamado fora da thread do Revit quando o executável emite
        // "DWGU|PROGRESSO|...". cancelado(): consultado enquanto o executável roda; null desativa.
        // acentos: false pede ao executável que grave o DWG sem as maiúsculas acentuadas (--sem-acentos).
        public static ResultadoDwgUnico Juntar(IList<KeyValuePair<string, string>> folhas, string saidaFinal,
            ACADVersion versao, string pastaImagens, string pastaTrabalho,
            Action<int, int, string> progresso, Func<bool> cancelado, bool acentos)
        {
            // Folhas starts as the requested count and is overwritten by the helper's own count
            // only on success.
            ResultadoDwgUnico res = new ResultadoDwgUnico { Folhas = folhas.Count };
            string exe = LocalizarExe();
            if (exe == null)
                { res.Codigo = DwgUnicoJuntador.SEM_COMPONENTE; res.Erro = "o componente do DWG único (" + DwgUnicoJuntador.NOME_EXE + ") não foi encontrado nesta instalação do RaltaTix; reinstale o RaltaTix"; return res; }
            string versaoAcad = VersaoAcad(versao);
            if (versaoAcad == null)
                { res.Codigo = DwgUnicoJuntador.VERSAO; res.Erro = "o DWG único só é gerado nas versões 2010, 2013 e 2018 (escolhida: " + versao.ToString() + ")"; return res; }

            // The list file must use no BOM, so the helper reads the first path without stray
            // bytes in front of it.
            Directory.CreateDirectory(pastaTrabalho);
            string listaPath = Path.Combine(pastaTrabalho, "lista.txt");   // UTF-8 sem BOM
            // Each line is "path<TAB>label". Tabs and line breaks in the label become spaces so
            // one sheet stays one line with exactly one tab; a null label becomes empty.
            File.WriteAllLines(listaPath, folhas.Select(f => f.Key + "\t" + (f.Value ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ")), new UTF8Encoding(false));

            String trabalhoExe = Path.Combine(pastaTrabalho, "juncao");
            StringBuilder args = new StringBuilder();
            // Every path goes through Q, which strips trailing backslashes so a closing quote is
            // not escaped by them on the command line.
            args.Append("juntar --saida ").Append(Q(saidaFinal)).Append(" --lista ").Append(Q(listaPath))
                .Append(" --motor auto --xref recusar --versao ").Append(versaoAcad)
                .Append(" --trabalho ").Append(Q(trabalhoExe))
                .Append(" --pasta-imagens ").Append(Q(pastaImagens))
                .Append(" --relatorio ").Append(Q(Path.Combine(pastaTrabalho, "relatorio.txt")));
            if (!acentos) args.Append(" --sem-acentos");

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.Arguments = args.ToString();
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Must match the helper's UTF-8 output, or accented labels in PROGRESSO and ERRO lines
            // come through garbled.
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.WorkingDirectory = pastaTrabalho;

            String erroLinha = null, okLinha = null;
            int? codigoLinha = null;
            StringBuilder stderr = new StringBuilder();   // diagnóstico para a mensagem de erro
            // The output and error handlers run on pool threads, so every shared field they write
            // is set under this lock.
            Object trava = new Object();
            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo = psi;
                    proc.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data == null) return;
                        // Labels may themselves contain '|', so fields past the fixed ones are
                        // joined back with '|' instead of being cut off.
                        String[] p = e.Data.Split('|');
                        if (p.Length < 2 || p[0] != "DWGU") return;
                        switch (p[1])
                        {
                            case "PROGRESSO":        // DWGU|PROGRESSO|{feitas}|{total}|{rótulo}
                                if (p.Length >= 5 && int.TryParse(p[2], out int pf) && int.TryParse(p[3], out int pt))
                                {
                                    // An exception in the caller's progress callback is swallowed
                                    // so it cannot stop the reading of the output.
                                    try { progresso?.Invoke(pf, pt, String.Join("|", p.Skip(4))); }
                                    catch { }
                                }
                                break;
                            case "AVISO":
                                lock (trava) res.Avisos.Add(String.Join("|", p.Skip(2)));
                                break;
                            case "MOTOR":
                                lock (trava) res.Motor = p.Length > 2 ? p[2] : null;
                                break;
                            case "OK":
                                lock (trava) { okLinha = e.Data; }
                                break;
                            case "ERRO":
                                lock (trava)
                                {
                                    // ERRO line layout is DWGU|ERRO|{code}|{message}. The line's
                                    // code is kept, but the message is chosen from the process
                                    // exit code.
                                    if (p.Length > 2 && int.TryParse(p[2], out int codigo)) codigoLinha = codigo;
                                    erroLinha = String.Join("|", p.Skip(3));
                                }
                                break;
                        }
                    };
                    // lido de forma assíncrona para o pipe do stderr não encher e travar o executável
                    proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (trava) { if (stderr.Length < 4000) stderr.AppendLine(e.Data); } };
                    proc.Start();
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    // Polls every 200 ms so a cancel request is noticed while the helper is still
                    // running.
                    while (!proc.WaitForExit(200))
                    {
                        if (cancelado != null && cancelado())
                        {
                            try { proc.Kill(); } catch { }
                            try { proc.WaitForExit(5000); } catch { }
                            // o accore iniciado pelo executável pode continuar aberto segurando os arquivos da pasta de trabalho
                            _MatarAccore(trabalhoExe);
                            // After a kill or a failure, leftover "<output>.part-*" files next to
                            // the output are deleted; the final file itself is not touched.
                            _LimparPartes(saidaFinal);
                            res.Cancelado = true;
                            res.Erro = "cancelado pelo usuário";
                            return res;
                        }
                    }
                    // The parameterless WaitForExit waits for the async readers to reach end of
                    // stream; WaitForExit(200) returning true does not guarantee that.
                    proc.WaitForExit();   // garante o flush das leituras assíncronas antes de inspecionar codigoLinha/okLinha
                    res.Codigo = proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                _LimparPartes(saidaFinal);
                res.Codigo = DwgUnicoJuntador.NAO_EXECUTOU;
                res.Erro = "o componente do DWG único não pôde ser executado (" + ex.Message + ")";
                return res;
            }

            // o relatório do executável (relatorio.txt na pasta de trabalho) segue no resultado
            res.Relatorio = _LerRelatorio(pastaTrabalho);

            // Success needs all three: exit code 0, an OK line, and the output file on disk. Exit
            // 0 without them falls through to the OK branch of _Mensagem.
            if (res.Codigo == 0 && okLinha != null && File.Exists(saidaFinal))
            {
                string[] d = okLinha.Split('|');
                // OK line layout is DWGU|OK|?|{sheets}|{bytes}; fields that are missing or not
                // numeric leave the earlier values in place.
                if (d.Length > 4 && long.TryParse(d[4], out long bytes)) res.Bytes = bytes;
                if (d.Length > 3 && int.TryParse(d[3], out int folhasUnidas)) res.Folhas = folhasUnidas;
                res.Ok = true;
                res.Arquivo = saidaFinal;
                return res;
            }
            _LimparPartes(saidaFinal);
            res.Ok = false;
            res.Erro = _Mensagem(res.Codigo, erroLinha, stderr.ToString());
            return res;
        }

        public static String CaminhoLog
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "exportar_pranchas_dwg_unico.log");

        private static String _LerRelatorio(String pastaTrabalho)
        {
            try
            {
                String p = Path.Combine(pastaTrabalho, "relatorio.txt");
                return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null;
            }
            catch { return null; }
        }

        private static String _Mensagem(int codigo, String doExe, String stderr)
        {
            // The helper's detail is appended as ": detail", with trailing dots and spaces trimmed
            // so the sentence does not end in a doubled period.
            String extra = String.IsNullOrWhiteSpace(doExe) ? "" : ": " + doExe.Trim().TrimEnd('.', ' ');
            switch (codigo)
            {
                case DwgUnicoJuntador.XREF: return "precisa do AutoCAD — uma das pranchas só sai do Revit com as vistas como referência externa (xref), e só o AutoCAD instalado consegue embuti-las no arquivo único" + extra;
                case DwgUnicoJuntador.GEOMETRIA: return "precisa do AutoCAD — uma das pranchas tem geometria (sólidos 3D, regiões, multileaders) que só o AutoCAD instalado consegue levar para o arquivo único" + extra;
                case DwgUnicoJuntador.SEM_AUTOCAD: return "precisa do AutoCAD — esta junção só é feita com o AutoCAD instalado, e ele não foi encontrado neste computador";
                case DwgUnicoJuntador.MEMORIA: return "memória insuficiente neste computador para juntar estas pranchas num arquivo só";
                case DwgUnicoJuntador.CHECAGEM: return "erro na junção — a conferência do arquivo único encontrou um problema" + extra;
                case DwgUnicoJuntador.GRAVACAO: return "erro na junção — não foi possível gravar o arquivo único na pasta de destino" + extra;
                case DwgUnicoJuntador.AUTOCAD: return "erro na junção pelo AutoCAD" + extra;
                case DwgUnicoJuntador.VERSAO: return "versão de DWG que o arquivo único não suporta" + extra;
                case DwgUnicoJuntador.ENTRADA: return "erro na junção — não consegui ler o DWG de uma das pranchas" + extra;
                case DwgUnicoJuntador.OK: return "erro na junção — o componente terminou sem gravar o arquivo único" + extra;
                default:
                    // For unknown codes, stderr is shown cut to 300 characters; capture was
                    // already capped near 4000.
                    String s = (stderr ?? "").Trim();
                    return "erro na junção — o componente do DWG único falhou" + extra +
                        (s.Length > 0 ? " [" + (s.Length > 300 ? s.Substring(0, 300) + "..." : s) + "]" : "");
            }
        }

        /// <summary>
        /// A null value becomes "" so the flag still gets an argument.
        /// </summary>
        private static String Q(String s) => "\"" + (s ?? "").TrimEnd('\\') + "\"";

        private static void _LimparPartes(String saidaFinal)
        {
            try
            {
                String pasta = Path.GetDirectoryName(saidaFinal);
                String prefixo = Path.GetFileName(saidaFinal) + ".part-";
                foreach (String f in Directory.GetFiles(pasta, prefixo + "*"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }

        // Mata o accore apontado pelo pid file da pasta trabalho, só se o processo ainda for o accoreconsole.exe – nunca o AutoCAD aberto pelo usuário.
        private static void _MatarAccore(String trabalhoExe)
        {
            try
            {
                // Only the process whose id is in this file is a candidate, and only if its name
                // is still accoreconsole, since the id may have been reused after that process
                // ended.
                String pid = Path.Combine(trabalhoExe, "accore", "accore.pid");
                if (!File.Exists(pid)) return;
                if (!int.TryParse(File.ReadAllText(pid).Trim(), out int id)) return;
                using (Process p = Process.GetProcessById(id))
                    if (String.Equals(p.ProcessName, "accoreconsole", StringComparison.OrdinalIgnoreCase))
                        p.Kill();
            }
            catch { }
        }
    }
}
