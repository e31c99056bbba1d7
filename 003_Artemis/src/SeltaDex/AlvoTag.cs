using System;
using Autodesk.Revit.DB;

namespace SeltaDex
{
    /// <summary>
    /// Resultado da resolucao do campo que uma tag le: parametro nativo ou Shared
    /// Parameter, estado da prova e hospedeiros ja tentados.
    /// </summary>
    public sealed class AlvoTag
    {
        /// <summary>
        /// Name of the native parameter the tag reads; empty when it resolves through a Shared
        /// Parameter.
        /// </summary>
        public string NomeNativo;
        public bool Resolvido;
        /// <summary>
        /// Set when the field is a Shared Parameter; null for a native parameter or when
        /// unresolved.
        /// </summary>
        public Guid? GuidShared;
        public bool Provado;
        public bool SemAlvo;
        /// <summary><c>Provado</c> veio pelo marcador e nao por texto.</summary>
        public bool ProvadoPorMarcador;
        public bool SoOutroDado;
        /// <summary>Marcador da versao da familia que alimentou este alvo.</summary>
        public Guid VersaoFamilia;
        public int RodadasSemDecisao;
        public bool DesistiuSemDecisao;
        /// <summary>
        /// Hosts already tried, by Id value, so the same host is not tried twice for this target.
        /// </summary>
        public System.Collections.Generic.HashSet<long> HospedeirosTentados = new System.Collections.Generic.HashSet<long>();
        public System.Collections.Generic.HashSet<long> HospedeirosSemDecisao = new System.Collections.Generic.HashSet<long>();
        public DateTime NegativoEm;

        /// <summary>Campo do plugin usado nesta tag.</summary>
        public string CampoDoPlugin;
        public Guid? GuidCampoDoPlugin;
        public bool RotuloSemCampo;

        /// <summary>Resolvido por Shared Parameter (sem nome de parametro nativo).</summary>
        public bool UsaShared { get { return Resolvido && string.IsNullOrEmpty(NomeNativo); } }
    }
}
