using System.Collections.Generic;

using Autodesk.Revit.DB;

using Artemis.Produtividade;

namespace ExportarPranchas
{
  public static partial class DwgExporter
  {
    public static void Export(
      Document doc,
      List<ViewSheet> sheets,
      string folder,
      string pattern,
      ExportSettings cfg,
      List<string>? naoTocadosMaiusculas = null,
      System.Func<ViewSheet, string>? nomeDoArquivo = null)
    {
      // The folders are created before any sheet is exported. A failure here throws
      // InvalidOperationException and nothing gets exported.
      _GarantirPastas(folder);

      // One options object is built once and shared by every sheet in the loop.
      DWGExportOptions options = _CriarOpcoes(cfg);

      foreach (ViewSheet sheet in sheets)
      {
        // Se ha nomeDoArquivo custom, usa. Senao monta o nome a partir do pattern.
        string nome = nomeDoArquivo != null
          ? nomeDoArquivo(sheet)
          : DwgExporter._BuildFilename(doc, pattern, sheet);
        // Passing null as the DWG folder makes this path differ from ExportarParaPasta, which
        // passes pastaDwg.
        _ExportarSheet(doc, sheet, folder, nome, options, cfg, null, naoTocadosMaiusculas);
      }
    }

    /// <summary>
    /// Exporta UMA prancha usando uma pasta DWG especifica.
    /// Reutiliza a mesma convencao de nome e mesmas opcoes de export que
    /// <see cref="Export"/>.
    /// </summary>
    public static string? ExportarParaPasta(
      Document doc,
      ViewSheet sheet,
      string folder,
      string pattern,
      ExportSettings cfg,
      string pastaDwg,
      List<string>? naoTocadosMaiusculas = null,
      System.Func<ViewSheet, string>? nomeDoArquivo = null)
    {
      _GarantirPastas(folder);

      DWGExportOptions options = _CriarOpcoes(cfg);
      // Se ha nomeDoArquivo custom, usa. Senao monta o nome a partir do pattern.
      string nome = nomeDoArquivo != null ? nomeDoArquivo(sheet) : DwgExporter._BuildFilename(doc, pattern, sheet);
      // The return value of _ExportarSheet is passed straight through to the caller.
      return _ExportarSheet(doc, sheet, folder, nome, options, cfg, pastaDwg, naoTocadosMaiusculas);
    }

    // ---------------------------------------------------------------
    // Garante que as pastas de destino e Imagens existem antes do export.
    // ---------------------------------------------------------------
    private static void _GarantirPastas(string folder)
    {
      if (!System.IO.Directory.Exists(folder))
      {
        // Creation errors are rethrown with the folder path in the message. Only the message text
        // of the original exception is kept, not the exception itself.
        try { System.IO.Directory.CreateDirectory(folder); }
        catch (System.Exception ex)
        {
          throw new System.InvalidOperationException(
            "Nao foi possivel criar a pasta de destino do DWG: " + folder +
            ". Erro: " + ex.Message);
        }
      }

      string imagensFolder = System.IO.Path.Combine(folder, "Imagens");
      try
      {
        // The Imagens subfolder is always checked, even when the main folder already existed.
        if (!System.IO.Directory.Exists(imagensFolder))
          System.IO.Directory.CreateDirectory(imagensFolder);
      }
      catch (System.Exception ex)
      {
        throw new System.InvalidOperationException(
          "Nao foi possivel criar a subpasta de imagens: " + imagensFolder +
          ". Erro: " + ex.Message + "\n" +
          "Verifique se a pasta de destino tem permissao de escrita.");
      }
    }

    // ---------------------------------------------------------------
    // Monta DWGExportOptions com base nas configuracoes globais.
    // mergedViews controla se a opcao "Merged Views" esta ativa.
    // ---------------------------------------------------------------
    private static DWGExportOptions _MontarOpcoes(ExportSettings cfg, bool mergedViews)
    {
      DWGExportOptions options = new DWGExportOptions { MergedViews = mergedViews };

      options.FileVersion = cfg.DwgVersion;
      options.TargetUnit = cfg.DwgUnit;
      // Every color mode other than IndexColors becomes TrueColorPerView.
      options.Colors = (cfg.DwgColorMode == ExportColorMode.IndexColors)
        ? ExportColorMode.IndexColors
        : ExportColorMode.TrueColorPerView;
        // Sobrescritas de propriedade por entidade (padrao do Revit).
        options.PropOverrides = PropOverrideMode.ByEntity;
        options.ExportOfSolids = cfg.DwgSolids;
        // Shared coordinates are always off here, whatever the settings say.
        options.SharedCoords = false;

        options.HideScopeBox = cfg.HideScopeBoxes;
        options.HideReferencePlane = cfg.HideRefPlanes;
        options.HideUnreferenceViewTags = cfg.HideUnrefTags;
        // This runs after all other options are set, so that unnamed layers get names in the table
        // that the export will use.
        _GarantirLayerMappingCompleto(options);
        return options;
    }

