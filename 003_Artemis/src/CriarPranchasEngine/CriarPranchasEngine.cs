using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    public class SheetSize
    {
        public string Name { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }

        // Margens internas da prancha (visual)
        public double MarginLeft { get; set; } = 25.0;    // Carimbo no lado esquerdo
        public double MarginRight { get; set; } = 10.0;
        public double MarginTop { get; set; } = 10.0;
        public double MarginBottom { get; set; } = 10.0;

        /// <summary>
        /// For A1 this is 841 - 25 - 10 = 806 mm, and UsableHeight is 594 - 10 - 10 = 574 mm.
        /// </summary>
        public double UsableWidth { get { return WidthMm - MarginLeft - MarginRight; } }
        public double UsableHeight { get { return HeightMm - MarginTop - MarginBottom; } }

        public override string ToString()
        {
            // For example, "A1 (841x594mm)".
            return Name + " (" + WidthMm + "x" + HeightMm + "mm)";
        }

        public static List<SheetSize> GetStandardSizes()
        {
            // A new list is built on every call, so changes a caller makes to these objects do not
            // reach other callers. Widths are listed as the larger side.
            return new List<SheetSize>
            {
                new SheetSize { Name = "A0", WidthMm = 1189.0, HeightMm = 841.0 },
                new SheetSize { Name = "A1", WidthMm = 841.0, HeightMm = 594.0 },
                new SheetSize { Name = "A2", WidthMm = 594.0, HeightMm = 420.0 },
                new SheetSize { Name = "A3", WidthMm = 420.0, HeightMm = 297.0 },
                new SheetSize { Name = "A4", WidthMm = 297.0, HeightMm = 210.0 }
            };
        }
    }

    /// <summary>
    /// Define uma região da folha onde um tipo de vista será posicionado.
    /// Coordenadas em % da área útil da folha.
    /// </summary>
    public class LayoutRegion
    {
        /// <summary>
        /// The Id is the first 8 hex characters of a new Guid.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Name { get; set; }
        public string RegionType { get; set; }
        // planta, elevacao, corte, 3d, detalhe, tabela, legenda, livre
        // Posição e tamanho em % da folha útil
        public double XPercent { get; set; } = 0;   // posição X em % da folha útil
        public double YPercent { get; set; } = 0;   // posição Y em % da folha útil
        public double WidthPercent { get; set; }  // largura em % da folha útil
        public double HeightPercent { get; set; } // altura em % da folha útil

        /// <summary>
        /// Papel funcional da região para o navegador.
        /// </summary>
        public string Papel { get; set; } = "";

        // Ordem de exibição na folha
        public int Ordem { get; set; } = 0;

        /// <summary>
        /// Indica se esta região pode ser preenchida por um grupo que não a use.
        /// </summary>
        public bool Opcional { get; set; } = false;

        public double GetXMm(SheetSize sheet)
        {
            // X is measured from the left edge, past the left margin. For A1 (841 wide, margins 25
            // and 10) the usable width is 806, so XPercent 30 gives 25 + 241.8 = 266.8 mm.
            return sheet.MarginLeft + sheet.UsableWidth * XPercent / 100.0;
        }

        public double GetYMm(SheetSize sheet)
        {
            // Y is measured from the bottom margin, so YPercent 0 is the bottom of the usable
            // area. These methods use the SheetSize margins, not the template's Margem fields.
            return sheet.MarginBottom + sheet.UsableHeight * YPercent / 100.0;
        }

        public double GetWidthMm(SheetSize sheet)
        {
            // Width scales only the usable width. WidthPercent 25 on A1 gives 806 * 0.25 = 201.5
            // mm.
            return sheet.UsableWidth * WidthPercent / 100.0;
        }

        public double GetHeightMm(SheetSize sheet)
        {
            return sheet.UsableHeight * HeightPercent / 100.0;
        }

        public LayoutRegion Clone()
        {
            // The Id is kept, so a cloned region has the same Id as its source. The cloned
            // template's regions therefore reuse the source's region Ids.
            return new LayoutRegion
            {
                Id = Id,
                Name = Name,
                RegionType = RegionType,
                XPercent = XPercent,
                YPercent = YPercent,
                WidthPercent = WidthPercent,
                HeightPercent = HeightPercent,
                Papel = Papel,
                Ordem = Ordem,
                Opcional = Opcional
            };
        }
    }

    /// <summary>
    /// Define um layout completo de folha com multiplas regioes pre-definidas.
    /// </summary>
    public class LayoutTemplate
    {
        /// <summary>
        /// Built-in and duplicated templates replace this Id with a prefixed one.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Name { get; set; }
        public string SheetSizeName { get; set; }
        public List<LayoutRegion> Regions { get; set; } = new List<LayoutRegion>();
        public bool IsBuiltIn { get; set; } = false;

        /// <summary>
        /// Orientação da folha: "Retrato" ou "Paisagem".
        /// </summary>
        public string Orientacao { get; set; } = "Paisagem";

        /// <summary>
        /// Largura da folha em mm.
        /// </summary>
        public double LarguraMm { get; set; } = 841;

        /// <summary>
        /// Altura da folha em mm.
        /// </summary>
        public double AlturaMm { get; set; } = 594;

        /// <summary>
        /// Margens internas da folha em mm.
        /// </summary>
        public double MargemSup { get; set; } = 7;
        /// <summary>
        /// These defaults hold until AplicarFolhaPadrao sets margins from the sheet size.
        /// </summary>
        public double MargemInf { get; set; } = 7;
        public double MargemEsq { get; set; } = 25;
        public double MargemDir { get; set; } = 7;

        /// <summary>
        /// Indica se a folha inclui um carimbo de título.
        /// </summary>
        public bool TemCarimbo { get; set; } = false;

        /// <summary>
        /// Posição do carimbo (X, Y) e tamanho (W, H) em mm.
        /// </summary>
        public double CarimboX { get; set; } = 75;
        public double CarimboY { get; set; } = 0;
        public double CarimboW { get; set; } = 25;
        public double CarimboH { get; set; } = 15;

        /// <summary>
        /// Aplica as dimensões de folha padrão baseadas no tamanho e orientação.
        /// </summary>
        public void AplicarFolhaPadrao(string sheetSizeName, string orientacao)
        {
            var tamanho = SheetSize.GetStandardSizes()
                .FirstOrDefault(s => s.Name == sheetSizeName);
            // An unknown size name returns before anything is assigned, so dimensions, margins,
            // SheetSizeName and Orientacao all keep their earlier values.
            if (tamanho == null) return;

            // Only "Retrato" in any letter case selects portrait. Any other text, including null,
            // is treated as landscape and stored back as "Paisagem".
            bool retrato = string.Equals(orientacao, "Retrato", StringComparison.OrdinalIgnoreCase);
            // Landscape puts the longer side across and portrait puts it upright, whatever order
            // the standard entry uses. A1 gives 841 x 594 in landscape and 594 x 841 in portrait.
            LarguraMm = retrato ? Math.Min(tamanho.WidthMm, tamanho.HeightMm) : Math.Max(tamanho.WidthMm, tamanho.HeightMm);
            AlturaMm = retrato ? Math.Max(tamanho.WidthMm, tamanho.HeightMm) : Math.Min(tamanho.WidthMm, tamanho.HeightMm);

            // Margens proporcionais: A0/A1 usam margens maiores
            double margemBase = sheetSizeName == "A0" || sheetSizeName == "A1" ? 10 : 7;
            MargemEsq = 25; // Espaco para carimbo no lado esquerdo
            MargemSup = margemBase;
            MargemInf = margemBase;
            MargemDir = margemBase;

            SheetSizeName = sheetSizeName;
            Orientacao = retrato ? "Retrato" : "Paisagem";
        }

        public LayoutTemplate Clone()
        {
            // A fresh Id and IsBuiltIn = false make the copy an independent user layout even when
            // the source is a built-in. Regions are cloned one by one, so editing them does not
            // change the source.
            return new LayoutTemplate
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = Name + " (copia)",
                SheetSizeName = SheetSizeName,
                Regions = Regions.Select(r => r.Clone()).ToList(),
                IsBuiltIn = false,
                Orientacao = Orientacao,
                LarguraMm = LarguraMm,
                AlturaMm = AlturaMm,
                MargemSup = MargemSup,
                MargemInf = MargemInf,
                MargemEsq = MargemEsq,
                MargemDir = MargemDir,
                TemCarimbo = TemCarimbo,
                CarimboX = CarimboX,
                CarimboY = CarimboY,
                CarimboW = CarimboW,
                CarimboH = CarimboH
            };
        }
    }

    /// <summary>
    /// Posição final de um viewport na folha, em mm.
    /// </summary>
    public struct PosicaoNaFolha
    {
        /// <summary>
        /// The position is in mm from the sheet's lower-left corner.
        /// </summary>
        public double XMm;       // canto inferior esquerdo que o usuario ve
        public double YMm;
        public double FolhaWMm;
        public double FolhaHMm;

        /// <summary>
        /// A default-constructed struct has a 0 x 0 sheet size, so it reports as not valid.
        /// </summary>
        public bool Valida => FolhaWMm > 0 && FolhaHMm > 0;
    }

    public class LayoutManager
    {
        public List<LayoutTemplate> Templates => _templates;

        private List<LayoutTemplate> _templates = new List<LayoutTemplate>();

        public LayoutManager()
        {
            // Built-ins are added first so that stored layouts whose Id matches a built-in are
            // skipped by CarregarDoArmazem. A load failure leaves only the built-ins in the
            // catalog.
            _LoadBuiltInTemplates();
            try { CarregarDoArmazem(); } catch { /* armazenamento best-effort: aplicação não quebra se falhar */ }
        }

        /// <summary>
        /// Carrega os layouts personalizados do armazem por comando
        /// (%APPDATA%\Artemis\pranchas\layouts.json) para o catálogo em memória,
        /// ignorando os que já existem nele (mesmo Id).
        /// Retorna quantos foram adicionados.
        /// </summary>
        public int CarregarDoArmazem()
        {
            int n = 0;
            foreach (var t in ArmazemDeLayouts.CarregarTodos())
            {
                // Ids already in the catalog win, so a stored layout never replaces a built-in or
                // one that is already loaded. Calling this again adds nothing new.
                if (_templates.Any(x => x.Id == t.Id)) continue;
                // Anything that comes from storage is forced to user status, so it stays editable
                // and deletable.
                t.IsBuiltIn = false;
                _templates.Add(t);
                n++;
            }
            return n;
        }

        public string UltimoErro { get; private set; }

        /// <summary>
        /// Persiste um layout personalizado no armazem por comando
        /// (%APPDATA%\Artemis\pranchas\layouts.json) e o inclui ou substitui no
        /// catálogo em memória. Presets embutidos não são persistidos.
        /// </summary>
        public string Salvar(LayoutTemplate t)
        {
            UltimoErro = null;
            // Null and built-in layouts are neither persisted nor added. UltimoErro stays null in
            // these cases.
            if (t == null || t.IsBuiltIn)
                return null;

            string arquivo = null;
            try
            {
                arquivo = ArmazemDeLayouts.Salvar(t);
            }
            catch (Exception ex)
            {
                UltimoErro = ex.Message;
            }
            // The catalog is updated even when persisting threw. In that case the return value is
            // null and UltimoErro holds the message.
            var existente = GetTemplate(t.Id);
            if (existente == null) AddTemplate(t);
            else if (!ReferenceEquals(existente, t)) _templates[_templates.IndexOf(existente)] = t;
            return arquivo;
        }

        /// <summary>
        /// Exclui um layout personalizado no armazem por comando
        /// (%APPDATA%\Artemis\pranchas\layouts.json) e do catálogo em memória.
        /// </summary>
        public bool Excluir(string templateId)
        {
            UltimoErro = null;
            var t = GetTemplate(templateId);
            // Unknown Ids and built-ins return false without touching the store.
            if (t == null || t.IsBuiltIn) return false;

            try
            {
                // The in-memory entry is removed only after the store deletion succeeds, so a
                // failure leaves the catalog unchanged and returns false.
                ArmazemDeLayouts.Excluir(templateId);
            }
            catch (Exception ex)
            {
                UltimoErro = ex.Message;
                return false;
            }

            _templates.Remove(t);
            return true;
        }

        /// <summary>
        /// Cria um layout personalizado a partir de um existente
        /// (internos e presets embutidos viram personalizados editáveis).
        /// </summary>
        public LayoutTemplate Duplicar(string templateId)
        {
            UltimoErro = null;
            var origem = GetTemplate(templateId);
            if (origem == null) return null;

            var copia = origem.Clone();
            // This replaces the Id generated by Clone with one carrying the "user_" prefix. It is
            // still 8 hex characters from a new Guid.
            copia.Id = "user_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Errors from saving go only to UltimoErro. The copy is still returned and added to
            // the catalog.
            Salvar(copia);
            return copia;
        }

        private void _LoadBuiltInTemplates()
        {
            // ===== TEMPLATE: Banheiro Completo =====
            // Layout em L: planta+vistas à esquerda, isos+tabelas à direita
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_banheiro",
                Name = "Banheiro - Completo",
                SheetSizeName = "A1",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    // Coluna esquerda (55%): Planta grande no topo + vistas embaixo
                    new LayoutRegion { Name = "Planta Baixa", RegionType = "planta", XPercent = 0, YPercent = 45, WidthPercent = 30, HeightPercent = 55 },
                    new LayoutRegion { Name = "Elevacao", RegionType = "elevacao", XPercent = 30, YPercent = 45, WidthPercent = 25, HeightPercent = 55 },
                    new LayoutRegion { Name = "Isometrico", RegionType = "3d", XPercent = 55, YPercent = 45, WidthPercent = 20, HeightPercent = 55 },
                    new LayoutRegion { Name = "Isometrico Coord.", RegionType = "3d", XPercent = 55, YPercent = 0, WidthPercent = 20, HeightPercent = 45 },
                    
                    // Coluna direita (25%): Tabelas empilhadas de cima para baixo + Lista de Folhas
                    new LayoutRegion { Name = "Quantitativo Tubos", RegionType = "tabela", XPercent = 75, YPercent = 55, WidthPercent = 25, HeightPercent = 20 },
                    new LayoutRegion { Name = "Quantitativo Pecas", RegionType = "tabela", XPercent = 75, YPercent = 35, WidthPercent = 25, HeightPercent = 20 },
                    new LayoutRegion { Name = "Detalhe 1", RegionType = "detalhe", XPercent = 0, YPercent = 0, WidthPercent = 30, HeightPercent = 45 },
                    new LayoutRegion { Name = "Detalhe 2", RegionType = "detalhe", XPercent = 30, YPercent = 0, WidthPercent = 25, HeightPercent = 45 },
                    new LayoutRegion { Name = "Lista Folhas", RegionType = "tabela", XPercent = 75, YPercent = 10, WidthPercent = 25, HeightPercent = 25 }
                }
            });

            // ===== TEMPLATE: Banheiro Simples =====
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_banheiro_simples",
                Name = "Banheiro - Simples",
                SheetSizeName = "A2",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    // Esquerda: Planta + Iso grande
                    new LayoutRegion { Name = "Planta Baixa", RegionType = "planta", XPercent = 0, YPercent = 40, WidthPercent = 40, HeightPercent = 60 },
                    new LayoutRegion { Name = "Isometrico", RegionType = "3d", XPercent = 40, YPercent = 40, WidthPercent = 30, HeightPercent = 60 },
                    new LayoutRegion { Name = "Isometrico Coord", RegionType = "3d", XPercent = 40, YPercent = 0, WidthPercent = 30, HeightPercent = 40 },
                    // Detalhe 1 fica abaixo da planta
                    new LayoutRegion { Name = "Detalhe 1", RegionType = "detalhe", XPercent = 0, YPercent = 0, WidthPercent = 40, HeightPercent = 40 },
                    
                    // Direita: Tabelas Compactas
                    new LayoutRegion { Name = "Lista Folhas", RegionType = "tabela", XPercent = 70, YPercent = 30, WidthPercent = 30, HeightPercent = 40 },
                    new LayoutRegion { Name = "Quantitativo", RegionType = "tabela", XPercent = 70, YPercent = 0, WidthPercent = 30, HeightPercent = 30 }
                }
            });

            // ===== TEMPLATE: Planta de Implantação =====
            // Planta-baixa geral à esquerda, legendas e lista de folhas empilhadas do lado direito
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_implantacao",
                Name = "Implantacao Geral",
                SheetSizeName = "A1",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    // Área principal: Planta-Baixa (70% da prancha)
                    new LayoutRegion { Name = "Planta Baixa", RegionType = "planta", XPercent = 0, YPercent = 0, WidthPercent = 70, HeightPercent = 100 },

                    // Coluna direita: Legendas empilhadas
                    new LayoutRegion { Name = "Legenda Tubos", RegionType = "legenda", XPercent = 70, YPercent = 70, WidthPercent = 30, HeightPercent = 15 },
                    new LayoutRegion { Name = "Legenda Pontos", RegionType = "legenda", XPercent = 70, YPercent = 55, WidthPercent = 30, HeightPercent = 15 },
                    new LayoutRegion { Name = "Indicacao", RegionType = "legenda", XPercent = 70, YPercent = 85, WidthPercent = 30, HeightPercent = 15 },
                    new LayoutRegion { Name = "Lista Folhas", RegionType = "tabela", XPercent = 70, YPercent = 15, WidthPercent = 30, HeightPercent = 40 }
                }
            });

            // ===== TEMPLATE: Elevacoes (3 Vistas) =====
            // Foca nas vistas de elevacao posicionadas lado a lado
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_elevacoes",
                Name = "Elevacoes (3 vistas)",
                SheetSizeName = "A1",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    // Vistas de elevacao na parte inferior
                    new LayoutRegion { Name = "Planta Baixa", RegionType = "planta", XPercent = 0, YPercent = 55, WidthPercent = 45, HeightPercent = 45 },
                    new LayoutRegion { Name = "Isometrico", RegionType = "3d", XPercent = 45, YPercent = 55, WidthPercent = 30, HeightPercent = 45 },
                    new LayoutRegion { Name = "Elevacao 1", RegionType = "elevacao", XPercent = 0, YPercent = 0, WidthPercent = 33, HeightPercent = 55 },
                    new LayoutRegion { Name = "Elevacao 2", RegionType = "elevacao", XPercent = 33, YPercent = 0, WidthPercent = 33, HeightPercent = 55 },
                    new LayoutRegion { Name = "Elevacao 3", RegionType = "elevacao", XPercent = 66, YPercent = 0, WidthPercent = 34, HeightPercent = 55 },
                    
                    // Tabelas
                    new LayoutRegion { Name = "Quantitativo", RegionType = "tabela", XPercent = 75, YPercent = 55, WidthPercent = 25, HeightPercent = 20 },
                    new LayoutRegion { Name = "Lista Folhas", RegionType = "tabela", XPercent = 75, YPercent = 75, WidthPercent = 25, HeightPercent = 25 }
                }
            });

            // ===== TEMPLATE: Folha Livre =====
            _templates.Add(new LayoutTemplate
            {
                Id = "builtin_livre",
                Name = "Folha Livre",
                SheetSizeName = "A1",
                IsBuiltIn = true,
                Regions = new List<LayoutRegion>
                {
                    new LayoutRegion { Name = "Area 1", RegionType = "livre", XPercent = 0, YPercent = 0, WidthPercent = 100, HeightPercent = 100 }
                }
            });

            // Aplica dimensões de folha paisagem (padrão) aos templates built-in
            foreach (var template in _templates)
                template.AplicarFolhaPadrao(template.SheetSizeName, template.Orientacao);

            // Gera um Id estável por região dos built-ins (determinístico, idempotente).
            foreach (var template in _templates)
                for (int i = 0; i < template.Regions.Count; i++)
                    template.Regions[i].Id = template.Id + "_z" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public void AddTemplate(LayoutTemplate template)
        {
            // Anything added through this method becomes a user layout, even if it was marked as
            // built-in.
            template.IsBuiltIn = false;
            _templates.Add(template);
        }

        public void RemoveTemplate(string templateId)
        {
            // Built-ins never match this filter. This only changes the catalog, not the store.
            _templates.RemoveAll(t => t.Id == templateId && !t.IsBuiltIn);
        }

        public LayoutTemplate GetTemplate(string templateId)
        {
            // This returns the first match, or null for an unknown or null Id.
            return _templates.FirstOrDefault(t => t.Id == templateId);
        }

        /// <summary>
        /// Salva templates customizados em arquivo texto.
        /// </summary>
        public void SaveCustomTemplates(string filePath)
        {
            var customTemplates = _templates.Where(t => !t.IsBuiltIn).ToList();
            // Usa formato simples sem dependencias externas
            var lines = new List<string>();
            foreach (var t in customTemplates)
            {
                // Only Id, name, size and region geometry are written. Orientation, margins, sheet
                // dimensions, title block fields and each region's Papel, Ordem and Opcional are
                // not stored in this format.
                lines.Add($"TEMPLATE|{t.Id}|{t.Name}|{t.SheetSizeName}");
                foreach (var r in t.Regions)
                {
                    // Numbers are written with the current culture and read back with double.Parse
                    // under the current culture, so writing and reading must use the same number
                    // formatting.
                    lines.Add($"REGION|{r.Id}|{r.Name}|{r.RegionType}|{r.XPercent}|{r.YPercent}|{r.WidthPercent}|{r.HeightPercent}");
                }
                lines.Add("END");
            }
            File.WriteAllLines(filePath, lines);
        }

        /// <summary>
        /// Carrega templates customizados de arquivo.
        /// </summary>
        public void LoadCustomTemplates(string filePath)
        {
            if (!File.Exists(filePath)) return;

            var lines = File.ReadAllLines(filePath);
            LayoutTemplate current = null;

            foreach (var line in lines)
            {
                var parts = line.Split('|');
                // A new TEMPLATE line drops any template still open without an END line. Lines
                // that match none of the cases are ignored.
                if (parts[0] == "TEMPLATE" && parts.Length >= 4)
                {
                    // The stored size name is kept, but the dimensions and margins stay at the
                    // class defaults because AplicarFolhaPadrao is not called here.
                    current = new LayoutTemplate { Id = parts[1], Name = parts[2], SheetSizeName = parts[3], IsBuiltIn = false };
                }
                else if (parts[0] == "REGION" && parts.Length >= 8 && current != null)
                {
                    current.Regions.Add(new LayoutRegion
                    {
                        Id = parts[1],
                        Name = parts[2],
                        RegionType = parts[3],
                        XPercent = double.Parse(parts[4]),
                        YPercent = double.Parse(parts[5]),
                        WidthPercent = double.Parse(parts[6]),
                        HeightPercent = double.Parse(parts[7])
                    });
                }
                else if (parts[0] == "END" && current != null)
                {
                    // A template joins the catalog only when its END line is read. Ids are not
                    // checked against existing entries here, so loading the same file twice adds
                    // duplicates.
                    _templates.Add(current);
                    current = null;
                }
            }
        }

        /// <summary>
        /// Retorna descricao amigavel do tipo de regiao.
        /// </summary>
        public static string GetRegionTypeLabel(string regionType)
        {
            switch (regionType)
            {
                case "planta": return "Planta";
                case "elevacao": return "Elevacao";
                case "corte": return "Corte";
                case "3d": return "Vista 3D";
                case "detalhe": return "Detalhe";
                case "legenda": return "Legenda";
                case "tabela": return "Tabela";
                case "livre": return "Livre";
                case "divisor": return "Divisor";
                // Unknown types come back unchanged, and null gives null.
                default: return regionType;
            }
        }

        /// <summary>
        /// Retorna cor RGB para cada tipo de região (formato hex).
        /// </summary>
        public static string GetRegionTypeColor(string regionType)
        {
            switch (regionType)
            {
                case "planta": return "#2E86C1";      // Azul
                case "elevacao": return "#28B463";    // Verde
                case "corte": return "#E67E22";       // Laranja
                case "3d": return "#8E44AD";          // Roxo
                case "detalhe": return "#E74C3C";     // Vermelho
                case "legenda": return "#F1C40F";     // Amarelo
                case "tabela": return "#95A5A6";      // Cinza
                case "livre": return "#BDC3C7";       // Cinza claro
                case "divisor": return "#A0A8B8";     // Cinza linha
                // Unknown types, including null, fall back to this grey.
                default: return "#7F8C8D";
            }
        }
    }

    public class SheetGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A group defaults to A1 until another size is set.
        /// </summary>
        public string SheetSizeName { get; set; } = "A1";
        public string LayoutTemplateId { get; set; }

        /// <summary>
        /// Carimbo de título escolhido para o grupo.
        /// </summary>
        public string TitleBlockId { get; set; }

        /// <summary>
        /// Logo escolhido para o grupo.
        /// </summary>
        public string LogoPath { get; set; }
        // Itens agrupados nesta folha
        public List<PlaceableItem> Items { get; set; } = new List<PlaceableItem>();

        // Atribuição de cada item a uma região do layout
        // Mapeia RegionName -> ItemId
        public Dictionary<string, long> RegionAssignments { get; set; } = new Dictionary<string, long>();

        /// <summary>
        /// Contexto das pranchas deste grupo.
        /// </summary>
        public string Contexto { get; set; }

        /// <summary>Prefixo do navegador ("P1","P2","B1"...). Vazio = ainda não numerado.</summary>
        public string Prefixo { get; set; }

        /// <summary>
        /// Número sequencial desejado.
        /// </summary>
        public string NumeroDesejado { get; set; }

        public string MarcaPlanoId { get; set; }

        public string MarcaLinhaId { get; set; }

        public string MarcaDisciplina { get; set; }
        public string MarcaPavimento { get; set; }

        /// <summary>Valor de navegador gravado.</summary>
        public string ValorNavegador { get; set; }

        /// <summary>
        /// Id do parâmetro do navegador. -1 = não criado.
        /// </summary>
        public long NavegadorParamId { get; set; } = -1;

        /// <summary>
        /// Posições finais por viewport na folha.
        /// </summary>
        public Dictionary<long, PosicaoNaFolha> Posicoes { get; set; } = new Dictionary<long, PosicaoNaFolha>();
    }

    // ====================================================================
    // RESULT OBJECT -- Transfere resultados para o UI thread
    // ====================================================================
    /// <summary>
    /// Resultado da criação de pranchas.
    /// </summary>
    public class GenerationResult
    {
        public int SheetsCreated { get; set; }
        public int ViewportsPlaced { get; set; }
        public List<ElementId> CreatedSheetIds { get; set; } = new List<ElementId>();
        public List<string> Warnings { get; set; } = new List<string>();
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// These are int group Ids, of the same type as SheetGroup.Id.
        /// </summary>
        public List<int> GruposCriados { get; set; } = new List<int>();

        public bool UmDesfazer { get; set; }

        /// <summary>
        /// Resultado por grupo, para que parcial aponte QUAL grupo falhou.
        /// </summary>
        public Dictionary<int, ResultadoDoGrupo> PorGrupo { get; set; } = new Dictionary<int, ResultadoDoGrupo>();
    }

    public class ResultadoDoGrupo
    {
        public bool Criada { get; set; }
        public string Erro { get; set; }
        public string Numero { get; set; }
        public ElementId SheetId { get; set; }
        public int Vistas { get; set; }
        public List<string> Avisos { get; set; } = new List<string>();
    }
}
