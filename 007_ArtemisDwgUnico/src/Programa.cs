/*
 * Merges a list of drawing sheets into a single DWG file and reports the outcome to a calling
 * add-in. `Main` parses a `juntar` command line into an option dictionary. `_Juntar` reads the
 * tab-separated sheet list, validates the engine, xref policy and output version, and sends the
 * job to the ACadSharp path or the AutoCAD console path. With `auto`, some ACadSharp refusals fall
 * back to AutoCAD when an installation is detected. Progress, warnings, the chosen engine and the
 * final OK or ERRO line go to stdout as pipe-separated lines, while a shared report list collects
 * the same story. Every exception reaching `Main` becomes a `CodigoSaida` exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;

namespace Artemis.DwgUnico
{
    /// <summary>
    /// Entrada do Artemis.DwgUnico.exe, chamado pelo add-in (ExportarPranchas.DwgUnicoJuntador):
    /// juntar --saida X --lista L --motor auto|acadsharp|accore --xref recusar|manter --versao AC1024|AC1027|AC1032
    ///        --trabalho T --pasta-imagens P --relatorio R [--sem-acentos] [--checar]
    /// Escreve no stdout as linhas DWGU|PROGRESSO|n|total|rotulo, DWGU|AVISO|..., DWGU|MOTOR|..., DWGU|OK|versao|folhas|bytes
    /// ou DWGU|ERRO|codigo|mensagem, grava o relatorio e sai com um CodigoSaida.
    /// </summary>
    public static class Programa
    {
        /// <summary>
        /// The only accepted `--versao` names. They are checked here before the `Enum.Parse` below,
        /// so that parse only ever sees one of these three.
        /// </summary>
        static readonly string[] Versoes = { "AC1024", "AC1027", "AC1032" };

        public static int Main(string[] args)
        {
            // UTF-8 without a byte-order mark, so no preamble bytes precede the first DWGU line.
            Console.OutputEncoding = new UTF8Encoding(false);
            List<string> relatorio = new List<string> { "Artemis.DwgUnico - relatorio da juncao" };
            // Starts empty so the report lookup after the try still works when `_Argumentos`
            // throws. A usage error therefore writes no report file.
            Dictionary<string, string> op = new Dictionary<string, string>();
            CodigoSaida codigo;
            try
            {
                op = _Argumentos(args);
                codigo = _Juntar(op, relatorio);
            }
            catch (FalhaJuncao f)
            {
                // Caught before the general handler so a `FalhaJuncao` keeps its own code instead
                // of becoming `Interno`.
                codigo = f.Codigo;
                _Erro(codigo, f.Message, relatorio);
            }
            catch (OutOfMemoryException)
            {
                codigo = CodigoSaida.Memoria;
                _Erro(codigo, "memoria insuficiente para juntar estas pranchas", relatorio);
            }
            catch (Exception e)
            {
                codigo = CodigoSaida.Interno;
                _Erro(codigo, e.GetType().Name + ": " + e.Message, relatorio);
            }
            string arquivoRelatorio;
            // The report is written only when `--relatorio` was parsed. A write failure goes to
            // stderr and leaves the exit code unchanged.
            if (op.TryGetValue("relatorio", out arquivoRelatorio))
            {
                try { File.WriteAllLines(arquivoRelatorio, relatorio, new UTF8Encoding(false)); }
                catch (Exception e) { Console.Error.WriteLine("relatorio nao gravado: " + e.Message); }
            }
            // The exit code is the enum's integer value, the same number printed in any ERRO line.
            return (int)codigo;
        }

        static void _Erro(CodigoSaida codigo, string mensagem, List<string> relatorio)
        {
            // A mensagem vai numa linha so: o add-in le o stdout linha a linha.
            string linha = (mensagem ?? "").Replace("\r", " ").Replace("\n", " ");
            Console.WriteLine("DWGU|ERRO|" + (int)codigo + "|" + linha);
            relatorio.Add("ERRO " + (int)codigo + " (" + codigo + "): " + linha);
        }

        /// <summary>Verbo "juntar" e pares "--nome valor"; --sem-acentos e --checar nao tem valor.</summary>
        static Dictionary<string, string> _Argumentos(string[] args)
        {
            // The verb must be the first argument; anything else, including no arguments, is a
            // usage error.
            if (args.Length == 0 || args[0] != "juntar")
                throw new FalhaJuncao(CodigoSaida.Uso, "Uso: juntar --saida X --lista L --trabalho T [--motor auto] [--xref recusar] [--versao AC1032] [--pasta-imagens P] [--relatorio R] [--sem-acentos] [--checar]");
            Dictionary<string, string> op = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                // A bare value not preceded by a `--name` is rejected, so values cannot be given
                // positionally.
                if (!args[i].StartsWith("--")) throw new FalhaJuncao(CodigoSaida.Uso, "Argumento inesperado: " + args[i]);
                string nome = args[i].Substring(2);
                // Valueless flags are stored as empty strings; later code tests only their
                // presence with `ContainsKey`.
                if (nome == "sem-acentos" || nome == "checar") { op[nome] = ""; continue; }
                if (i + 1 >= args.Length) throw new FalhaJuncao(CodigoSaida.Uso, "Falta o valor de --" + nome);
                // Consumes the next argument as the value. A repeated flag overwrites the earlier
                // one, so `--motor accore --motor auto` ends as `auto`.
                op[nome] = args[++i];
            }
            // Required options must also be non-empty, so `--saida ""` fails here.
            foreach (string obrigatorio in new[] { "saida", "lista", "trabalho" })
                if (!op.ContainsKey(obrigatorio) || op[obrigatorio].Length == 0)
                    throw new FalhaJuncao(CodigoSaida.Uso, "Falta --" + obrigatorio);
            return op;
        }

        static string _Opcao(Dictionary<string, string> op, string nome, string padrao)
        {
            string v;
            // An empty value falls back to the default, so `--motor ""` behaves as `auto`.
            return op.TryGetValue(nome, out v) && v.Length > 0 ? v : padrao;
        }

        /// <summary>Lista do add-in: uma prancha por linha, "caminho&lt;TAB&gt;rotulo", UTF-8.</summary>
        static List<FolhaEntrada> _Lista(string arquivo)
        {
            if (!File.Exists(arquivo))
                throw new FalhaJuncao(CodigoSaida.Entrada, "Lista de pranchas nao encontrada: " + arquivo);
            List<FolhaEntrada> folhas = new List<FolhaEntrada>();
            foreach (string linha in File.ReadAllLines(arquivo, Encoding.UTF8))
            {
                // Blank or whitespace-only lines are skipped, so a trailing newline adds no sheet.
                if (linha.Trim().Length == 0) continue;
                // Splits only at the first tab, so a label may itself contain tabs.
                string[] p = linha.Split(new[] { '\t' }, 2);
                string caminho = p[0].Trim();
                // Without a usable label, the file name is used: `C:\p\A-01.dwg` gives the layout
                // name `A-01`.
                string rotulo = p.Length > 1 && p[1].Trim().Length > 0 ? p[1].Trim() : Path.GetFileNameWithoutExtension(caminho);
                folhas.Add(new FolhaEntrada { Caminho = caminho, NomeLayout = rotulo });
            }
            return folhas;
        }

        static CodigoSaida _Juntar(Dictionary<string, string> op, List<string> relatorio)
        {
            List<FolhaEntrada> folhas = _Lista(op["lista"]);
            string motor = _Opcao(op, "motor", "auto");
            if (motor != "auto" && motor != "acadsharp" && motor != "accore")
                throw new FalhaJuncao(CodigoSaida.Uso, "--motor deve ser auto, acadsharp ou accore: " + motor);
            PoliticaXref xref;
            string xrefTexto = _Opcao(op, "xref", "recusar");
            // Parsing ignores case, so `Recusar` is accepted. `IsDefined` rejects numeric text
            // such as `7` that `TryParse` would turn into an unnamed enum value.
            if (!Enum.TryParse(xrefTexto, true, out xref) || !Enum.IsDefined(typeof(PoliticaXref), xref))
                throw new FalhaJuncao(CodigoSaida.Uso, "--xref deve ser recusar ou manter: " + xrefTexto);
            string versaoTexto = _Opcao(op, "versao", "AC1032");
            if (!Versoes.Contains(versaoTexto))
                throw new FalhaJuncao(CodigoSaida.Uso, "--versao deve ser " + string.Join(", ", Versoes) + ": " + versaoTexto);
            ACadVersion versao = (ACadVersion)Enum.Parse(typeof(ACadVersion), versaoTexto);
            string saida = op["saida"];
            string trabalho = op["trabalho"];
            // Creates the work folder up front. The ACadSharp path passes it to
            // `Publicacao.Gravar`, and the accore path uses its `accore` subfolder.
            Directory.CreateDirectory(trabalho);

            OpcoesJuncao opcoes = new OpcoesJuncao
            {
                Xref = xref,
                Versao = versao,
                PastaOrigemImagens = _Opcao(op, "pasta-imagens", null),
                Progresso = (i, n, texto) => Console.WriteLine("DWGU|PROGRESSO|" + i + "|" + n + "|" + texto),
                Aviso = s =>
                {
                    // Each warning goes both to stdout for the add-in and into the report.
                    Console.WriteLine("DWGU|AVISO|" + s);
                    relatorio.Add("AVISO: " + s);
                }
            };
            // Carries the version text that `_Concluir` prints in the OK line.
            ResultadoJuncao res = new ResultadoJuncao { Versao = versaoTexto };
            relatorio.Add("saida: " + saida);
            relatorio.Add("versao: " + versaoTexto + "  xref: " + xref + "  pranchas: " + folhas.Count);

            // Both `acadsharp` and `auto` try ACadSharp first; only `accore` skips it.
            if (motor != "accore")
            {
                try
                {
                    // Accents are applied unless `--sem-acentos` was given.
                    return _JuntarACadSharp(folhas, saida, trabalho, versao, opcoes, res, !op.ContainsKey("sem-acentos"), op.ContainsKey("checar"), relatorio);
                }
                catch (FalhaJuncao f) when (motor == "auto" && (f.Codigo == CodigoSaida.XrefPrecisaBind || f.Codigo == CodigoSaida.Versao || f.Codigo == CodigoSaida.Geometria))
                {
                    // So o AutoCAD junta essa prancha; sem ele, a recusa sai com o proprio codigo.
                    if (AccoreConsole.Detectar().Count == 0) throw;
                    // The fallback happens only for `auto` and only for the three filtered codes.
                    // Any other failure, or no AutoCAD detected, propagates to `Main`.
                    opcoes.Aviso("sem o AutoCAD nao deu (" + f.Message + "); juntando pelo AutoCAD");
                }
            }
            return _JuntarAccore(folhas, saida, trabalho, versao, opcoes, res, op.ContainsKey("checar"), relatorio);
        }

        static CodigoSaida _JuntarACadSharp(List<FolhaEntrada> folhas, string saida, string trabalho, ACadVersion versao, OpcoesJuncao opcoes,
            ResultadoJuncao res, bool acentos, bool checar, List<string> relatorio)
        {
            // The engine line is printed before any work, so the add-in knows which engine
            // produced later lines.
            Console.WriteLine("DWGU|MOTOR|acadsharp");
            relatorio.Add("motor: acadsharp");
            string tmp = null;
            try
            {
                CadDocument doc = new JuncaoDwg(opcoes).Montar(folhas, saida, res);
                if (acentos) relatorio.Add(MaiusculasAcentuadas.Aplicar(doc).Resumo());
                // Counts are taken from the in-memory document before writing; they are the
                // expected values for the reread check.
                SortedDictionary<string, int> esperado = Releitura.Contar(doc);

                // The write step is reported as n of n, after the per-sheet progress.
                opcoes.Progresso(folhas.Count, folhas.Count, "Gravando o DWG unico");
                Stopwatch sw = Stopwatch.StartNew();
                // Writes to a temporary path inside the work folder. `tmp` is kept so the
                // `finally` can remove it.
                tmp = Publicacao.Gravar(doc, versao, trabalho);
                res.MsGravacao = sw.ElapsedMilliseconds;
                res.SoltarDocumento();
                doc = null;

                // Releitura: o arquivo gravado tem que trazer tudo o que foi montado.
                sw.Restart();
                // Reads the written file back and compares its counts with the assembled ones. Any
                // difference aborts before publication.
                List<string> diferencas = Releitura.Diferencas(esperado, Releitura.Contar(JuncaoDwg.Ler(tmp)));
                res.MsReleitura = sw.ElapsedMilliseconds;
                res.Checagens.Add("releitura: " + Releitura.Total(esperado) + " entidades, " + (diferencas.Count == 0 ? "igual ao montado" : string.Join("; ", diferencas)));
                if (diferencas.Count > 0)
                    throw new FalhaJuncao(CodigoSaida.Checagem, "O DWG unico relido nao bate com o montado (nada foi publicado): " + string.Join("; ", diferencas.Take(8)));
                // Publication happens only after a matching reread, and the returned byte count
                // feeds the OK line.
                res.Bytes = Publicacao.Publicar(tmp, saida);
            }
            finally
            {
                // Runs on success and failure alike. `tmp` is still null if assembly failed before
                // writing, and the per-sheet report is recorded either way.
                Publicacao.TentarApagar(tmp);
                _Relatorio(res, relatorio);
            }
            return _Concluir(folhas, saida, res, checar, relatorio);
        }

        static CodigoSaida _JuntarAccore(List<FolhaEntrada> folhas, string saida, string trabalho, ACadVersion versao, OpcoesJuncao opcoes,
            ResultadoJuncao res, bool checar, List<string> relatorio)
        {
            // Detection runs again here, and the first installation found is the one used.
            List<AutoCadInstalado> instalados = AccoreConsole.Detectar();
            if (instalados.Count == 0)
                throw new FalhaJuncao(CodigoSaida.SemAutoCad, "O AutoCAD (accoreconsole.exe) nao foi encontrado neste computador.");
            Console.WriteLine("DWGU|MOTOR|accore");
            relatorio.Add("motor: accore " + instalados[0]);
            List<string> usados = new List<string>();
            // The shared `usados` list keeps the sanitized names distinct across sheets, each
            // limited to 255 characters.
            List<string> nomes = folhas.Select(f => JuncaoDwg.SanitizarNomeLayout(f.NomeLayout, usados, 255)).ToList();
            // O add-in mata o accore pelo <trabalho>\accore\accore.pid quando o usuario cancela.
            JuncaoAccore accore = new JuncaoAccore(instalados[0], opcoes, JuncaoAccore.VersaoSaveAs(versao), Path.Combine(trabalho, "accore"));
            // Fills `res.Layouts`, which is then written to the report.
            string unico = accore.Juntar(folhas, nomes, res.Layouts);
            relatorio.AddRange(accore.Renomeados);
            res.Bytes = Publicacao.Publicar(unico, saida);
            relatorio.Add("layouts: " + string.Join(" | ", res.Layouts));
            return _Concluir(folhas, saida, res, checar, relatorio);
        }

        /// <summary>No modo de checagem relê o DWG publicado e o confere, folha a folha, com as pranchas.</summary>
        static CodigoSaida _Concluir(List<FolhaEntrada> folhas, string saida, ResultadoJuncao res, bool checar, List<string> relatorio)
        {
            // `Verificar` runs only when `--checar` was given, because the `&&` short-circuits.
            // Its sheet-by-sheet comparison uses the source paths.
            if (checar && !Verificar.Rodar(saida, folhas.Select(f => f.Caminho).ToList()))
                throw new FalhaJuncao(CodigoSaida.Checagem, "A checagem do DWG unico contra as pranchas divergiu (detalhes no stdout).");
            relatorio.Add("gravado: " + saida + " (" + res.Bytes + " bytes)");
            // Output format is `DWGU|OK|version|sheet count|bytes`.
            Console.WriteLine("DWGU|OK|" + res.Versao + "|" + folhas.Count + "|" + res.Bytes);
            return CodigoSaida.Ok;
        }

        static void _Relatorio(ResultadoJuncao res, List<string> relatorio)
        {
            // One summary line per sheet, followed by its renamed items and failures as indented
            // lines.
            foreach (FolhaRelatorio f in res.Folhas)
            {
                relatorio.Add("prancha " + f.Indice + ": " + f.Arquivo + " -> " + f.Layout + " | model " + f.ModelCopiadas + " de " + f.ModelFonte
                    + " (" + f.ModelFalhas + " falhas), papel " + f.PapelCopiadas + " (" + f.PapelFalhas + " falhas), viewports " + f.Viewports
                    + ", deslocamento " + JuncaoDwg.F(f.Deslocamento) + ", " + f.MsLeitura + "+" + f.MsCopia + " ms, " + f.MemMB + " MB");
                foreach (string r in f.Renomeadas) relatorio.Add("  " + r);
                foreach (string r in f.Falhas) relatorio.Add("  falha: " + r);
            }
            foreach (string c in res.Checagens) relatorio.Add(c);
            // The layouts line is skipped when no layouts were recorded.
            if (res.Layouts.Count > 0) relatorio.Add("layouts: " + string.Join(" | ", res.Layouts));
            relatorio.Add("gravacao " + res.MsGravacao + " ms, releitura " + res.MsReleitura + " ms");
        }
    }
}
