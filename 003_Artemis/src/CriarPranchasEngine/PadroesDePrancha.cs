using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CriarPranchasEngine
{
    // O que o comando usa como padrão pra ficha que o projeto não definiu:
    // as preferências globais por baixo do projeto. Chaves com prefixo, pra
    // não bater com os dados da ficha.
    public sealed class PadroesDePrancha
    {
        /// <summary>
        /// The prefix is not added inside this class. Lookups use the keys exactly as they are
        /// given.
        /// </summary>
        public const string PREFIXO = "cp_pad_";
        public const string CARIMBO = "carimbo";
        public const string DET_MODO = "det_modo";
        public const string DET_INICIO = "det_inicio";
        public const string NUM_MODELO = "num_modelo";
        public const string NUM_INICIO = "num_inicio";
        // o tipo de viewport por tipo de vista: "vp_" + o tipo de vista
        // normalizado, com os espaços trocados por "_"
        public const string VP_PREFIXO = "vp_";
        public const string MODO_REVIT = "revit";
        public const string MODO_COLOCACAO = "colocacao";
        public const string MODO_ESQUERDA = "esquerda";
        public const string MODO_REGRAS = "regras";
        public const string MODELO_FABRICA = "{disc}-{n}";

        public Dictionary<string, string> Global =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Projeto =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A project value wins over a global one, even when it is empty. Only when neither exists
        /// does the factory default apply.
        /// </summary>
        public string Valor(string chave, string fabrica = "")
        {
            string v;
            if (Projeto != null && Projeto.TryGetValue(chave, out v))
                return v ?? "";
            if (Global != null && Global.TryGetValue(chave, out v))
                return v ?? "";
            return fabrica ?? "";
        }

        public int Inteiro(string chave, int fabrica)
        {
            int n;
            // Parsing is culture-invariant. A value that is empty or not an integer falls back to
            // the factory default.
            return int.TryParse(Valor(chave), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out n) ? n : fabrica;
        }

        public bool DoProjeto(string chave)
        {
            return Projeto != null && Projeto.ContainsKey(chave);
        }

        // A chave do tipo de viewport do tipo de vista: "Planta" -> vp_planta
        private static string _Slug(string tipoDeVista)
        {
            // After normalising, spaces become "_" and everything is lowercased, so "Planta Baixa"
            // becomes "vp_planta_baixa", assuming NormNome keeps the space.
            return MotorPlano.NormNome(tipoDeVista ?? "").Replace(' ', '_')
                .ToLowerInvariant();
        }

        public static string ChaveDoTipoDeVista(string tipoDeVista)
        {
            return VP_PREFIXO + _Slug(tipoDeVista);
        }

        // A chave do modelo de título do tipo de vista: "Planta" -> tt_planta
        public static string ChaveDoModeloDeTitulo(string tipoDeVista)
        {
            return "tt_" + _Slug(tipoDeVista);
        }

        public string TipoViewportPara(string tipoDeVista)
        {
            return Valor(ChaveDoTipoDeVista(tipoDeVista));
        }

        // O tipo de viewport que o nome aponta, entre os disponíveis.
        public static TipoDeViewport TipoPeloNome(
            IEnumerable<TipoDeViewport> tipos, string nome)
        {
            // An empty name never matches any type, and matching is case-insensitive.
            if (string.IsNullOrEmpty(nome)) return null;
            return (tipos ?? new TipoDeViewport[0]).FirstOrDefault(
                t => string.Equals(t.Nome, nome, StringComparison.OrdinalIgnoreCase));
        }
    }
}
