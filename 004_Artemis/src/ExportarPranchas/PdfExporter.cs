using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.Acesso;
using Artemis.Produtividade;
using WinForms = System.Windows.Forms;
using RevitView = Autodesk.Revit.DB.View;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;

namespace ExportarPranchas
{
    public class SheetItem
    {
        public ViewSheet Sheet { get; set; }
        public string Display => $"{Sheet.SheetNumber} — {Sheet.Name}";
        public bool IsSelected { get; set; } = true;
    }

    public class ExportSettings
    {
        public ZoomType PdfZoom { get; set; }
        public bool HideUnrefTags    { get; set; }
        public bool ReplaceHalftone  { get; set; }
        public bool MaskCoincidentLines { get; set; }

        public ExportSettings Clonar() => (ExportSettings)this.MemberwiseClone();

        // --- Configurações do PDF (PDFExportOptions) ---
        public bool PdfAlwaysRaster { get; set; } = true;
        /// <summary>Corrige imagens cobertas/ofuscadas na pós-exportação do PDF do Revit. ON.</summary>
        public bool PdfCorrigirImagensCobertas { get; set; } = true;
        /// <summary>No PDF, renderiza em negrito as famílias que o Revit renderiza fina.</summary>
        public bool PdfNegritoBahnschrift { get; set; } = new ExportarPranchasConfig().PdfNegritoBahnschrift();
        /// <summary>No PDF, trata as maiúsculas acentuadas do texto.</summary>
        public bool PdfMaiusculasAcentuadas { get; set; } = new ExportarPranchasConfig().PdfMaiusculasAcentuadas();
        /// <summary>No DWG, trata as maiúsculas acentuadas do texto.</summary>
        public bool DwgMaiusculasAcentuadas { get; set; } = new ExportarPranchasConfig().DwgMaiusculasAcentuadas();
        /// <summary>Corrige na exportação do PDF o texto dos desenhos DWG importados, mantendo o
        /// tamanho nominal.</summary>
        public bool PdfTextoDwgNaEscala { get; set; } = new ExportarPranchasConfig().PdfTextoDwgNaEscala();
        public RasterQualityType PdfRasterQuality { get; set; } = RasterQualityType.Presentation;
        public ColorDepthType PdfColorDepth { get; set; } = ColorDepthType.Color;

        // --- Configurações do DWG ---
        public ACADVersion DwgVersion { get; set; } = ACADVersion.R2018;
        public ExportUnit DwgUnit { get; set; } = ExportUnit.Millimeter;
        public ExportColorMode DwgColorMode { get; set; } = ExportColorMode.TrueColorPerView;
        public SolidGeometry DwgSolids { get; set; } = SolidGeometry.ACIS;

        public bool HideScopeBoxes   { get; set; } = true;
        public bool HideRefPlanes    { get; set; } = true;
        public bool HideCropBoundaries { get; set; } = true;
    }

    /// <summary>Item clicável do seletor de padrão de nome de arquivo (PDF por prancha).</summary>
    public class PatternToken
    {
        /// <summary>Trecho inserido no padrão (ex.: "{numero}" ou "texto_livre"). Vazio = "Limpar".</summary>
        public string Value { get; set; }
        /// <summary>Legenda exibida no ComboBox (ex.: "Numero", "Nome da prancha").</summary>
        public string Display { get; set; }
    }

    public static class ExportUtils
    {
        /// <summary>Prefixo que identifica um parâmetro de PROJETO (Project Info).</summary>
        public const string PREFIXO_PROJETO = "proj:";

