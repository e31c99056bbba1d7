/*
 * Holds the plain data the sheet-creation engine works on: the levels of a plan, per-line
 * overrides, the delegates a derivation reads, plan groups and their lines. A PlanoLinha carries
 * its own ExcecoesLinha and may point to a PranchaExistente read from the project. These types
 * only store state; the only computed members are ExcecoesLinha's Contagem and Vazia.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.Acesso;
using Artemis.Core;

namespace CriarPranchasEngine
{
    public sealed class NivelDoPlano
    {
        public long Id;
        public string UniqueId;
        public string Nome;
        public double Cota;
    }

    public sealed class DesvioMm { public double Dx, Dy; }

    public class ExcecoesLinha
    {
        public Dictionary<string, long> Vista = new Dictionary<string, long>();
        public Dictionary<string, DesvioMm> Desvio = new Dictionary<string, DesvioMm>();
        public string TitleBlockId;
        public string LayoutTemplateId;
        public int Contagem
        {
            get
            {
                // Each set id counts as one, and each dictionary entry counts as one. For example,
                // a TitleBlockId, two Vista entries and no Desvio give 3.
                return (TitleBlockId != null ? 1 : 0)
                    + (LayoutTemplateId != null ? 1 : 0)
                    + Vista.Count + Desvio.Count;
            }
        }
        /// <summary>
        /// True only when neither id is set and both dictionaries are empty.
        /// </summary>
        public bool Vazia { get { return Contagem == 0; } }
    }

    /// <summary>
    /// O que a derivação precisa do motor, entregue por delegates: regiões de um layout,
    /// o layout efetivo e o centro de uma zona na folha.</summary>
    public sealed class ContextoDerivacao
    {
        /// <summary>
        /// None of the three delegates is set here, so whoever builds the context must supply them
        /// before a derivation calls them.
        /// </summary>
        public Func<string, IList<LayoutRegion>> Regioes;
        public Func<string, string> LayoutEfetivo;
        public Func<SheetGroup, string, PosicaoNaFolha?> CentroDaZona;
    }

    /// <summary>Um plano do Criar Pranchas (agrupamento de linhas).</summary>
    public class PlanoGrupo
    {
        public string Chave = "";
        public string Titulo = "";
        public bool Recolhido;
        public Dictionary<string, RegraZona> Regras = new Dictionary<string, RegraZona>();
        public List<string> AvisosCopia = new List<string>();
        public Dictionary<string, string> Mascaras = new Dictionary<string, string>();

        public string ModeloLinhaId;
        public bool OrdemManual;
        /// <summary>Valor do navegador, e se o próprio usuário escolheu ele.</summary>
        public string ValorNavegador;
        public bool ValorNavegadorManual;
    }

    /// <summary>Uma linha do plano.</summary>
    public class PlanoLinha
    {
        public string Id;
        public string NivelUniqueId;
        /// <summary>
        /// NivelId starts at -1 and Cota at double.MaxValue until a level is assigned. An ascending
        /// sort by Cota would therefore put such lines after every real level.
        /// </summary>
        public long NivelId = -1;
        public string Pavimento = "";
        public double Cota = double.MaxValue;
        public int Ordem;
        public string Numero = "";
        public string Nome = "";
        public bool NumeroManual;
        public bool NomeManual;
        /// <summary>
        /// New lines start marked.
        /// </summary>
        public bool Marcada = true;
        public List<string> NotasDerivacao = new List<string>();
        public List<string> Motivos = new List<string>();
        public ExcecoesLinha Excecoes = new ExcecoesLinha();

        public List<string> AvisosExcecao = new List<string>();
        public bool SemVistaAoCriar;

        public string GrupoChave = "";

        public PranchaExistente Existente;
        public PranchaExistente ExistenteAlheia;
        public int VistasFaltando;

        public string UniqueIdCriada;
        public SheetGroup Prancha;
        public SheetGroup Derivada;

        /// <summary>Posição de onde cada zona parte, pela chave da zona.</summary>
        public Dictionary<string, PosicaoNaFolha?> BaseDaZona;
        public EstadoLinha Estado;
    }
}
