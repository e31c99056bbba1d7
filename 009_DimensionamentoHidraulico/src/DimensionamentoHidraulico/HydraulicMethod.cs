namespace DimensionamentoHidraulico
{
    /// <summary>Fórmula da perda de carga distribuída.</summary>
    public enum HydraulicMethod
    {
        HazenWilliams,
        FairWhippleHsiao,
        DarcyWeisbach
    }

    /// <summary>Vazão de cálculo: pesos relativos (NBR 5626) ou soma direta das vazões.</summary>
    public enum MetodoVazao
    {
        Pesos,
        SomaVazoes
    }

    /// <summary>Perda localizada: comprimento equivalente (Leq) ou coeficiente K.</summary>
    public enum ModoPerdaLocalizada
    {
        ComprimentoEquivalente,
        CoeficienteK
    }

    /// <summary>De onde veio a vazão atribuída a uma ponta (ordem de confiança do AtribuidorDeVazao).</summary>
    public enum FonteVazao
    {
        ParametroElemento,
        VazaoConector,
        NomeAparelho,
        AlturaEstimada,
        Manual,
        NaoIdentificado
    }

    /// <summary>Grandeza pintada na vista de análise 3D.</summary>
    public enum GrandezaAnalise
    {
        Vazao,
        PerdaDistribuida,
        PerdaTotal,
        Pressao,
        Velocidade
    }
}