    // Wrapper de compatibilidade: cria com o valor padrao de MergedViews (true).
    // Para escolher dinamicamente, chame _MontarOpcoes(cfg, valor) diretamente.
    private static DWGExportOptions _CriarOpcoes(ExportSettings cfg)
    {
      // Every export path in this class uses this call, so merged views are always on.
      return _MontarOpcoes(cfg, mergedViews: true);
    }

    // ---------------------------------------------------------------
    // Resolve o padrao de nome e produz um filename seguro
    // (sem caracteres invalidos), via ExportUtils.
    // ---------------------------------------------------------------

    private static string _BuildFilename(Document doc, string pattern, ViewSheet sheet)
        => ExportUtils.SanitizeFilename(
            ExportUtils.ResolvePattern(doc, pattern, sheet),
            maxLen: 150);

    // ---------------------------------------------------------------
    // Preenche no ExportLayerTable os itens sem LayerName com um nome
    // gerado e, se nao houver cor, ColorNumber 7.
    // ---------------------------------------------------------------
    private static void _GarantirLayerMappingCompleto(DWGExportOptions options)
    {
      // A null options object is ignored.
      if (options == null) return;

      ExportLayerTable? layerTable = null;
      try
      {
        layerTable = options.GetExportLayerTable();
        if (layerTable == null) return;

        bool dirty = false;

        // Percorre TODAS as chaves do mapping atual. Coleta keys antes de
        // modificar (evita InvalidOperationException em colecao modificada
        // durante enumeracao). Itens com LayerName vazio recebem um nome
        // gerado (ex: "A-ANNO-TTLB") e ColorNumber 7 quando sem cor.
        System.Collections.Generic.List<ExportLayerKey> todosKeys = new System.Collections.Generic.List<ExportLayerKey>();
        // The keys are copied into a separate list first because writing layerTable[key] while
        // enumerating the table would modify the collection mid-enumeration.
        foreach (System.Collections.Generic.KeyValuePair<ExportLayerKey, ExportLayerInfo> kv in layerTable)
          todosKeys.Add(kv.Key);


        foreach (ExportLayerKey key in todosKeys)
        {
          ExportLayerInfo? info = null;
          try
          {
            info = layerTable[key];
            if (info == null) continue;

            if (string.IsNullOrWhiteSpace(info.LayerName))
            {
              string nomeGerado = _NomeLayerDefault(key);
              info.LayerName = nomeGerado;
              // A color number of zero or less counts as having no color, and those entries get 7.
              // An entry that already has a positive color keeps it.
              if (info.ColorNumber <= 0) info.ColorNumber = 7;
              layerTable[key] = info;
              dirty = true;
            }
          }
          catch
          {
            // Pula esta key. Nao propaga.
          }
          finally
          {
            // Each ExportLayerInfo read from the table is disposed even when the key is skipped.
            // Inner failures are swallowed so that one bad key does not stop the rest of the table
            // from being filled.
            try { info?.Dispose(); } catch { }
          }
        }

        // The table is written back to the options only if some entry changed. The edits go to the
        // table returned by GetExportLayerTable, so without this call they would not reach the
        // export.
        if (dirty) options.SetExportLayerTable(layerTable);
      }
      catch
      {
        // Qualquer excecao engolida; em ultimo caso o Export cria o mapeamento.
      }
      finally
      {
        // The table is disposed in every path, including the early return when it is null. Any
        // exception from the whole method is swallowed, so the options are still used as built.
        try { layerTable?.Dispose(); } catch { }
      }
    }

