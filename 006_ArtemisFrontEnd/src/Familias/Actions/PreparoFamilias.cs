using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.Shared
{
    /// <summary>
    /// Deixa no projeto as famílias do padrão RaltaTix (a lista de carga de PreparoFamiliasRegra),
    /// uma vez por documento, e cuida do registro das cópias guardadas do usuário.
    /// </summary>
    public static partial class PreparoFamilias
    {
        private static MemoPreparoFamilias _memo = new MemoPreparoFamilias(() => DateTime.Now);
        private static readonly Dictionary<string, string> _copiasNoProjeto = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Mudança de estado do preparo de um documento.</summary>
        public static event Action<Document, EstadoPreparo> EstadoMudou;

        /// <summary>As famílias que o último preparo não carregou, com o motivo.</summary>
        public static List<string> UltimasPuladas { get; private set; } = new List<string>();

        public static string UltimaLinhaDiagnostico { get; private set; }

        /// <summary>Raiz das famílias: a pasta configurada (pasta_familias) ou %AppData%\Artemis\Familias.</summary>
        public static string PastaFamilias
        {
            get
            {
                string conf = null;
                try { conf = ArtemisConfig.GetRaw("pasta_familias", ""); } catch { }
                return !string.IsNullOrWhiteSpace(conf) ? conf
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Familias");
            }
        }

        public static string Identidade(Document doc)
            => PreparoFamiliasRegra.IdentidadeDoDocumento(doc.GetHashCode(), doc.PathName);

        public static EstadoPreparo Estado(Document doc) => _memo.Estado(Identidade(doc));

        /// <summary>O próximo GarantirPronto do documento prepara de novo.</summary>
        public static void Invalidar(Document doc) => _Mudar(doc, EstadoPreparo.NaoIniciado);

        /// <summary>As cópias do usuário mudaram no disco: todo documento prepara de novo.</summary>
        public static void CopiasGuardadasMudaram() => _memo = new MemoPreparoFamilias(() => DateTime.Now);

        public static string AcharRfaDoUsuario(string nome, int anoHost, out int anoAchado, out string soPosterior)
            => PreparoFamiliasRegra.AcharRfaDoUsuario(PastaFamilias, PreparoFamiliasRegra.NomeDeArquivo(nome) + ".rfa", anoHost, out anoAchado, out soPosterior);

        /// <summary>Anota que o projeto carregou a família desta cópia guardada, no estado atual do arquivo.</summary>
        public static void RegistrarCopiaNoProjeto(Document doc, string nome, string caminho)
            => _copiasNoProjeto[Identidade(doc) + "|" + nome] = _Selo(caminho);

        /// <summary>Se o projeto já carregou esta cópia, sem mudança no arquivo desde então.</summary>
        public static bool ProjetoJaTemCopia(Document doc, string nome, string caminho)
            => _copiasNoProjeto.TryGetValue(Identidade(doc) + "|" + nome, out string selo) && selo == _Selo(caminho);

        public static bool GarantirPronto(Document doc) => GarantirPronto(doc, null);

        /// <summary>Carrega as famílias da lista de carga que faltam no projeto; false quando uma obrigatória falta.</summary>
        public static bool GarantirPronto(Document doc, IList<string> familiasCitadas)
        {
            if (doc == null) return false;
            string chave = Identidade(doc);
            AcaoPreparo acao = _memo.Decidir(chave);
            if (acao == AcaoPreparo.ManterErro || acao == AcaoPreparo.Aguardar) return false;
            var noProjeto = new HashSet<string>(doc.Elementos.OfType<Family>().Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            if (acao == AcaoPreparo.Conferir && _memo.Presentes(chave).All(noProjeto.Contains)) return true;

            Stopwatch cronometro = Stopwatch.StartNew();
            _Mudar(doc, EstadoPreparo.Preparando);
            int anoHost = VersaoArquivoRevit.VersaoHost(doc);
            var presentes = new List<string>();
            var falhas = new List<string>();
            var puladas = new List<string>();
            int carregadas = 0;
            bool abriu = !doc.IsModifiable;
            Transaction t = abriu ? new Transaction(doc, "RaltaTix — Preparar famílias") : null;
            try
            {
                t?.Start();
                foreach (ItemCargaFamilia item in PreparoFamiliasRegra.ListaDeCargaComProprias(k => ArtemisConfig.GetRaw(k, ""), familiasCitadas))
                {
                    if (noProjeto.Contains(item.Nome)) { presentes.Add(item.Nome); continue; }
                    string soPosterior;
                    string rfa = AcharRfaDoUsuario(item.Nome, anoHost, out _, out soPosterior)
                        ?? (item.DoUsuario ? null : _RfaDeFabrica(item.Arquivo));
                    Family f;
                    if (rfa != null && doc.LoadFamily(rfa, new FamilyLoadOptions(), out f))
                    { presentes.Add(item.Nome); carregadas++; continue; }
                    puladas.Add(item.DoUsuario ? PreparoFamiliasRegra.AvisoPropriaNaoCarregada(item.Nome, soPosterior, anoHost) : item.Nome);
                    if (item.Obrigatoria || item.DoUsuario) falhas.Add(item.Nome);
                }
                t?.Commit();
            }
            finally { t?.Dispose(); }

            _memo.GuardarPresentes(chave, presentes);
            _memo.GuardarFalhas(chave, falhas);
            UltimasPuladas = puladas;
            UltimaLinhaDiagnostico = "[PREPARO] carregadas " + carregadas + ", presentes " + presentes.Count
                + ", puladas " + puladas.Count + " em " + cronometro.ElapsedMilliseconds + " ms";
            _Mudar(doc, falhas.Count == 0 ? EstadoPreparo.Pronta : EstadoPreparo.Erro);
            return falhas.Count == 0;
        }

        /// <summary>O .rfa de fábrica: na pasta das famílias ou na pasta Families ao lado do add-in.</summary>
        private static string _RfaDeFabrica(string arquivo)
        {
            string junto = Path.Combine(Path.GetDirectoryName(typeof(PreparoFamilias).Assembly.Location) ?? "", "Families", arquivo);
            return new[] { Path.Combine(PastaFamilias, arquivo), junto }.FirstOrDefault(File.Exists);
        }

        private static string _Selo(string caminho)
            => File.Exists(caminho) ? caminho + "|" + new FileInfo(caminho).Length + "|" + File.GetLastWriteTimeUtc(caminho).Ticks : caminho;

        private static void _Mudar(Document doc, EstadoPreparo novo)
        {
            if (_memo.Mudar(Identidade(doc), novo)) EstadoMudou?.Invoke(doc, novo);
        }
    }
}
