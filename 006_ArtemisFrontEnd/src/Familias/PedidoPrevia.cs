using System;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>O que uma aba pede ao PreviaMotor: o tipo no projeto, as chaves dos caches e como exportar.</summary>
    internal sealed class PedidoPrevia
    {
        /// <summary>Chave do cache em memória (CachePreviaTag).</summary>
        internal string Chave;
        internal string Rotulo;
        internal string Aba;
        internal string Familia;
        /// <summary>Chave do cache em disco; quando nula, MontarDisco a fabrica na primeira leitura.</summary>
        internal ChavePreviaDisco Disco;
        internal Func<ChavePreviaDisco> MontarDisco;
        internal Document Doc;
        internal ElementId SimboloId;
        internal bool OcultarPlanos;
        internal bool SoOQueOTipoMostra;
        /// <summary>Uma camada da própria aba, consultada antes do disco.</summary>
        internal Func<ImageSource> CamadaPropria;
        internal string NomeCamadaPropria;

        internal bool TemRevit { get { return Doc != null && SimboloId != null; } }

        /// <summary>O pedido do tipo no projeto; nulo quando o tipo não existe.</summary>
        internal static PedidoPrevia DoRevit(Document doc, ElementId simboloId, bool ocultarPlanos, bool soOQueOTipoMostra, string aba)
        {
            if (doc == null || simboloId == null) return null;
            FamilySymbol sym = doc.GetElement(simboloId) as FamilySymbol;
            if (sym == null || sym.Family == null) return null;
            return new PedidoPrevia
            {
                Chave = CachePreviaTag.Chave(doc, sym, ocultarPlanos) + (soOQueOTipoMostra ? "|so-tipo" : ""),
                Rotulo = sym.Family.Name + " / " + sym.Name,
                Aba = aba,
                Familia = sym.Family.Name,
                MontarDisco = () => soOQueOTipoMostra ? null : CachePreviaDisco.DoRevit(doc, sym, ocultarPlanos),
                Doc = doc,
                SimboloId = simboloId,
                OcultarPlanos = ocultarPlanos,
                SoOQueOTipoMostra = soOQueOTipoMostra,
            };
        }
    }
}
