/*
 * Exports a Revit document, or only what a given 3D view shows, to IFC and reports whether the
 * file really landed on disk. Options come from one of two sources. One is a flat JSON template,
 * which _AplicarTemplate reads with _ParseFlatJson; if that fails, four fixed defaults are used.
 * The other is an IFCExportConfig, which _AplicarConfig turns into typed setters plus AddOption
 * keys and hands to _AplicarVinculos for the linked-file keys. Both public entry points validate
 * arguments, create the output folder, set the view filter and end in _ExecutarExport. Progress
 * and failures go through the optional onLog callback, and passing null silences them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Exportador IFC que roda no Revit em-processo. Aplica um template JSON
    /// de configuracao (ou uma <see cref="IFCExportConfig"/>) sobre
    /// <see cref="IFCExportOptions"/> e confere o arquivo gerado.
    /// </summary>
    public static class ExportadorIFCConfig
    {
        /// <summary>
        /// Template used by Exportar when caminhoTemplateJson is null; if this file is absent or
        /// unreadable, Exportar does not fail but falls back to its built-in defaults.
        /// </summary>
        public const string TEMPLATE_JSON_DEFAULT =
            @"C:\Users\Usuario\OneDrive\0. Norvovio\0. Projetos\000. Arquivos Base\Configuração de IFC - Exportar - Materiais.json";

        /// <summary>Exporta o documento (ou a vista 3D filtrada) para IFC.</summary>
        public static bool Exportar(Document doc, View3D vista3D, string caminhoIfcSaida, Action<string> onLog = null, string caminhoTemplateJson = null)
        {
            // Arguments are checked before any folder is created, so a bad call leaves nothing on
            // disk.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (string.IsNullOrWhiteSpace(caminhoIfcSaida))
                throw new ArgumentException("Caminho IFC de saida e obrigatorio.", nameof(caminhoIfcSaida));

            // doc.Export takes the folder and the base name separately, so the path is split here;
            // _ExecutarExport later checks the full path and its .ifcXML and .ifcZIP variants.
            string pasta = Path.GetDirectoryName(caminhoIfcSaida);
            string arquivo = Path.GetFileNameWithoutExtension(caminhoIfcSaida);

            // The output folder is created up front so the export is not handed a directory that
            // does not exist.
            if (!Directory.Exists(pasta))
                Directory.CreateDirectory(pasta);

            IFCExportOptions opts = new IFCExportOptions();

            // Aplica o template JSON de configuracao; cada chave vira um AddOption.
            string pathJson = caminhoTemplateJson ?? TEMPLATE_JSON_DEFAULT;
            // Returns false only when the path is blank, the file is missing or it cannot be read;
            // a readable file with no recognized keys still counts as applied.
            bool templateOk = _AplicarTemplate(opts, pathJson, onLog);
            if (!templateOk)
            {
                // Defaults caso o JSON não exista — IFC2x3 CV2.0.
                opts.FileVersion = IFCVersion.IFC2x3CV2;
                opts.SpaceBoundaryLevel = 0;
                opts.WallAndColumnSplitting = false;
                opts.ExportBaseQuantities = true;
                if (onLog != null)
                    onLog("[IFC] Usando defaults (IFC2x3 CV2.0) — template JSON nao aplicado.");
            }

            // With a view the export is filtered to it; with null, FilterViewId is left as the
            // constructed options have it.
            if (vista3D != null)
                opts.FilterViewId = vista3D.Id;

            // True only when Export succeeded and an output file is found, so callers get no false
            // success.
            return _ExecutarExport(doc, pasta, arquivo, opts, caminhoIfcSaida, onLog);
        }

        // =============================================================
        //  Overload com IFCExportConfig: serializa a config da UI em
        //  IFCExportOptions (setters tipados + AddOption por chave).
        // =============================================================
        public static bool ExportarComConfig(Document doc, View3D vista3D, string caminhoIfcSaida, Action<string> onLog, IFCExportConfig config, ResultadoVinculosIFC resultadoVinculos = null)
        {
            // config is required because every option on this path is read from it.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrWhiteSpace(caminhoIfcSaida))
                throw new ArgumentException("Caminho IFC de saida e obrigatorio.", nameof(caminhoIfcSaida));

            string pasta = Path.GetDirectoryName(caminhoIfcSaida);
            string arquivo = Path.GetFileNameWithoutExtension(caminhoIfcSaida);

            if (!Directory.Exists(pasta))
                Directory.CreateDirectory(pasta);

            IFCExportOptions opts = new IFCExportOptions();
            // Besides the options, this may write the link keys and fill resultadoVinculos with
            // the per-link outcome when the caller supplies one.
            _AplicarConfig(opts, config, doc, vista3D, onLog, resultadoVinculos);

            // vista3D is used twice: for link resolution inside _AplicarConfig and here as the
            // export filter.
            if (vista3D != null)
                opts.FilterViewId = vista3D.Id;

            if (onLog != null)
                onLog($"[IFC] Config aplicada: '{config.Nome}' (versao {config.VersaoIFC}, " +
                      $"LOD {config.NivelDetalhe}).");

            return _ExecutarExport(doc, pasta, arquivo, opts, caminhoIfcSaida, onLog);
        }

        /// <summary>
        /// Executa o export e confere o resultado: so considera sucesso quando
        /// doc.Export devolve true e o arquivo (.ifc, .ifcXML ou .ifcZIP) existe
        /// em disco. Loga o tamanho ou o motivo da falha.
        /// </summary>
        private static bool _ExecutarExport(Document doc, string pasta, string arquivo, IFCExportOptions opts, string caminhoCompleto, Action<string> onLog)
        {
            try
            {
                // A false return stops here with no disk check, since Export reported that nothing
                // was written.
                bool okApi = doc.Export(pasta, arquivo, opts);
                if (!okApi)
                {
                    if (onLog != null) onLog("[IFC] doc.Export devolveu FALSE — o arquivo NAO foi gravado: " + caminhoCompleto);
                    return false;
                }

                // Any of three names counts as success. For saida\modelo.ifc, the check also
                // passes when only saida\modelo.ifcXML or saida\modelo.ifcZIP exists.
                string esperadoIfc = caminhoCompleto;
                string esperadoIfcXml = Path.ChangeExtension(caminhoCompleto, ".ifcXML");
                string esperadoIfcZip = Path.ChangeExtension(caminhoCompleto, ".ifcZIP");
                bool existe = File.Exists(esperadoIfc) || File.Exists(esperadoIfcXml) || File.Exists(esperadoIfcZip);
                if (!existe)
                {
                    if (onLog != null) onLog("[IFC] doc.Export devolveu TRUE mas nao ha arquivo em disco: " + caminhoCompleto);
                    return false;
                }

                long bytes = 0;
                // The size is read from the .ifc path only; when just a variant exists, the read
                // throws, the error is swallowed, and the log shows 0.0 MB.
                try { bytes = new FileInfo(caminhoCompleto).Length; } catch { }
                // Bytes are divided by 1048576, so 5242880 bytes is logged as 5.0 MB.
                if (onLog != null) onLog($"[IFC] Exportado: {caminhoCompleto} ({bytes / (1024.0 * 1024.0):0.0} MB)");
                return true;
            }
            catch (Exception ex)
            {
                // Every exception, including those thrown by Export, becomes a false return with
                // the message logged, so callers only ever see a bool.
                if (onLog != null) onLog("[IFC] Falha na exportacao: " + ex.Message);
                return false;
            }
        }

        private static void _AplicarConfig(IFCExportOptions opts, IFCExportConfig c, Document doc, View3D vista3D, Action<string> onLog, ResultadoVinculosIFC resultadoVinculos)
        {
            // Numbers are written with the invariant culture so decimals keep a '.' on any Windows
            // locale; 0.75 stays "0.75", not "0,75".
            CultureInfo inv = CultureInfo.InvariantCulture;

            // ==== Primitivas tipadas do SDK ====
            opts.FileVersion = _MapVersao(c.VersaoIFC);
            opts.SpaceBoundaryLevel = c.LimitesEspaco;
            opts.WallAndColumnSplitting = c.DividirParedesColunasDutosPorNivel;
            opts.ExportBaseQuantities = c.ExportarQuantidadesBase;

            // ==== AddOption por chave ====

            // Fase ativa
            if (c.FaseIdInt > 0)
            {
                // The phase is written only for a positive id, and a rejection is swallowed
                // without any log.
                try { opts.AddOption("ActivePhaseId", c.FaseIdInt.ToString(inv)); } catch { }
            }

            // Exchange requirement + tipo de arquivo
            _Opt(opts, "ExchangeRequirement", c.RequisitoIntercambio);
            // The file type enum is sent as its underlying integer in text form.
            _Opt(opts, "IFCFileType", ((int) c.TipoArquivo).ToString(inv));

            // Mapeamento de categorias
            if (!string.IsNullOrEmpty(c.CaminhoMapeamentoCategoria))
                _Opt(opts, "CategoryMappingTableName", c.CaminhoMapeamentoCategoria);

            // Cabeçalho + endereço
            _Opt(opts, "FileHeaderOrganization", c.HeaderOrganizacao);
            _Opt(opts, "FileHeaderAddress", c.HeaderEnderecoOrganizacao);
            _Opt(opts, "FileHeaderAuthor", c.HeaderAutor);
            _Opt(opts, "FileHeaderAuthorization", c.HeaderAutorizacao);
            _Opt(opts, "FileHeaderApplication", c.HeaderAplicacao);
            _Opt(opts, "ProjectAddressLine1", c.EndLinha1);
            _Opt(opts, "ProjectAddressLine2", c.EndLinha2);
            _Opt(opts, "ProjectAddressCity", c.EndCidade);
            _Opt(opts, "ProjectAddressState", c.EndEstado);
            _Opt(opts, "ProjectAddressPostal", c.EndCEP);
            _Opt(opts, "ProjectAddressCountry", c.EndPais);
            _Opt(opts, "ProjectAddressPurpose", c.EndProposito);
            // Boolean keys go out as lowercase "true" or "false" through _OptBool.
            _OptBool(opts, "AssignAddressToSite", c.EndAtribuirAoSite);
            _OptBool(opts, "AssignAddressToBuilding", c.EndAtribuirAoBuilding);

            // Arquivos vinculados — export federado (ExportingLinks + FederatedLinkInfo).
            _AplicarVinculos(opts, c, doc, vista3D, onLog, resultadoVinculos);

            // Visibilidade e geometria
            _OptBool(opts, "VisibleElementsOfCurrentView", c.SomenteElementosVisiveisNaVista);
            _OptBool(opts, "ExportRoomsInView", c.ExportarAmbientesAreasEmVistas3D);
            _OptBool(opts, "IncludeSteelElements", c.IncluirElementosDeAco);
            _OptBool(opts, "Export2DElements", c.ExportarElementosDaPlanta2D);
            _OptBool(opts, "ExportCeilingGrids", c.ExportarEixosDoForro);

            // Quantidades + propertysets
            _OptBool(opts, "ExportInternalRevitPropertySets", c.ExportarPsetsDoRevit);
            _OptBool(opts, "ExportIFCCommonPropertySets", c.ExportarPsetsComunsIFC);
            _OptBool(opts, "ExportMaterialPsets", c.ExportarPsetsDoMaterial);
            _OptBool(opts, "ExportSchedulesAsPsets", c.ExportarTabelasComoPsets);
            _OptBool(opts, "ExportSpecificSchedules", c.ExportarSomenteTabelasTituloIFC);
            _OptBool(opts, "ExportUserDefinedPsets", c.ExportarPsetsDoUsuario);
            _OptBool(opts, "UseTypePropertiesInInstacePSets", c.PermitirPropriedadesTipoEmPsetsInstancia);
            // The user pset file path is written even when ExportUserDefinedPsets is false; a null
            // path becomes an empty string.
            _Opt(opts, "ExportUserDefinedPsetsFileName", c.CaminhoPsetsDoUsuario);
            _OptBool(opts, "ExportUserDefinedParameterMapping", c.ExportarTabelaMapeamentoParametro);
            _Opt(opts, "ExportUserDefinedParameterMappingFileName", c.CaminhoTabelaMapeamentoParametro);

            // Classificação
            _Opt(opts, "ClassificationName", c.ClassificacaoNome);
            _Opt(opts, "ClassificationSource", c.ClassificacaoFonte);
            _Opt(opts, "ClassificationEdition", c.ClassificacaoEdicao);
            _Opt(opts, "ClassificationEditionDate", c.ClassificacaoDataEdicao);
            _Opt(opts, "ClassificationLocation", c.ClassificacaoLocal);
            _Opt(opts, "ClassificationFieldName", c.ClassificacaoCampo);

            // Geometria
            double lodFator = _MapLod(c.NivelDetalhe);
            // The level of detail becomes a factor via _MapLod, so Medio is sent as "0.75" in
            // round-trip format.
            _Opt(opts, "TessellationLevelOfDetail", lodFator.ToString("R", inv));
            _OptBool(opts, "ExportPartsAsBuildingElements", c.ExportarPecasComoElementosConstrucao);
            _OptBool(opts, "ExportSolidModelRep", c.PermitirModeloSolidoMisto);
            _OptBool(opts, "UseActiveViewGeometry", c.UsarVistaAtivaAoCriarGeometria);
            _OptBool(opts, "UseFamilyAndTypeNameForReference", c.UsarNomeTipoFamiliaParaReferencia);
            _OptBool(opts, "Use2DRoomBoundaryForVolume", c.UsarLimites2DParaVolumeAmbiente);
            _OptBool(opts, "IncludeSiteElevation", c.IncluirElevacaoIFCSite);
            _OptBool(opts, "StoreIFCGUID", c.ArmazenarIFCGUIDNoElemento);
            _OptBool(opts, "ExportBoundingBox", c.ExportarCaixaDelimitadora);
            _OptBool(opts, "UseOnlyTriangulation", c.ManterSuavizacaoComoTriangulacao);
            _OptBool(opts, "UseTypeNameOnlyForIfcType", c.UsarSomenteNomeDoTipoParaIFCType);
            _OptBool(opts, "UseVisibleRevitNameAsEntityName", c.UsarNomeVisivelDoRevitComoIFCEntity);

            // Hosts de unica entidade (pisos, telhados), ultima modificacao como
            // autor e barras de armadura em entidades separadas.
            _OptBool(opts, "ExportHostAsSingleEntity", c.SempreExportarPisosTelhadosUnicaEntidade);
            _OptBool(opts, "OwnerHistoryLastModified", c.DefinirUltimaModificacaoComoAutor);
            _OptBool(opts, "ExportBarsInUniformSetsAsSeparateIFCEntities", c.ExportarBarrasVergalhoesUniformesSeparadas);
            // The excluded entities are joined with semicolons, so ["IfcSpace","IfcFurniture"]
            // becomes "IfcSpace;IfcFurniture"; the key is skipped for a null or empty list.
            if (c.EntidadesIFCExcluidas != null && c.EntidadesIFCExcluidas.Count > 0)
            {
                _Opt(opts, "ExcludeFilter", string.Join(";", c.EntidadesIFCExcluidas));
            }
            // Site placement is sent as the enum's integer, like IFCFileType.
            _Opt(opts, "SitePlacement", ((int) c.LocalDoProjeto).ToString(inv));

            // Georeferenciamento — parametros CRS + ângulo Norte + elevação.
            _Opt(opts, "GeoRefEPSGCode", c.GeoRefCodigoEPSG);
            _Opt(opts, "GeoRefCRSName", c.GeoRefCRSNome);
            _Opt(opts, "GeoRefCRSDesc", c.GeoRefCRSDescricao);
            _Opt(opts, "GeoRefGeodeticDatum", c.GeoRefDatumGeodesico);
            // The coordinates use the "R" format so each double reparses to the exact same value.
            _Opt(opts, "GeoRefEastings", c.GeoRefEastings.ToString("R", inv));
            _Opt(opts, "GeoRefNorthings", c.GeoRefNorthings.ToString("R", inv));
            _Opt(opts, "GeoRefOrthogonalHeight", c.GeoRefElevacao.ToString("R", inv));
            _Opt(opts, "GeoRefAngleTN", c.GeoRefAnguloNorte.ToString("R", inv));
        }

        // Mapeia o codigo de versao da UI para o IFCVersion do Revit.
        // Codigo desconhecido cai em IFC2x3 CV2.0.
        private static IFCVersion _MapVersao(int v)
        {
            switch (v)
            {
                // Codes 10 and 11 are cast straight to raw IFCVersion values rather than named
                // members.
                case 10: return (IFCVersion) 9;
                case 11: return (IFCVersion) 10;
                case 21: return IFCVersion.IFC2x3CV2;
                // Codes 25 and 26 both lead to IFC2x3FM.
                case 25: return IFCVersion.IFC2x3FM;
                case 26: return IFCVersion.IFC2x3FM;
                // Any other code, such as 0 or 99, falls to IFC2x3CV2; the JSON template path
                // relies on this too.
                default: return IFCVersion.IFC2x3CV2;
            }
        }

        // LOD: UI usa 0.25/0.50/0.75/1.0 que casa 1:1 com TessellationLevelOfDetail
        // do motor (fator multiplicativo). Enum -> double garante valor valido.
        private static double _MapLod(IFCTessellationLOD lod)
        {
            // An enum value outside the four named ones, such as one cast from an int, yields
            // 0.50.
            switch (lod)
            {
                case IFCTessellationLOD.ExtraBaixo: return 0.25;
                case IFCTessellationLOD.Baixo:       return 0.50;
                case IFCTessellationLOD.Medio:       return 0.75;
                case IFCTessellationLOD.Alto:        return 1.00;
                default:                             return 0.50;
            }
        }

        /// <summary>
        /// Configura os arquivos vinculados sobre <see cref="IFCExportOptions"/>:
        /// resolve o estado de cada vinculo via <see cref="VinculosIFC.Resolver"/> e,
        /// quando o export federado existe, escreve <c>ExportingLinks</c> +
        /// <c>FederatedLinkInfo</c>. Nos demais casos nenhuma chave de vinculo e escrita.
        /// </summary>
        private static void _AplicarVinculos(IFCExportOptions opts, IFCExportConfig c, Document doc,
            View3D vista3D, Action<string> onLog, ResultadoVinculosIFC resultado)
        {
            // r is either the caller's object, so the caller can read the per-link outcome after
            // the export, or a local that is discarded.
            ResultadoVinculosIFC r = resultado ?? new ResultadoVinculosIFC();
            // Both fields are set before any early return, so the caller sees the requested mode
            // and mechanism availability even when no link key is written.
            r.ModoPedido = c.ArquivosVinculados;
            r.MecanismoDisponivel = VinculosIFC.MecanismoDisponivel;

            // ---- modo "nao exportar": nenhuma chave de vinculo no AddOption ----
            if (c.ArquivosVinculados == IFCLinkedFileExport.NaoExportar)
            {
                if (onLog != null)
                    onLog("[IFC] Vinculos: modo 'nao exportar' — nenhuma opcao de vinculo escrita.");
                return;
            }

            // Resolver runs only when links are wanted; it is given r, and everything below reads
            // the links, counts and refusal details from r.
            VinculosIFC.Resolver(doc, vista3D, r, onLog);

            // ---- versao do Revit sem export federado por vinculo ----
            if (!r.MecanismoDisponivel)
            {
                // Every resolved link is marked NaoSuportado with a reason, and the export goes on
                // without links instead of being aborted.
                foreach (VinculoIFCInfo v in r.Vinculos)
                {
                    v.Status = StatusVinculoIFC.NaoSuportado;
                    v.Motivo = "esta versao do Revit nao expoe o export federado";
                }
                if (onLog != null)
                    onLog("[IFC] Vinculos: esta versao do Revit NAO expoe o export federado (FederatedLinkInfo). O arquivo sai SEM os vinculos. Nenhuma chave de vinculo foi escrita — em 2022 escrever 'ExportLinkedFiles' com valor numerico aborta a exportacao inteira.");
                return;
            }

            // A null name means the requested mode has no Revit enum to send, and that is treated
            // like the unsupported mechanism.
            string modo = VinculosIFC.NomeEnumRevit(c.ArquivosVinculados);
            if (modo == null)
            {
                // "Um IFC por vinculo" — nao implementado; exporta sem vinculos.
                foreach (VinculoIFCInfo v in r.Vinculos)
                {
                    v.Status = StatusVinculoIFC.NaoSuportado;
                    v.Motivo = "modo 'IFCs separados' nao implementado no RaltaTix";
                }
                if (onLog != null)
                    onLog("[IFC] Vinculos: o modo 'IFCs separados' NAO esta implementado no RaltaTix (exige NumberOfExportedLinkInstances + ExportLinkId[n] + ExportLinkInstanceFileName[n] + ExportLinkInstanceTransform[n]). Exportando SEM vinculos para nao gerar arquivo vazio.");
                return;
            }

            // A null or empty result means no link qualified, so neither link key is written.
            string info = VinculosIFC.MontarFederatedLinkInfo(r);

            if (string.IsNullOrEmpty(info))
            {
                // Nenhum vinculo exportavel: a chave FederatedLinkInfo nao e escrita.
                if (onLog != null)
                    onLog($"[IFC] Vinculos: 0 de {r.TotalNoProjeto} exportaveis — chave nao escrita.");
                // Refusal details are logged only when DetalheRecusados returns non-null text.
                string recusados = r.DetalheRecusados();
                if (recusados != null && onLog != null)
                    onLog("[IFC] Vinculos recusados:" + Environment.NewLine + recusados);
                return;
            }

            // The two link keys are written together and, unlike most keys, with onLog, so a
            // rejected key is reported rather than silently dropped.
            _Opt(opts, "ExportingLinks", modo, onLog);
            _Opt(opts, "FederatedLinkInfo", info, onLog);

            if (onLog != null)
                onLog($"[IFC] Vinculos: {r.Incluidos} de {r.TotalNoProjeto} enviados ao motor " +
                      $"(modo {modo}). Eles saem com o MATERIAL ORIGINAL do arquivo " +
                      "vinculado — a paleta do RaltaTix nao alcanca documento vinculado.");
            string detalhe = r.DetalheRecusados();
            if (detalhe != null && onLog != null)
                onLog("[IFC] Vinculos recusados:" + Environment.NewLine + detalhe);
        }

        // Wrapper seguro: loga FALHA em AddOption quando ha onLog.
        private static void _Opt(IFCExportOptions opts, string k, string v, Action<string> onLog = null)
        {
            // Null becomes an empty string so AddOption always receives a value; a rejected key is
            // logged only when onLog is given, and the export continues either way.
            if (v == null) v = "";
            try { opts.AddOption(k, v); }
            catch (Exception ex) { if (onLog != null) onLog($"[IFC] AddOption('{k}') recusada: {ex.Message}"); }
        }
        private static void _OptBool(IFCExportOptions opts, string k, bool v, Action<string> onLog = null)
        {
            // The flag is written as lowercase "true" or "false".
            try { opts.AddOption(k, v ? "true" : "false"); }
            catch (Exception ex) { if (onLog != null) onLog($"[IFC] AddOption('{k}') recusada: {ex.Message}"); }
        }

        // Le o template JSON, aplica os campos estruturais pelos setters tipados
        // e copia as chaves conhecidas via AddOption com o valor cru.
        private static bool _AplicarTemplate(IFCExportOptions opts, string pathJson, Action<string> onLog)
        {
            // A blank path or a missing file returns false, and Exportar then applies its
            // defaults.
            if (string.IsNullOrWhiteSpace(pathJson) || !File.Exists(pathJson))
            {
                if (onLog != null) onLog("[IFC] Template JSON nao encontrado: " + pathJson);
                return false;
            }

            string raw;
            try
            {
                raw = File.ReadAllText(pathJson);
            }
            catch (Exception ex)
            {
                if (onLog != null) onLog("[IFC] Falha lendo template JSON: " + ex.Message);
                return false;
            }

            // Keys are matched case-insensitively, so "ifcversion" in the file also fills
            // IFCVersion.
            Dictionary<string, string> kv = _ParseFlatJson(raw);

            // Campos estruturais com os setters tipados.
            if (kv.TryGetValue("IFCVersion", out string versaoStr) && int.TryParse(versaoStr, out int v))
            {
                opts.FileVersion = _MapVersao(v);
            }
            else
            {
                opts.FileVersion = IFCVersion.IFC2x3CV2;
            }

            // SpaceBoundaries is applied only when it parses as an int; otherwise the constructed
            // default stays.
            if (kv.TryGetValue("SpaceBoundaries", out string sbStr) && int.TryParse(sbStr, out int sb))
                opts.SpaceBoundaryLevel = sb;

            // The value goes through _AsBool, so "1" or "TRUE" turns splitting on.
            if (kv.TryGetValue("SplitWallsAndColumns", out string swsStr))
                opts.WallAndColumnSplitting = _AsBool(swsStr);

            if (kv.TryGetValue("ExportBaseQuantities", out string ebqStr))
                opts.ExportBaseQuantities = _AsBool(ebqStr);

            // AddOption para as chaves conhecidas do JSON, com o valor cru.
            string[] chavesStructured = new[]
            {
                "ExportInternalRevitPropertySets","ExportIFCCommonPropertySets",
                "ExportMaterialPsets","Export2DElements","VisibleElementsOfCurrentView",
                "UseActiveViewGeometry","TessellationLevelOfDetail","StoreIFCGUID",
                "ExportBoundingBox","UseOnlyTriangulation","IncludeSteelElements",
                "IncludeSiteElevation","ExportSolidModelRep",
                "UseFamilyAndTypeNameForReference","Use2DRoomBoundaryForVolume"
            };
            // Each listed key is copied only when present, with its raw text unconverted;
            // TessellationLevelOfDetail "0.5" is sent as "0.5".
            foreach (string key in chavesStructured)
                _CopyOption(opts, kv, key);

            return true;
        }

        /// <summary>
        /// Parser mínimo de JSON flat (profundidade 1). Cobre o formato
        /// {"key": "string"|number|true|false|null, ...}.
        /// </summary>
        private static Dictionary<string, string> _ParseFlatJson(string raw)
        {
            // The dictionary ignores key case, and a repeated key keeps its last value.
            Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int depth = 0;
            StringBuilder buf = new StringBuilder(raw.Length);

            // Mantém só o conteúdo do objeto **raiz** — profundidade 1.
            foreach (char ch in raw)
            {
                // Braces below the root are neither copied nor let through. {"a":1,"b":{"c":2}}
                // becomes {"a":1,"b":}, so only a survives.
                if (ch == '{') { depth++; if (depth == 1) { buf.Append(ch); continue; } }
                else if (ch == '}') { if (depth == 1) buf.Append(ch); depth--; continue; }
                if (depth == 1) buf.Append(ch);
            }

            string conteudo = buf.ToString();
            // Regex: captura "key": "string" e "key": number/true/false/null.
            Regex re = new Regex(@"""([^""]+)""\s*:\s*(""[^""]*""|-?[0-9]+(?:\.[0-9]+)?|true|false|null)", RegexOptions.Singleline);
            foreach (Match m in re.Matches(conteudo))
            {
                string key = m.Groups[1].Value;
                string val = m.Groups[2].Value;
                // Remove aspas de strings SÓ na extremidade.
                if (val.Length >= 2 && val[0] == '"' && val[val.Length - 1] == '"')
                    val = val.Substring(1, val.Length - 2);
                // Indexer assignment lets a later duplicate key overwrite an earlier one instead
                // of throwing.
                kv[key] = val;
            }
            return kv;
        }

        private static void _CopyOption(IFCExportOptions opts, Dictionary<string, string> kv, string key)
        {
            // An absent key writes nothing, and a rejected key is ignored without logging, unlike
            // in _Opt.
            if (!kv.TryGetValue(key, out string v)) return;
            try
            {
                opts.AddOption(key, v);
            }
            catch { /* opção não mapeada — ignora silenciosamente */ }
        }

        private static bool _AsBool(string v)
        {
            // Only "true" or "false" in any case, or "1", are recognized; "0", "yes", an empty
            // string and null all give false.
            if (string.IsNullOrEmpty(v)) return false;
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            if (v == "1") return true;
            return false;
        }
    }
}
