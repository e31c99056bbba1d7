/*
 * Builds a purchase list from the active document in one call. _Executar turns every level into a
 * floor band and passes the bands, with the categories in CATS, to
 * ListaMateriaisBackend.GerarLista, which returns the tallied materials through its aoApurar
 * callback. That tally goes to MotorCompra.Montar. The resulting cart is written by the CSV, JSON
 * and .xls writers under one shared base path. A stage that fails or comes back empty ends the run
 * with a warning dialog; a full run ends with a summary dialog and the output folder opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.TelaCarregamento;

namespace ListaMateriaisCore
{
    /// <summary>
    /// One-click do "Compras do Meu Jeito": usa o projeto ATIVO, apura os hidráulicos
    /// e deixa a lista de compra (CSV, JSON e .xls) ao lado do arquivo.
    /// </summary>
    public static class ComprasUmClique
    {
        /// <summary>
        /// Categories handed to the backend for the tally: pipes, pipe fittings, pipe accessories,
        /// plumbing fixtures and mechanical equipment.
        /// </summary>
        private static readonly BuiltInCategory[] CATS = new BuiltInCategory[]
        {
            BuiltInCategory.OST_PipeCurves,        BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,     BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_MechanicalEquipment
        };
        /// <summary>
        /// Ponto de entrada. Roda o motor mostrando a tela de andamento; qualquer falha
        /// vira um aviso simples em português, nunca um crash cru.
        /// </summary>
        public static void Executar(UIApplication uiapp)
        {
            try { _Executar(uiapp); }
            catch (Exception ex)
            {
                try { _Aviso("Não consegui gerar a lista de compra.\n\n" + ex.GetType().Name + ": " + ex.Message); }
                catch { /* nem o aviso funciona */ }
            }
        }

        private static void _Executar(UIApplication uiapp)
        {
            // Any missing link in the chain (no application, no active document, no document)
            // stops the run with a warning before the model is read.
            if (uiapp == null || uiapp.ActiveUIDocument == null || uiapp.ActiveUIDocument.Document == null)
            {
                _Aviso("Abra um projeto antes de gerar a lista de compra.");
                return;
            }

            var doc = uiapp.ActiveUIDocument.Document;

            // 1 nível por PAVIMENTO, do mais alto até o mais baixo.
            // Cada pavimento vai da elevação do nível até a do nível de cima; o último
            // fecha com 3 m de altura.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level))
                             .Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0)
            {
                _Aviso("Este projeto não tem níveis — não dá para apurar por pavimento.");
                return;
            }
            // 3 m in feet (3 / 0.3048). Only the topmost band uses it, because it has no level
            // above to close it.
            const double DEFAULT_H = 9.84252; // 3 m — pés

            var niveisNodes = new List<ComprasDoMeuJeito.NivelNode>();
            // Walks from the highest level down, so nodes come out top floor first, and each band
            // ends where the next higher level starts. Example with levels at 0, 10 and 20 ft: the
            // nodes are 20–29.84, 10–20 and 0–10. Two levels at the same elevation give the
            // lower-indexed one a band of zero height.
            for (int i = levels.Count - 1; i >= 0; i--)
            {
                double zMin = levels[i].Elevation;
                double zMax = (i + 1 < levels.Count) ? levels[i + 1].Elevation : zMin + DEFAULT_H;
                niveisNodes.Add(new ComprasDoMeuJeito.NivelNode
                {
                    Name = levels[i].Name,
                    Bounds = new List<ComprasDoMeuJeito.NativeBound>
                    {
                        new ComprasDoMeuJeito.NativeBound { Level = levels[i], ZMin = zMin, ZMax = zMax }
                    }
                });
            }

            var pasta = _PastaDeSaida(doc);
            var nomeBase = _NomeBase(doc);

            // Tela de andamento: cada etapa e o % do motor chegam na página.
            TelaCarregamentoPage tela = null;
            System.Windows.Window win = null;
            // If the progress window cannot be created, both references are nulled. The progress
            // callbacks below then do nothing, and the tally still runs.
            try
            {
                tela = new TelaCarregamentoPage("Compras do Meu Jeito", "Lendo o modelo...");
                win = tela.AbrirComoJanela();
                tela.IniciarCronometroVivo();
            }
            catch { tela = null; win = null; } // sem tela não pode barrar o cálculo

            Dictionary<string, List<ResumoLM>> apurado = null;
            try
            {
                // The two progress lambdas swallow screen errors, so a failing update cannot abort
                // the tally. The result arrives only through aoApurar. If it is never invoked,
                // apurado stays null and the check below reports that no materials were found.
                ListaMateriaisBackend.GerarLista(
                    uiapp, niveisNodes, CATS,
                    false, false, false,
                    pasta, nomeBase,
                    null, null, null, null,
                    etapa => { try { if (tela != null) tela.AtualizarEtapaAtual(etapa); } catch { } },
                    pct => { try { if (tela != null) tela.AtualizarProgresso(pct, null); } catch { } },
                    listarSemEmitir: false,
                    aoApurar: ap => { apurado = ap; });

            }
            catch (Exception ex) { _FecharTela(tela, win); _Aviso("Não consegui apurar os materiais do projeto.\n\n" + ex.Message); return; }
            finally { _FecharTela(tela, win); }

            if (apurado == null || apurado.Count == 0)
            {
                _Aviso("Não encontrei materiais para comprar neste projeto.\n\n"
                       + "Verifique se o modelo tem tubulação e peças nas categorias hidrossanitárias.");
                return;
            }

            // 2) Monta a compra controlada (regra de sobra + quarentena)
            ResultadoCompra res;
            try { res = MotorCompra.Montar(apurado); }
            catch (Exception ex)
            {
                _Aviso("Apurei os materiais, mas falhei ao montar a lista de compra.\n\n" + ex.Message);
                return;
            }

            // An empty cart means every material found went to quarantine, so the message shows
            // the quarantine size.
            if (res.Carrinho.Count == 0)
            {
                _Aviso("Nenhum item chegou à lista de compra.\n\nTodos os "
                       + res.Quarentena.Count + " materiais encontrados precisam de uma confirmação antes de virar compra.");
                return;
            }

            // 3) Grava o carrinho — base única para os três formatos
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            // The invariant-culture timestamp keeps digits and order fixed whatever the user's
            // locale. Each writer appends its own extension to this stem, giving name +
            // "_compras_" + yyyyMMdd_HHmmss + extension.
            string baseArq = Path.Combine(pasta, nomeBase + "_compras_" + ts);

            IEscritorCarrinho[] esc =
            {
                new EscritorCsvCarrinho(),
                new EscritorJsonCarrinho(),
                new EscritorXlsCarrinho()
            };

            var gravados = new List<string>();
            var falhas   = new List<string>();
            // Each writer runs in its own try, so one failing format does not stop the others. A
            // failure is recorded as its extension plus the exception message.
            foreach (var e in esc)
            {
                try
                {
                    string caminho = baseArq + e.Extensao;
                    e.Escrever(res, caminho, nomeBase);
                    gravados.Add(Path.GetFileName(caminho));
                }
                catch (Exception ex) { falhas.Add(e.Extensao + " (" + ex.Message + ")"); }
            }

            // The run is reported as failed only when no file was written. Partial failures are
            // listed in the summary instead.
            if (gravados.Count == 0)
            {
                _Aviso("Montei a lista com " + res.Carrinho.Count
                       + " itens, mas não consegui gravar nenhum arquivo em:\n" + pasta
                       + "\n\n" + string.Join("\n", falhas.ToArray()));
                return;
            }

            _Resumo(res, pasta, gravados, falhas);
            _AbrirPasta(pasta);
        }

        // ---------------------------------------------------------------

        /// <summary>Pasta do arquivo aberto; se o projeto ainda não foi salvo, a pasta "Documentos" do usuário.</summary>
        private static string _PastaDeSaida(Document doc)
        {
            // An unsaved project has an empty PathName. That case, a folder that no longer exists,
            // and any exception all fall back to the user's Documents folder.
            try
            {
                var caminho = doc.PathName;
                if (!string.IsNullOrWhiteSpace(caminho))
                {
                    var pasta = Path.GetDirectoryName(caminho);
                    if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta)) return pasta;
                }
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>Nome do projeto para usar no arquivo — sem caracteres que o Windows não aceita.</summary>
        private static string _NomeBase(Document doc)
        {
            // Tries the saved file name without extension first, then the document title, then the
            // literal Projeto. Invalid file-name characters become underscores and the result is
            // trimmed, so "Casa: A " gives "Casa_ A".
            string nome = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(doc.PathName))
                    nome = Path.GetFileNameWithoutExtension(doc.PathName);
                else if (doc.Title != null)
                    nome = doc.Title;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(nome)) nome = "Projeto";
            foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
            return nome.Trim();
        }

        /// <summary>
        /// Summary dialog: item count, the leftover-rule text from the result, a singular or plural
        /// note when items are in quarantine, the folder with each written file, and any formats
        /// that failed.
        /// </summary>
        private static void _Resumo(ResultadoCompra res, string pasta, List<string> gravados, List<string> falhas)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Lista de compra pronta: " + res.Carrinho.Count + " itens.");
            sb.AppendLine();
            sb.AppendLine(res.RegraDeSobra);

            if (res.Quarentena.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(res.Quarentena.Count == 1
                    ? "1 material ficou de fora e precisa de uma confirmação sua."
                    : res.Quarentena.Count + " materiais ficaram de fora e precisam de uma confirmação sua.");
                sb.AppendLine("Estão na aba CONFERIR do arquivo .xls, com a pergunta escrita.");
            }

            sb.AppendLine();
            sb.AppendLine("Arquivos gerados em:");
            sb.AppendLine(pasta);
            foreach (var g in gravados) sb.AppendLine("   " + g);
            if (falhas.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Não consegui gravar: " + string.Join(", ", falhas.ToArray()));
            }

            System.Windows.MessageBox.Show(sb.ToString(), "RaltaTix — Compras do Meu Jeito",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private static void _Aviso(string msg)
        {
            System.Windows.MessageBox.Show(msg, "RaltaTix — Compras do Meu Jeito",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// Calls Encerrar on the page first. The window's Close is then queued with
        /// Dispatcher.BeginInvoke, so it runs on the thread that owns the window without blocking
        /// this call. Every step swallows errors, so a broken screen never hides the result.
        /// </summary>
        private static void _FecharTela(TelaCarregamentoPage tela, System.Windows.Window win)
        {
            try { if (tela != null) tela.Encerrar(); } catch { }
            try
            {
                if (win != null)
                    win.Dispatcher.BeginInvoke(new Action(() => { try { win.Close(); } catch { } }));
            }
            catch { }
        }

        /// <summary>
        /// Opens the folder through the shell in the default file browser. A failure is ignored
        /// because the files are already written by this point.
        /// </summary>
        private static void _AbrirPasta(string pasta)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pasta) { UseShellExecute = true }); }
            catch { }
        }
    }
}