    // ---------------------------------------------------------------
    // Forca o ColorNumber de uma categoria do DWG via SetExportLayerTable.
    // Match por CategoryName; aceita aliases (pt + en).
    // ---------------------------------------------------------------
    private static void _ForcarLayerColor(DWGExportOptions options, BuiltInCategory bic, int colorNumber)
    {
      if (options == null) return;

      ExportLayerTable? layerTable = null;
      try
      {
        layerTable = options.GetExportLayerTable();
        if (layerTable == null) return;

        // Converte o BuiltInCategory em possiveis nomes (pt + en) de categoria do Revit.
        string[] aliases = _NomesCategoria(bic);

        // Match em CategoryName (deve bater com um dos aliases).
        System.Collections.Generic.List<ExportLayerKey> keysDaCat = new System.Collections.Generic.List<ExportLayerKey>();
        foreach (System.Collections.Generic.KeyValuePair<ExportLayerKey, ExportLayerInfo> kv in layerTable)
        {
          string cat = kv.Key.CategoryName ?? "";
          bool matched = false;
          foreach (string alias in aliases)
          {
            // Alias matching ignores case, unlike the exact switch in _NomeLayerDefault.
            if (string.Equals(cat, alias, System.StringComparison.OrdinalIgnoreCase))
            {
              matched = true;
              break;
            }
          }

          // Fallback heuristico: para Viewports, aceita nomes contendo 'Viewport' ou 'Vista'.
          if (!matched && bic == BuiltInCategory.OST_Viewports)
          {
            if (cat.IndexOf("Viewport", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                cat.IndexOf("Vista",    System.StringComparison.OrdinalIgnoreCase) >= 0)
              matched = true;
          }

          if (matched) keysDaCat.Add(kv.Key);
        }

        bool dirty = false;
        foreach (ExportLayerKey key in keysDaCat)
        {
          ExportLayerInfo? info = null;
          try
          {
            info = layerTable[key];
            if (info == null) continue;
            info.ColorNumber = colorNumber;
            layerTable[key] = info;
            dirty = true;
          }
          catch { }
          finally
          {
            try { info?.Dispose(); } catch { }
          }
        }

        if (dirty) options.SetExportLayerTable(layerTable);
      }
      catch { }
      finally
      {
        try { layerTable?.Dispose(); } catch { }
      }
    }

    private static string[] _NomesCategoria(BuiltInCategory bic)
    {
      switch (bic)
      {
        case BuiltInCategory.OST_Viewports: return new[] { "Viewports", "Vistas", "Visualizações" };
        case BuiltInCategory.OST_TitleBlocks: return new[] { "Title Blocks", "Pranchas de identificação" };
        case BuiltInCategory.OST_ScheduleGraphics: return new[] { "Schedule Graphics", "Gráficos de tabela" };
        case BuiltInCategory.OST_TextNotes: return new[] { "Text Notes", "Notas de texto" };
        case BuiltInCategory.OST_GenericAnnotation: return new[] { "Generic Annotations", "Anotações genéricas" };
        case BuiltInCategory.OST_DetailComponents: return new[] { "Detail Items", "Itens de detalhe" };
        case BuiltInCategory.OST_Lines: return new[] { "Lines", "Linhas" };
        case BuiltInCategory.OST_RasterImages: return new[] { "Raster Images", "Imagens raster" };
        // Categories not listed here match only by their enum name, such as "OST_Walls". That name
        // is unlikely to equal a localized CategoryName.
        default: return new[] { bic.ToString() };
      }
    }

    // Gera um nome de layer legivel pra uma ExportLayerKey que veio sem LayerName.
    // 1) Lookup direto pra categorias conhecidas (nomes pt + en).
    // 2) Fallback: CategoryName + SubCategoryName, sem acentos, em maiusculas,
    //    espacos/underscores viram dash, prefixado com 'REVIT-'.
    private static string _NomeLayerDefault(ExportLayerKey key)
    {
      string cat = key.CategoryName ?? "";
      string sub = key.SubCategoryName ?? "";

      // === CATEGORIAS SIMPLES REMAPEADAS ===
      switch (cat)
      {
        case "Title Blocks":
        case "Pranchas de identificação":
          return "A-ANNO-TTLB";
        case "Generic Annotations":
        case "Anotações genéricas":
          return "A-ANNO-NOTE";
        case "Text Notes":
        case "Notas de texto":
          return "A-ANNO-TEXT";
        case "Detail Items":
        case "Itens de detalhe":
          return "A-DETL";
        case "Lines":
        case "Linhas":
          return "A-ANNO-LINE";
        case "Schedule Graphics":
        case "Gráficos de tabela":
          return "A-ANNO-SCHD";
        case "Raster Images":
        case "Imagens raster":
          return "A-ANNO-RSTR";
        case "Viewports":
        case "Vistas":
          return "A-ANNO-VIEW";
      }

      // === FALLBACK GENERICO ===
      string nomeBase = string.IsNullOrEmpty(sub) ? cat : (cat + "_" + sub);
      // A key with no category and no subcategory maps to layer "0".
      if (string.IsNullOrWhiteSpace(nomeBase)) return "0";

      // Remove acentos e caracteres DWG-invalidos. Mantem so [A-Z0-9-] restante.
      string decomposed = nomeBase.Normalize(System.Text.NormalizationForm.FormD);
      System.Text.StringBuilder clean = new System.Text.StringBuilder();
      foreach (char c in decomposed)
      {
        System.Globalization.UnicodeCategory uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
        if (uc == System.Globalization.UnicodeCategory.NonSpacingMark) continue; // strip combining marks (acentos)

        if (char.IsLetterOrDigit(c))      clean.Append(char.ToUpperInvariant(c));
        else if (c == ' ' || c == '-' || c == '_') clean.Append('-');
        // outros chars (parenteses, traco em dash, etc) viram nada
      }

      // Dashes made from leading or trailing spaces or underscores are trimmed here. If nothing is
      // left, for example for a name made only of symbols, the result is "GENERIC".
      string result = clean.ToString().Trim('-');
      if (string.IsNullOrEmpty(result)) result = "GENERIC";
      // The cleaned part is capped at 40 characters before the 6-character "REVIT-" prefix is
      // added, so a generated name is at most 46 characters.
      if (result.Length > 40) result = result.Substring(0, 40);

      return "REVIT-" + result;
    }
}
}
