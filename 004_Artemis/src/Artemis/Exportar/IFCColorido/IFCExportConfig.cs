/*
 * Stores named IFC export settings as flat JSON files in a per-user application-data folder and
 * lists them after four presets that are built in code. Saving, deleting and renaming all derive
 * the file path from the sanitized Nome, so a setting's name and its file name stay paired.
 * Serialization walks IFCExportConfig's public properties by reflection and writes one key per
 * property except IsBuiltIn. Loading matches keys back to properties with a regex, so a new
 * property of a type handled here needs no change to this code. Presets carry IsBuiltIn and Salvar
 * refuses them, so a caller must Clone a preset before saving it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Artemis.Exportar.IFCColorido
{
    // Gestao de configuracoes nomeadas de exportacao IFC.
    //
    //   Pasta:        %APPDATA%\Artemis\IFCConfigs\<nome>.json
    //   Built-ins:    3 presets do Revit Export IFC (Coordination/Reference/DesignTransfer) + 1 da RaltaTix
    //                 (built-ins NUNCA sao gravados em disco — flag IsBuiltIn bloqueia).
    //
    // Campos = todas as propriedades publicas de IFCExportConfig (nomes identicos), exceto IsBuiltIn.
    // Sanitiza o nome removendo caracteres invalidos de filesystem.
    public static class IFCConfigRepository
    {
        public static string PastaPresets
        {
            get
            {
                // The path is recomputed on every access and never cached, so it always reflects
                // the current user's roaming application-data folder.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Artemis", "IFCConfigs");
            }
        }

        // Lista todas as configs disponiveis (built-ins primeiro, depois usuario, em ordem alfabetica).
        public static List<IFCExportConfig> Listar()
        {
            // Built-ins come first in their fixed order, then the user files already sorted by
            // ListarDoUsuario. The two groups are concatenated without deduplication, so a user
            // file named like a preset appears twice.
            var lista = new List<IFCExportConfig>();
            lista.AddRange(ObterBuiltIns());
            lista.AddRange(ListarDoUsuario());
            return lista;
        }

        // Apenas as configs gravadas em disco.
        public static List<IFCExportConfig> ListarDoUsuario()
        {
            var lista = new List<IFCExportConfig>();
            try
            {
                if (!Directory.Exists(PastaPresets)) return lista;
                string[] filesJson = Directory.GetFiles(PastaPresets, "*.json");
                foreach (string f in filesJson)
                {
                    try
                    {
                        // Carregar returns null only when the file disappears between GetFiles and
                        // the read. Bad values inside a file are swallowed key by key in
                        // _DeserializarEm, so a damaged file usually loads with defaults rather
                        // than being skipped.
                        IFCExportConfig c = Carregar(f);
                        if (c != null)
                        {
                            // JSON written by Salvar never contains IsBuiltIn, but a hand-added
                            // "IsBuiltIn": true key would be accepted because the property is
                            // writable. Resetting it here keeps every disk file editable and
                            // saveable.
                            c.IsBuiltIn = false;
                            lista.Add(c);
                        }
                    }
                    catch
                    {
                        // arquivo corrompido — ignora, nao derruba a lista
                    }
                }
            }
            catch
            {
                // pasta inacessivel — devolve lista vazia (built-ins continuam disponiveis)
            }
            // The sort uses the current culture and ignores case, so "alfa" comes before "Beta".
            return lista.OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // Le uma config JSON do disco.
        public static IFCExportConfig Carregar(string pathJson)
        {
            // A missing file yields null instead of an exception, and ImportarDeArquivo passes
            // that null on to its caller.
            if (!File.Exists(pathJson)) return null;
            string raw = File.ReadAllText(pathJson, Encoding.UTF8);
            string nomeBase = Path.GetFileNameWithoutExtension(pathJson);
            // Because loading starts from a fresh instance, any key absent from the JSON keeps its
            // property initializer. For example, a file holding only Nome loads with VersaoIFC 21
            // and IncluirElementosDeAco true.
            var cfg = new IFCExportConfig();
            _DeserializarEm(cfg, raw);
            // The name inside the JSON wins; the file name is only a fallback when Nome is missing
            // or empty, so a file renamed outside Renomear keeps showing its old name.
            if (string.IsNullOrEmpty(cfg.Nome)) cfg.Nome = nomeBase;
            return cfg;
        }

        // Serializa e grava no arquivo (sanitiza o nome para virar nome valido de arquivo).
        public static string Salvar(IFCExportConfig cfg)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            if (cfg.IsBuiltIn)
                throw new InvalidOperationException("Presets built-in não podem ser gravados. Duplique antes.");
            // The folder is created on first save, which is why ListarDoUsuario must tolerate its
            // absence.
            if (!Directory.Exists(PastaPresets)) Directory.CreateDirectory(PastaPresets);
            // Two names that differ only by characters stripped in _Sanitizar map to the same
            // file, and the later save replaces the earlier one. For example, "A/B" and "AB" both
            // write AB.json.
            string nomeArquivo = _Sanitizar(cfg.Nome) + ".json";
            string path = Path.Combine(PastaPresets, nomeArquivo);
            // UTF8Encoding(false) writes no byte-order mark. Reading with Encoding.UTF8 in
            // Carregar handles files with or without one.
            File.WriteAllText(path, _Serializar(cfg), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Locates the file with the same sanitized-name rule as Salvar. It returns false both when
        /// the file is absent and when the delete throws. Presets never have a file, so deleting
        /// one by name returns false.
        /// </summary>
        public static bool Excluir(string nome)
        {
            string pathJson = Path.Combine(PastaPresets, _Sanitizar(nome) + ".json");
            if (!File.Exists(pathJson)) return false;
            try
            {
                File.Delete(pathJson);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The old and new names are compared only after sanitizing. A rename that differs only in
        /// case or in stripped characters therefore resolves to an existing file and returns false
        /// without touching the disk.
        /// </summary>
        public static bool Renomear(string nomeAntigo, string nomeNovo)
        {
            string oldJson = Path.Combine(PastaPresets, _Sanitizar(nomeAntigo) + ".json");
            string newJson = Path.Combine(PastaPresets, _Sanitizar(nomeNovo)  + ".json");
            if (!File.Exists(oldJson) || File.Exists(newJson)) return false; // origem ausente ou conflito
            try
            {
                // The file moves and the Nome stored inside the JSON is rewritten to the new name,
                // because Carregar prefers it over the file name.
                File.Move(oldJson, newJson);
                IFCExportConfig cfg = Carregar(newJson);
                // Nome keeps the unsanitized new name, so characters removed from the file name
                // still show in the list.
                cfg.Nome = nomeNovo;
                File.WriteAllText(newJson, _Serializar(cfg), new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same format as Salvar but skips the built-in check, so presets can also be
        /// exported to any path the caller chooses.
        /// </summary>
        public static string ExportarParaArquivo(IFCExportConfig cfg, string destino)
        {
            File.WriteAllText(destino, _Serializar(cfg), new UTF8Encoding(false));
            return destino;
        }

        /// <summary>
        /// Only reads the file. The result is not copied into PastaPresets until the caller passes
        /// it to Salvar, and its Nome comes from the JSON or, failing that, from the file name.
        /// </summary>
        public static IFCExportConfig ImportarDeArquivo(string origem)
        {
            return Carregar(origem);
        }

        // 4 presets disponiveis: 3 do Revit + 1 da RaltaTix.
        public static List<IFCExportConfig> ObterBuiltIns()
        {
            // Each call builds new instances, so a caller that edits a returned preset does not
            // affect later calls or Listar.
            return new List<IFCExportConfig>
            {
                _Coordenacao2x3CV2(),
                _ReferenciaIFC4(),
                _DesignTransferIFC4(),
                _ArtemisColoridoPadrao()
            };
        }

        private static IFCExportConfig _Coordenacao2x3CV2()
        {
            // VersaoIFC uses the numeric codes listed beside that property. Any property not set
            // here keeps its class default.
            return new IFCExportConfig
            {
                Nome = "Vista de coordenação IFC 2x3 2.0",
                IsBuiltIn = true,
                Descricao = "IFC 2x3 Coordination View 2.0 — padrão para troca BIM interdisciplinar.",
                VersaoIFC = 21,
                TipoArquivo = IFCFileFormat.IFC,
                LimitesEspaco = 0,
                DividirParedesColunasDutosPorNivel = false,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                IncluirElementosDeAco = true,
                NivelDetalhe = IFCTessellationLOD.Baixo,
                LocalDoProjeto = IFCSitePlacement.Shared,
            };
        }

        private static IFCExportConfig _ReferenciaIFC4()
        {
            // Compared with the 2x3 preset, this one switches to code 25, medium tessellation and
            // ManterSuavizacaoComoTriangulacao.
            return new IFCExportConfig
            {
                Nome = "Vista de referência IFC4",
                IsBuiltIn = true,
                Descricao = "IFC4 Reference View — geometria apenas para referência.",
                VersaoIFC = 25,
                TipoArquivo = IFCFileFormat.IFC,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                IncluirElementosDeAco = true,
                ManterSuavizacaoComoTriangulacao = true,
                NivelDetalhe = IFCTessellationLOD.Medio,
                LocalDoProjeto = IFCSitePlacement.Shared,
            };
        }

        private static IFCExportConfig _DesignTransferIFC4()
        {
            // Code 26 with high detail, and the only one of the three mapped presets that also
            // enables the Revit and material property sets.
            return new IFCExportConfig
            {
                Nome = "Vista de transferência de projeto IFC4",
                IsBuiltIn = true,
                Descricao = "IFC4 Design Transfer View — para continuar modelagem em outro software.",
                VersaoIFC = 26,
                TipoArquivo = IFCFileFormat.IFC,
                ExportarPsetsDoRevit = true,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                ExportarPsetsDoMaterial = true,
                IncluirElementosDeAco = true,
                NivelDetalhe = IFCTessellationLOD.Alto,
                LocalDoProjeto = IFCSitePlacement.Shared,
            };
        }

        private static IFCExportConfig _ArtemisColoridoPadrao()
        {
            // This preset enables the view-dependent flags SomenteElementosVisiveisNaVista and
            // UsarVistaAtivaAoCriarGeometria, so its output depends on the View3D passed to the
            // exporter.
            return new IFCExportConfig
            {
                Nome = "RaltaTix — Colorido (padrão)",
                IsBuiltIn = true,
                Descricao = "Configuração otimizada da RaltaTix para exportação colorida (preserva materiais e propriedades de sistema).",
                VersaoIFC = 21,                                          // IFC2x3
                TipoArquivo = IFCFileFormat.IFC,
                LimitesEspaco = 0,
                DividirParedesColunasDutosPorNivel = false,
                ExportarPsetsDoRevit = true,
                ExportarPsetsComunsIFC = true,
                ExportarQuantidadesBase = true,
                ExportarPsetsDoMaterial = true,
                SomenteElementosVisiveisNaVista = true,
                UsarVistaAtivaAoCriarGeometria = true,
                IncluirElementosDeAco = true,
                NivelDetalhe = IFCTessellationLOD.Alto,
                ArmazenarIFCGUIDNoElemento = true,
                LocalDoProjeto = IFCSitePlacement.Shared,
                HeaderAplicacao = "RaltaTix",
            };
        }

        // ---- Serializacao/Desserializacao JSON simples (uma chave por propriedade publica) ----
        // Bools como true/false, enums como inteiro, listas como arrays de strings.
        private static string _Serializar(IFCExportConfig cfg)
        {
            // Pairs follow reflection order, which carries no guaranteed sequence, with a comma
            // after every pair but the last and a two-space indent. Key order does not matter on
            // read-back, because _DeserializarEm looks keys up by name.
            var sb = new StringBuilder();
            sb.AppendLine("{");
            var pares = new List<KeyValuePair<string, string>>();
            foreach (PropertyInfo p in typeof(IFCExportConfig).GetProperties())
            {
                if (p.Name == "IsBuiltIn") continue; // flag de built-in nao e persistida
                object valor = p.GetValue(cfg, null);
                pares.Add(new KeyValuePair<string, string>(p.Name, _ValorJson(valor)));
            }
            for (int i = 0; i < pares.Count; i++)
            {
                KeyValuePair<string, string> kv = pares[i];
                sb.Append("  \"").Append(kv.Key).Append("\": ").Append(kv.Value);
                if (i < pares.Count - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// The type checks run in order and each returns. An enum is written as its integer, so
        /// IFCTessellationLOD values are stored as numbers. A double uses "R" so it reads back
        /// unchanged; 0.1 stays 0.1. Any other type falls through to a quoted ToString.
        /// </summary>
        private static string _ValorJson(object v)
        {
            if (v == null) return "null";
            if (v is bool b) return b ? "true" : "false";
            if (v is int i) return i.ToString(CultureInfo.InvariantCulture);
            if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (v is Enum) return ((int)v).ToString(CultureInfo.InvariantCulture);
            if (v is List<string> lista)
                return "[" + string.Join(", ", lista.Select(s => "\"" + _Escape(s) + "\"")) + "]";
            return "\"" + _Escape(v.ToString()) + "\"";
        }

        private static string _Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again. For example, C:\x"y becomes C:\\x\"y. Carriage returns
            // are dropped, so "a\r\nb" is written as a\nb.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
        }

        private static void _DeserializarEm(IFCExportConfig cfg, string raw)
        {
            // The lookup ignores case, so a hand-edited "nome" key still fills Nome.
            Dictionary<string, PropertyInfo> props = typeof(IFCExportConfig).GetProperties()
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);
            // Each match is one "key": value pair anywhere in the text. The value is a quoted
            // string with backslash escapes, a bracketed array, a number, true, false or null.
            // Braces and commas are never checked, so whitespace and line layout do not matter.
            var rx = new Regex("\"([^\"]+)\"\\s*:\\s*(\"(?:\\\\.|[^\"\\\\])*\"|\\[[^\\]]*\\]|-?[0-9]+(?:\\.[0-9]+)?|true|false|null)",
                               RegexOptions.Singleline);
            foreach (Match m in rx.Matches(raw))
            {
                string chave = m.Groups[1].Value;
                string valor = m.Groups[2].Value;
                // Unknown keys and read-only properties are skipped. The try around each key means
                // one bad value resets only its own property.
                if (!props.TryGetValue(chave, out PropertyInfo prop) || !prop.CanWrite) continue;
                try
                {
                    Type tipo = prop.PropertyType;
                    if (tipo == typeof(string))
                    {
                        prop.SetValue(cfg, _ParseStringJson(valor), null);
                    }
                    else if (tipo == typeof(bool))
                    {
                        // Any value other than true, including null or a number, sets false rather
                        // than keeping the default.
                        prop.SetValue(cfg, valor.Equals("true", StringComparison.OrdinalIgnoreCase), null);
                    }
                    else if (tipo == typeof(int))
                    {
                        // When TryParse fails it leaves 0. So 2.5 or null on an int property
                        // stores 0, and FaseIdInt then becomes 0 instead of -1.
                        int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x);
                        prop.SetValue(cfg, x, null);
                    }
                    else if (tipo == typeof(double))
                    {
                        // NumberStyles.Float with the invariant culture reads the dot-decimal text
                        // that "R" writes. A failed parse stores 0.0.
                        double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
                        prop.SetValue(cfg, x, null);
                    }
                    else if (tipo.IsEnum)
                    {
                        int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x);
                        // Enum.ToObject also accepts numbers with no named member, so an
                        // out-of-range integer is stored as is rather than rejected.
                        prop.SetValue(cfg, Enum.ToObject(tipo, x), null);
                    }
                    else if (tipo == typeof(List<string>))
                    {
                        // Strips the brackets and collects each quoted item, undoing only escaped
                        // quotes. An empty array gives an empty list that replaces the default
                        // one.
                        string interno = valor.Trim().TrimStart('[').TrimEnd(']');
                        var lista = new List<string>();
                        foreach (Match item in Regex.Matches(interno, "\"((?:\\\\.|[^\"\\\\])*)\""))
                            lista.Add(item.Groups[1].Value.Replace("\\\"", "\""));
                        prop.SetValue(cfg, lista, null);
                    }
                }
                catch
                {
                    // valor invalido — mantem o default da propriedade
                }
            }
        }

        private static string _ParseStringJson(string v)
        {
            if (v == null) return "";
            // Surrounding quotes are removed only when both ends are quotes. Otherwise the text is
            // processed as given.
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
                v = v.Substring(1, v.Length - 2);
            var sb = new StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++)
            {
                char ch = v[i];
                // Each backslash is dropped and the next character is taken literally, with only n
                // mapped to a newline. For example, C:\\x\"y reads back as C:\x"y. A lone
                // backslash at the end is kept.
                if (ch == '\\' && i + 1 < v.Length)
                {
                    char prox = v[++i];
                    sb.Append(prox == 'n' ? '\n' : prox);
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        private static string _Sanitizar(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "config";
            char[] invalidos = Path.GetInvalidFileNameChars();
            // On Windows this removes characters such as ':' and '/', then trims. For example,
            // "Obra: A/B " becomes "Obra AB". A name made only of such characters or whitespace
            // falls back to "config", like a null or empty name.
            string limpo = new string(nome.Where(c => Array.IndexOf(invalidos, c) < 0).ToArray()).Trim();
            return string.IsNullOrEmpty(limpo) ? "config" : limpo;
        }
    }

    // Modelo serializavel de uma configuracao de exportacao IFC.
    // IsBuiltIn nao entra no JSON gravado (nao faz sentido persistir o flag de built-in).
    public class IFCExportConfig
    {
        // ---- Metadados (nao vao no JSON gravado)
        public bool IsBuiltIn { get; set; } = false;

        // ---- Identificacao
        public string Nome { get; set; } = "Nova configuração";
        public string Descricao { get; set; } = "";
        /// <summary>
        /// With no initializer this holds the enum's zero value, which is also what a file without
        /// this key loads. The same applies to ArquivosVinculados and LocalDoProjeto.
        /// </summary>
        public IFCFileFormat TipoArquivo { get; set; }

        // ---- Geometria
        public int LimitesEspaco { get; set; } = 0;
        public bool DividirParedesColunasDutosPorNivel { get; set; } = false;
        public bool EndAtribuirAoSite { get; set; } = false;
        public bool EndAtribuirAoBuilding { get; set; } = false;
        public IFCLinkedFileExport ArquivosVinculados { get; set; }
        public bool SomenteElementosVisiveisNaVista { get; set; } = false;
        public bool ExportarAmbientesAreasEmVistas3D { get; set; } = false;
        public bool ExportarElementosDaPlanta2D { get; set; } = false;
        public bool ExportarEixosDoForro { get; set; } = false;
        public bool ExportarPsetsDoRevit { get; set; } = false;
        public bool ExportarPsetsDoMaterial { get; set; } = false;
        public bool ExportarTabelasComoPsets { get; set; } = false;
        public bool ExportarSomenteTabelasTituloIFC { get; set; } = false;
        public bool ExportarPsetsDoUsuario { get; set; } = false;
        public bool PermitirPropriedadesTipoEmPsetsInstancia { get; set; } = false;
        public bool ExportarTabelaMapeamentoParametro { get; set; } = false;
        public bool ExportarPecasComoElementosConstrucao { get; set; } = false;
        public bool PermitirModeloSolidoMisto { get; set; } = false;
        public bool UsarVistaAtivaAoCriarGeometria { get; set; } = false;
        public bool UsarNomeTipoFamiliaParaReferencia { get; set; } = false;
        public bool UsarLimites2DParaVolumeAmbiente { get; set; } = false;
        public bool IncluirElevacaoIFCSite { get; set; } = false;
        public bool ArmazenarIFCGUIDNoElemento { get; set; } = false;
        public bool ExportarCaixaDelimitadora { get; set; } = false;
        public bool ManterSuavizacaoComoTriangulacao { get; set; } = false;
        public bool UsarSomenteNomeDoTipoParaIFCType { get; set; } = false;
        public bool UsarNomeVisivelDoRevitComoIFCEntity { get; set; } = false;
        public bool SempreExportarPisosTelhadosUnicaEntidade { get; set; } = false;
        public bool DefinirUltimaModificacaoComoAutor { get; set; } = false;
        public bool ExportarBarrasVergalhoesUniformesSeparadas { get; set; } = false;
        public string CaminhoMapeamentoCategoria { get; set; } = "";
        public int FaseIdInt { get; set; } = -1; // ElementId; -1 = InvalidElementId
        public IFCTessellationLOD NivelDetalhe { get; set; } = IFCTessellationLOD.Baixo;

        // ---- Conteudo
        public bool IncluirElementosDeAco { get; set; } = true;

        public bool ExportarPsetsComunsIFC { get; set; } = true;

        public bool ExportarQuantidadesBase { get; set; } = true;

        /// <summary>
        /// This is the only mutable reference member. Clone copies it so that list edits on a copy
        /// do not reach the original.
        /// </summary>
        public List<string> EntidadesIFCExcluidas { get; set; } = new List<string>();

        public string CaminhoPsetsDoUsuario { get; set; } = "";
        public string CaminhoTabelaMapeamentoParametro { get; set; } = "";

        // ---- Versao IFC
        public int VersaoIFC { get; set; } = 21; // 21=IFC2x3 CV2, 25=IFC4 Reference View, 26=IFC4 Design Transfer View

        /// <summary>
        /// Free text with no validation here; it is stored and reloaded as a plain string.
        /// </summary>
        public string RequisitoIntercambio { get; set; } = "NotDefined";

        // ++ header (metadata IFC escrita no arquivo .ifc).
        public string HeaderOrganizacao { get; set; } = "";
        public string HeaderEnderecoOrganizacao { get; set; } = "";
        public string HeaderAutor { get; set; } = "";
        public string HeaderAutorizacao { get; set; } = "";
        public string HeaderAplicacao { get; set; } = "RaltaTix";

        // ++ Endereco estruturado.
        public string EndLinha1 { get; set; } = "";
        public string EndLinha2 { get; set; } = "";
        public string EndCidade { get; set; } = "";
        public string EndEstado { get; set; } = "";
        public string EndCEP { get; set; } = "";
        public string EndPais { get; set; } = "Brasil";
        public string EndProposito { get; set; } = "";

        // ---- Classificacao
        public string ClassificacaoNome { get; set; } = "";
        public string ClassificacaoFonte { get; set; } = "";
        public string ClassificacaoEdicao { get; set; } = "";
        public string ClassificacaoDataEdicao { get; set; } = "";
        public string ClassificacaoLocal { get; set; } = "";
        public string ClassificacaoCampo { get; set; } = "";

        // ---- Posicionamento
        public IFCSitePlacement LocalDoProjeto { get; set; }

        // ---- Georreferenciamento (EPSG)
        public string GeoRefCodigoEPSG { get; set; } = "";
        public string GeoRefCRSNome { get; set; } = "";
        public string GeoRefCRSDescricao { get; set; } = "";
        public string GeoRefDatumGeodesico { get; set; } = "";
        /// <summary>
        /// The GeoRef doubles round-trip through the "R" format and the invariant culture, so
        /// coordinates keep full precision on disk.
        /// </summary>
        public double GeoRefEastings { get; set; } = 0.0;
        public double GeoRefNorthings { get; set; } = 0.0;
        public double GeoRefElevacao { get; set; } = 0.0;
        public double GeoRefAnguloNorte { get; set; } = 0.0;

        /// <summary>
        /// MemberwiseClone copies every value. Strings are immutable, so sharing them is harmless,
        /// but the list is copied separately. IsBuiltIn is cleared so the copy of a preset can go
        /// to Salvar. Nome is unchanged, so saving a copy without renaming writes a file named
        /// after the preset.
        /// </summary>
        public IFCExportConfig Clone()
        {
            var c = (IFCExportConfig)MemberwiseClone();
            c.EntidadesIFCExcluidas = new List<string>(EntidadesIFCExcluidas);
            c.IsBuiltIn = false;
            return c;
        }
    }
}