        /// <summary>Resolve a nomenclatura (padrão UNICO): {campo} sem o prefixo = parâmetro da FOLHA/DRAWING; com "proj:" = parâmetro de Project Info; sem parâmetro → vazio (o formato limpa hífens órfãos).</summary>
        public static string ResolvePattern(Document doc, string pattern, ViewSheet sheet)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                return $"{sheet.SheetNumber} - {sheet.Name}";
            string r = pattern;
            r = r.Replace("{numero}", sheet.SheetNumber ?? "");
            r = r.Replace("{nome_folha}", sheet.Name ?? "");
            r = r.Replace("{data}", DateTime.Now.ToString("dd-MM-yyyy"));
            // Missing parameters and lookup exceptions both leave the token as an empty string;
            // the hyphen cleanup further down removes the separators left around it.
            string rev = ""; try { var pv = sheet.LookupParameter("Revisao Atual") ?? sheet.LookupParameter("Current Revision"); if (pv != null && pv.HasValue) rev = pv.AsString() ?? pv.AsValueString() ?? ""; } catch { } r = r.Replace("{revisao}", rev);
            string disc = ""; try { var pd = sheet.LookupParameter("Disciplina") ?? sheet.LookupParameter("Discipline"); if (pd != null && pd.HasValue) disc = pd.AsString() ?? pd.AsValueString() ?? ""; } catch { } r = r.Replace("{disciplina}", disc);
            // If the project name is blank or cannot be read, the document title is used instead.
            string proj = ""; try { if (doc.ProjectInformation != null) proj = doc.ProjectInformation.Name ?? ""; if (string.IsNullOrWhiteSpace(proj)) proj = doc.Title ?? ""; } catch { proj = doc.Title ?? ""; } r = r.Replace("{projeto}", proj);
            // Generic {key} replacement runs only after the fixed tokens have been substituted, so
            // a fixed token never reaches a parameter lookup.
            var re = new Regex(@"\{([^}]+)\}");
            r = re.Replace(r, match =>
            {
                string key = match.Groups[1].Value;
                Element elem = sheet;                              // padrão: parâmetro da prancha
                if (key.StartsWith(PREFIXO_PROJETO, StringComparison.Ordinal))
                {
                    key = key.Substring(PREFIXO_PROJETO.Length);   // remove o prefixo
                    elem = doc.ProjectInformation;                  // muda o alvo para projeto
                }
                // When the project has no ProjectInformation, elem is null and the token becomes
                // empty.
                Parameter p = elem?.LookupParameter(key);          // vazio se o elemento não o tem
                if (p != null && p.HasValue)
                    return p.AsValueString() ?? p.AsString() ?? "";
                return "";
            });
            r = Regex.Replace(r, @"\s+", " ");          // colapsa os espaços c/ juntados (" - " + sheet "" = "  - ")
            // Example: "A - {x} - B" with an empty x becomes "A - - B" and then "A - B". The two
            // lines after this one remove a hyphen left at the start or the end.
            r = Regex.Replace(r, @"\s*-\s*-\s*", " - ");  // colapsa os hífens órfãos que sobraram
            r = Regex.Replace(r, @"^\s*-\s*", "");
            r = Regex.Replace(r, @"\s*-\s*$", "");
            r = r.Trim();
            return r;
        }
        /// <summary>
        /// Returns "Prancha" for blank input, or when nothing is left after cleaning; the result is
        /// never empty.
        /// </summary>
        public static string SanitizeFilename(string nome, int maxLen = 150)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "Prancha";
            // Caracteres inválidos do filesystem
            foreach (char c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
            // Caracteres de template do Revit
            nome = nome.Replace('{', '_').Replace('}', '_');
            nome = Regex.Replace(nome, @"_+", "_");
            nome = Regex.Replace(nome, @"\s+", " ");
            nome = nome.Trim(' ', '-', '_');
            // The text is cut first and trimmed afterwards, so a cut ending in " -" does not leave
            // a dangling separator.
            if (nome.Length > maxLen) nome = nome.Substring(0, maxLen).Trim(' ', '-', '_');
            if (string.IsNullOrWhiteSpace(nome)) return "Prancha";
            return nome;
        }

