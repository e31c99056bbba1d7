using System.Globalization;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Contadores da ramificacao dentro/fora da vista, uma instancia por motor; Zerar()
    /// limpa a caixa a cada vista, para que cada resumo carregue so o veredicto desta vista.</summary>
    public sealed class TelemetriaRamificaDentro
    {
        public readonly string Motor;
        public readonly string Rotulo;
        public readonly string ChaveCfg;
        public readonly string Unidade;
        public bool Ligado;
        /// <summary>Alvos que bateram o teto de ramificacao.</summary>
        public int AlvosNoTeto;
        /// <summary>Destes, os que tinham posicao fora da vista.</summary>
        public int AlvosComFora;
        /// <summary>Os que so ramificaram dentro da vista.</summary>
        public int AlvosSoDentro;
        /// <summary>Os que ainda tiveram vaga sobrando para posicao de fora.</summary>
        public int AlvosComVagaParaFora;
        public long Dentro;
        public long Fora;
        public long DentroDisponiveis;
        public long ForaDisponiveis;

        public TelemetriaRamificaDentro(string motor, string rotulo, string chaveCfg, string unidade)
        {
            Motor = motor;
            Rotulo = rotulo;
            ChaveCfg = chaveCfg;
            Unidade = unidade;
        }

        /// <summary>
        /// Unlike TelemetriaVetoAnot, this also resets Ligado to false. Each view must turn it on
        /// again before Resumo, or the report shows the uniform-stride branch.
        /// </summary>
        public void Zerar()
        {
            Ligado = false;
            AlvosNoTeto = AlvosComFora = AlvosSoDentro = AlvosComVagaParaFora = 0;
            Dentro = Fora = DentroDisponiveis = ForaDisponiveis = 0L;
        }

        /// <summary>Reparte as vagas: as posicoes DENTRO da vista primeiro, o resto para as de fora
        /// (vagas negativas contam como zero).</summary>
        public static void Repartir(int vagas, int nDentro, int nFora, out int paraDentro, out int paraFora)
        {
            // Clamps a negative vagas to zero, so both outputs come out as 0 instead of going
            // negative.
            if (vagas < 0) vagas = 0;
            // Inside positions take slots first, and outside positions get only what is left,
            // capped by nFora. For example, vagas 5, nDentro 3, nFora 4 gives 3 inside and 2
            // outside. With vagas 2 the result is 2 inside and 0 outside.
            paraDentro = nDentro < vagas ? nDentro : vagas;
            // rest is never negative here, because paraDentro is at most vagas as long as nDentro
            // is not negative.
            int rest = vagas - paraDentro;
            paraFora = nFora < rest ? nFora : rest;
        }

        public string Resumo()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // When the feature is off, only the configuration key is printed. The counters are
            // ignored even if they hold values.
            if (!Ligado)
                return string.Format(inv,
                    "  [{0}] {1} | DESLIGADO (cfg {2}=false): o teto de ramificacao usa o stride uniforme de 415fd55 (dentro e fora da vista na mesma proporcao)",
                    Rotulo, Motor, ChaveCfg);
            return string.Format(inv,
                "  [{0}] {1} | as posicoes que ganham leader: DENTRO da vista primeiro (cfg {2}) | {3} {4}(s) bateram o teto; {5} tinham posicao fora da vista ({6} so ramificaram dentro, {7} com vaga sobrando para fora) | ramificaram {8} de {9} disponivel(is) dentro e {10} de {11} fora",
                Rotulo, Motor, ChaveCfg, AlvosNoTeto, Unidade, AlvosComFora, AlvosSoDentro, AlvosComVagaParaFora,
                Dentro, DentroDisponiveis, Fora, ForaDisponiveis);
        }
    }
}
