/*
 * Reads a concrete volume in cubic metres from a Revit element, and stores the path of a custom
 * PDF background, opening either that file or a PDF embedded in the assembly. _VolumeConcretoM3
 * prefers a volume parameter and falls back to summing solid geometry, converting from cubic feet.
 * FundoPdfManager keeps one trimmed path in a text file under the user's application data folder.
 * Every public method rereads that file, so a path saved by SalvarCaminhoCustomizado takes effect
 * on the next call with no cached state.
 */
using Autodesk.Revit.DB;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ComprasDoMeuJeito;

namespace ListaMateriaisCore
{
    public static partial class ListaMateriaisBackend
    {
        private sealed partial class _LeitorItem
        {
            /// <summary>
            /// Converts cubic feet to cubic metres, because Revit reports volumes in internal feet
            /// units; for example, 10 ft³ becomes 0.283168 m³.
            /// </summary>
            private const double M3_POR_PE3 = 0.0283168;

            /// <summary>
            /// Returns 0 when nothing yields a volume; any exception is swallowed and the total
            /// reached so far is returned.
            /// </summary>
            private double _VolumeConcretoM3()
            {
                Element elemento = _el;
                double volume = 0d;
                try
                {
                    // The computed host volume parameter is tried first, then an instance
                    // parameter looked up by the name Volume; only a Double value is read.
                    Parameter param = elemento.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)
                                      ?? elemento.LookupParameter("Volume");
                    if (param != null && param.HasValue && param.StorageType == StorageType.Double)
                    {
                        volume = param.AsDouble() * M3_POR_PE3;
                    }

                    // Falls back to geometry when the parameter is absent, not a Double, or not
                    // positive.
                    if (volume <= 0d)
                    {
                        var opcoes = new Options { DetailLevel = ViewDetailLevel.Coarse };
                        GeometryElement geometria = elemento.get_Geometry(opcoes);
                        if (geometria != null)
                        {
                            foreach (GeometryObject obj in geometria)
                            {
                                if (obj is Solid solido && solido.Volume > 0d)
                                {
                                    volume += solido.Volume * M3_POR_PE3;
                                }

                                // Solids inside family instances are reached through their
                                // instance geometry, one nesting level deep; instances nested
                                // further down are not walked.
                                if (obj is GeometryInstance instancia)
                                {
                                    foreach (GeometryObject interno in instancia.GetInstanceGeometry())
                                    {
                                        if (interno is Solid solidoInterno && solidoInterno.Volume > 0d)
                                        {
                                            volume += solidoInterno.Volume * M3_POR_PE3;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                return volume;
            }

            private sealed class _Erro
            {
                public Exception Ex;
            }

            internal sealed class FaltaLeitura : Exception
            {
                /// <summary>
                /// The message includes the key k, so the reading that was not recorded can be
                /// identified from the exception text.
                /// </summary>
                public FaltaLeitura(string k) : base("leitura nao gravada: " + k)
                {
                }
            }
        }

        private sealed class _ResultadoItem
        {
            public _Item Item;
            public _Pendente Pend;
            public bool TemVolConcreto;
            public double VolConcreto;
        }

        private sealed class _TempoItens
        {
            public long Texto;
            public long[] Bloco = new long[4];
        }

        private struct _RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    public static class FundoPdfManager
    {
        private const string NOME_RECURSO_EMBARCADO = "FundoPdfPadrao.pdf";

        /// <summary>
        /// Creates the Artemis folder under ApplicationData on every call, so even callers that
        /// only read make sure it exists.
        /// </summary>
        public static string GetConfigPath()
        {
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, "Artemis_FundoPdf.cfg");
        }

        /// <summary>
        /// Returns null when the config file is missing, holds only whitespace, or cannot be read;
        /// otherwise returns the trimmed path, which is not checked for existence here.
        /// </summary>
        public static string CarregarCaminhoCustomizado()
        {
            string config = GetConfigPath();
            if (!File.Exists(config))
                return null;

            try
            {
                string caminho = File.ReadAllText(config, Encoding.UTF8).Trim();
                return string.IsNullOrWhiteSpace(caminho) ? null : caminho;
            }
            catch
            {
                return null;
            }
        }

        public static void SalvarCaminhoCustomizado(string caminho)
        {
            string config = GetConfigPath();
            // A null or blank path clears the setting by deleting the config file; errors from the
            // deletion are ignored, while errors from the write below reach the caller.
            if (string.IsNullOrWhiteSpace(caminho))
            {
                if (File.Exists(config))
                {
                    try { File.Delete(config); } catch { }
                }
                return;
            }
            File.WriteAllText(config, caminho.Trim(), Encoding.UTF8);
        }

        public static void ResetarParaPadrao()
        {
            SalvarCaminhoCustomizado(null);
        }

        /// <summary>
        /// Produces display text for three cases: the default, a saved path whose file no longer
        /// exists (the default is then used), or the custom file name.
        /// </summary>
        public static string DescricaoFundoAtual()
        {
            string caminho = CarregarCaminhoCustomizado();
            if (string.IsNullOrEmpty(caminho))
                return "Padrao (embarcado na DLL)";
            if (!File.Exists(caminho))
                return "Customizado nao encontrado: " + caminho + "  (usando padrao)";
            return "Customizado: " + Path.GetFileName(caminho);
        }

        public static bool TemCustomizadoValido()
        {
            string caminho = CarregarCaminhoCustomizado();
            return !string.IsNullOrEmpty(caminho) && File.Exists(caminho);
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose of it.
        /// </summary>
        public static Stream AbrirFundoStream()
        {
            string caminho = CarregarCaminhoCustomizado();
            // If the custom file exists but cannot be opened, control falls through to the
            // embedded resource.
            if (!string.IsNullOrEmpty(caminho) && File.Exists(caminho))
            {
                try
                {
                    return File.OpenRead(caminho);
                }
                catch
                {
                    // segue para o fundo embarcado
                }
            }

            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] recursos = assembly.GetManifestResourceNames();
            // Manifest resource names carry a namespace prefix, so the PDF is matched by a
            // case-insensitive suffix, and the first match wins.
            string recurso = recursos.FirstOrDefault(n => n.EndsWith(NOME_RECURSO_EMBARCADO, StringComparison.OrdinalIgnoreCase));
            if (recurso == null)
            {
                // The error lists every resource name in the assembly so that a missing embedded
                // PDF can be diagnosed.
                string lista = recursos.Length == 0 ? "(nenhum)" : string.Join("\n  - ", recursos);
                throw new InvalidOperationException(
                    "Fundo PDF padrao nao foi encontrado embarcado na DLL.\n\nRecursos disponiveis no assembly:\n  - " + lista);
            }

            Stream stream = assembly.GetManifestResourceStream(recurso);
            if (stream == null)
                throw new InvalidOperationException("Nao foi possivel abrir o stream do recurso '" + recurso + "'.");
            return stream;
        }
    }
}