        /// <summary>Garante nomes base únicos na lista: quando dois nomes coincidem (sem diferenciar
        /// maiúsculas), acrescenta sufixo numérico.</summary>
        public static List<string> NomesSemRepetir(IList<string> nomes)
        {
            var resultado = new List<string>();
            if (nomes == null) return resultado;
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in nomes)
            {
                string b = n ?? "";
                string final = b; int i = 2;
                // Example: "A", "a", "A" gives "A", "a (2)", "A (3)". Comparison ignores case, and
                // a null entry is treated as "".
                while (usados.Contains(final)) { final = b + " (" + i + ")"; i++; }
                usados.Add(final);
                resultado.Add(final);
            }
            return resultado;
        }
    }

    public static class PdfExporter
    {
        public static void Export(Document doc, List<ViewSheet> sheets, string folder, string pattern,
                                  bool separados, ExportSettings cfg, List<string> naoTocadosMaiusculas = null, Func<ViewSheet, string> nomeArquivo = null)
        {
            // The folder is created on demand. In combined mode Revit writes straight into this
            // folder.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            var options = new Autodesk.Revit.DB.PDFExportOptions
            {
                // configuráveis pelo usuário (PDFExportOptions do Revit)
                AlwaysUseRaster       = cfg.PdfAlwaysRaster,
                RasterQuality         = cfg.PdfRasterQuality,
                ColorDepth            = cfg.PdfColorDepth,
                ZoomType              = cfg.PdfZoom,
                PaperFormat           = ExportPaperFormat.Default,
                HideScopeBoxes        = cfg.HideScopeBoxes,
                HideReferencePlane    = cfg.HideRefPlanes,
                HideCropBoundaries    = cfg.HideCropBoundaries,
                HideUnreferencedViewTags = cfg.HideUnrefTags,
                ReplaceHalftoneWithThinLines = cfg.ReplaceHalftone,
                MaskCoincidentLines   = cfg.MaskCoincidentLines
            };
            // ZoomPercentage is set only in Zoom mode, and always to 100.
            if (cfg.PdfZoom == ZoomType.Zoom)
                options.ZoomPercentage = 100;
            if (separados)
            {
                // Um PDF por prancha; o lote do TextoDwgImportado cobre todas as pranchas.
                TextoDwgImportado.IniciarLote(doc);
                try
                {
                    foreach (var sheet in sheets)
                    {
                        var unica = new List<ViewSheet> { sheet };
                        MaiusculasNoExport.ExportarComMaiusculas(doc, unica, "PDF", naoTocadosMaiusculas,
                            () => _ExportarSeparado(doc, sheet, folder, pattern, cfg, options, nomeArquivo));
                    }
                }
                finally { TextoDwgImportado.EncerrarLote(); }
                return;
            }
            MaiusculasNoExport.ExportarComMaiusculas(doc, sheets, "PDF", naoTocadosMaiusculas,
                () => _ExportarCombinado(doc, sheets, folder, pattern, cfg, options, nomeArquivo));
        }

        private static void _ExportarSeparado(Document doc, ViewSheet sheet, string folder, string pattern,
                                              ExportSettings cfg, PDFExportOptions options, Func<ViewSheet, string> nomeArquivo = null)
        {
            string nomeArq = nomeArquivo != null
                ? nomeArquivo(sheet)
                : _BuildFilename(doc, pattern, sheet);

            // Each sheet is exported into its own temporary folder, so the single *.pdf found
            // there can only belong to this sheet, whatever name Revit gave it.
            string temp = Path.Combine(Path.GetTempPath(), "ArtemisPdf_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try { Directory.CreateDirectory(temp); } catch { }
            try
            {
                options.FileName = nomeArq;
                options.Combine = false;
                // The shared options object is changed here, before each export. The FileName and
                // Combine values from the previous sheet are overwritten every time.
                doc.Export(temp, new List<ElementId> { sheet.Id }, options);

                // Procura o PDF que apareceu na pasta temporária.
                string[] gerados = new string[0];
                try { gerados = Directory.GetFiles(temp, "*.pdf"); } catch { }
                if (gerados.Length == 0)
                    throw new InvalidOperationException(
                        $"Revit nao gerou o PDF para a prancha '{sheet.SheetNumber} - {sheet.Name}'. " +
                        "Verifique permissoes da pasta de destino ou tente um pattern de nomenclatura mais curto.");

                // Corrige o texto dos DWG ANTES dos demais ajustes.
                if (cfg.PdfTextoDwgNaEscala)
                    TextoDwgImportado.Corrigir(doc, new List<ViewSheet> { sheet }, options, gerados[0], null);
                // Corrige imagens cobertas/ofuscadas na pos-exportacao.
                if (cfg.PdfCorrigirImagensCobertas)
                    PdfImagemSobreposta.Corrigir(gerados[0], null);
                if (cfg.PdfNegritoBahnschrift || cfg.PdfMaiusculasAcentuadas)
                    PdfNegritoBahnschrift.Corrigir(gerados[0], null, cfg.PdfNegritoBahnschrift, cfg.PdfMaiusculasAcentuadas);

                // Names are not made unique at this point, so two sheets with the same name
                // overwrite each other.
                string destino = Path.Combine(folder, nomeArq + ".pdf");
                // se ja existe (2 pranchas c/ mesmo nome), sobrescreve
                if (File.Exists(destino)) { try { File.Delete(destino); } catch { } }
                // move para pasta de destino (mais rapido que copy se mesmo volume)
                try { File.Move(gerados[0], destino); }
                catch { File.Copy(gerados[0], destino, true); try { File.Delete(gerados[0]); } catch { } }
            }
            finally
            {
                // The temporary folder is removed even when the export throws, but a failure while
                // removing it is ignored.
                try { if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true); } catch { }
            }
        }

        private static void _ExportarCombinado(Document doc, List<ViewSheet> sheets, string folder, string pattern,
                                               ExportSettings cfg, PDFExportOptions options, Func<ViewSheet, string> nomeArquivo = null)
        {
            // Nome do PDF combinado: nome da primeira prancha + "(Combinado)".
            options.FileName = sheets.Any()
                ? (nomeArquivo != null ? nomeArquivo(sheets.First()) : _BuildFilename(doc, pattern, sheets.First())) + " (Combinado)"
                : "Pranchas";

            options.Combine = true;
            // Revit grava direto na pasta; se nao gerar, doc.Export retorna false.
            if (!doc.Export(folder, sheets.Select(s => s.Id).ToList(), options))
                throw new InvalidOperationException(
                    $"Revit nao gerou o PDF combinado ({options.FileName}.pdf) em {folder}.");

            // The corrections assume the file is named FileName plus ".pdf" inside folder; a
            // different name from Revit would point them at the wrong path.
            if (cfg.PdfTextoDwgNaEscala)
                TextoDwgImportado.Corrigir(doc, sheets, options, Path.Combine(folder, options.FileName + ".pdf"), null);
            // No PDF combinado tambem corrige imagens cobertas/ofuscadas na pos-exportacao.
            if (cfg.PdfCorrigirImagensCobertas)
                PdfImagemSobreposta.Corrigir(Path.Combine(folder, options.FileName + ".pdf"), null);
            if (cfg.PdfNegritoBahnschrift || cfg.PdfMaiusculasAcentuadas)
                PdfNegritoBahnschrift.Corrigir(Path.Combine(folder, options.FileName + ".pdf"), null, cfg.PdfNegritoBahnschrift, cfg.PdfMaiusculasAcentuadas);
        }

        private static string _BuildFilename(Document doc, string pattern, ViewSheet sheet)
        {
            // The resolved pattern is always sanitized and limited to 150 characters before use.
            string resolved = ExportUtils.ResolvePattern(doc, pattern, sheet);
            return ExportUtils.SanitizeFilename(resolved, 150);
        }
    }

}
