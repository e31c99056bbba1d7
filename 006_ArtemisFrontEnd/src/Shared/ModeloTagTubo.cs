using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Um modelo de tag de tubo: nome, família e os tipos da tag para cada
    /// sentido do fluxo, com posição e offsets do texto.
    /// </summary>
    [DataContract]
    public class ModeloTagTubo
    {
        [DataMember(Order = 0)] public bool Ativo { get; set; }
        [DataMember(Order = 1)] public string Nome { get; set; }
        [DataMember(Order = 2)] public string Familia { get; set; }
        /// <summary>
        /// Tipo da tag do trecho que segue o fluxo (sentido +).
        /// </summary>
        [DataMember(Order = 3)] public string TipoPositivo { get; set; }
        /// <summary>
        /// Tipo da tag do mesmo tubo quando o referencial está ao
        /// contrário do fluxo (sentido -).
        /// </summary>
        [DataMember(Order = 4)] public string TipoNegativo { get; set; }
        [DataMember(Order = 5)] public string Posicao { get; set; }
        // Condições aninhadas do modelo.
        [DataMember(Order = 6, EmitDefaultValue = false)]
        public ListaMateriaisCore.CondicoesAvancadas.No Condicoes { get; set; }
        // Tipos antigos que também são aceitos para o modelo.
        [DataMember(Order = 7, EmitDefaultValue = false)]
        public List<string> TiposLegados { get; set; }
        /// <summary>
        /// The DataMember order numbers are not in declaration order; Flecha is 9 and the offsets
        /// are 10–12, which fixes their position in the serialized output.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        public string Origem { get; set; }
        /// <summary>
        /// Offset antigo, em milímetros, válido nos dois sentidos.
        /// </summary>
        [DataMember(Order = 10, EmitDefaultValue = false)]
        public double OffsetMm { get; set; }
        /// <summary>
        /// Exceção do usuário quando o tubo segue o fluxo (sentido +).
        /// </summary>
        [DataMember(Order = 11, EmitDefaultValue = false)]
        public double OffsetPositivoMm { get; set; }
        /// <summary>
        /// Exceção do usuário quando o referencial está contra o fluxo (sentido -).
        /// </summary>
        [DataMember(Order = 12, EmitDefaultValue = false)]
        public double OffsetNegativoMm { get; set; }
        /// <summary>
        /// Flecha is read before Posicao is resolved in _DepoisDeLer, and it chooses the default
        /// position when no position was saved.
        /// </summary>
        [DataMember(Order = 9, EmitDefaultValue = false)]
        public bool Flecha { get; set; }

        /// <summary>
        /// Offset oficial para o papel. Se houver offset antigo sem a exceção
        /// nova, ele continua valendo nos dois sentidos até o usuário ajustar.
        /// </summary>
        public double OffsetDoSentidoMm(int sentido)
        {
            // The fallback between the legacy OffsetMm and the per-direction values is decided in
            // PosicaoTagTubo.OffsetDoSentidoMm.
            return PosicaoTagTubo.OffsetDoSentidoMm(
                OffsetPositivoMm, OffsetNegativoMm, OffsetMm, sentido);
        }

        /// <summary>
        /// Verifica se o papel do trecho tem modelo utilizável.
        /// </summary>
        public bool SentidoTemTipo(int sentido)
        {
            // A negative role uses TipoNegativo; zero or positive uses TipoPositivo. A family is
            // also required.
            string tipo = PosicaoTagTubo.PapelDoSentido(sentido) < 0
                ? TipoNegativo : TipoPositivo;
            return !string.IsNullOrWhiteSpace(Familia) && !string.IsNullOrWhiteSpace(tipo);
        }

        /// <summary>
        /// Move apenas a exceção do sentido atual, sem alterar o outro lado nem relocar o texto.
        /// </summary>
        public bool AjustarOffset(int sentido, int passos, out double antes, out double novo)
        {
            int papel = PosicaoTagTubo.PapelDoSentido(sentido);
            // Before is set even when the method returns false, so callers can show the current
            // value.
            antes = OffsetDoSentidoMm(papel);
            novo = antes;
            if (!SentidoTemTipo(papel)) return false;

            // Migração preguiçosa: copia o antigo para os dois lados e só depois
            // grava a correção escolhida pelo usuário.
            if (OffsetMm != 0.0)
            {
                double migradoPositivo = OffsetDoSentidoMm(1);
                double migradoNegativo = OffsetDoSentidoMm(-1);
                OffsetPositivoMm = migradoPositivo;
                OffsetNegativoMm = migradoNegativo;
                OffsetMm = 0.0;
            }

            // Read again after migration so the step starts from the migrated value.
            antes = OffsetDoSentidoMm(papel);
            novo = PosicaoTagTubo.PassoOffsetMm(antes, passos);
            if (papel < 0) OffsetNegativoMm = novo;
            else OffsetPositivoMm = novo;
            return true;
        }

        public ModeloTagTubo()
        {
            _Padroes();
        }

        // Defaults antes de cada leitura do JSON; a posição fica nula para
        // saber se veio gravada.
        [OnDeserializing]
        private void _AntesDeLer(StreamingContext c)
        {
            _Padroes();
            // Posicao is cleared after the defaults so _DepoisDeLer can tell a saved position from
            // a missing one. Older JSON without it then gets a position derived from Flecha.
            Posicao = null;
        }

        // Sem posição gravada, ela é deduzida da flecha.
        [OnDeserialized]
        private void _DepoisDeLer(StreamingContext c)
        {
            if (Posicao == null)
                Posicao = Flecha ? "meio" : "acima";
        }

        private void _Padroes()
        {
            Ativo = true;
            Nome = "";
            Familia = "";
            TipoPositivo = "";
            TipoNegativo = "";
            Posicao = "acima";
            Flecha = false;
            // All offsets are zero, which EmitDefaultValue=false leaves out when saving, so
            // default offsets never appear in the JSON.
            OffsetMm = 0.0; OffsetPositivoMm = 0.0; OffsetNegativoMm = 0.0;
        }
    }
}
