/*
 * Gathers small value types shared by the detailing back end: two plain structs of doubles and
 * flags, several enums and one static switch. The types carry no behavior, so their meaning comes
 * from the code that fills and reads them.
 */
namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// A default instance has Ok false and every offset and half-size at zero.
    /// </summary>
    internal struct CaixaTextoTag
    {
        public bool Ok;
        public double OffU;
        public double OffV;
        public double MeiaU;
        public double MeiaV;
        public bool MeiaExata;
    }

    public enum FonteNivel
    {
        Nenhuma,
        LevelId,
        FamilyLevel,
        ScheduleOnlyLevel,
        ScheduleLevel,
    }

    public enum FonteZOrigem
    {
        Nenhuma,
        LocationPoint,
        BoundingBox,
    }

    /// <summary>
    /// Stores both min/max bounds and center, half-length, half-width and angle fields, with Obb as
    /// a separate flag.
    /// </summary>
    internal struct FormaExistente
    {
        public bool Obb;
        public double UMin;
        public double VMin;
        public double UMax;
        public double VMax;
        public double CU;
        public double CV;
        public double HLen;
        public double HWid;
        public double Ang;
        public long Id;
        public int Classe;
    }

    internal enum ModoParadaNego
    {
        Desligado,
        Traco,
        Ligado,
    }

    public static class OrdemDeVistasTeste
    {
        /// <summary>
        /// Process-wide mutable static that starts false and changes only when some code assigns
        /// it.
        /// </summary>
        public static bool Fixa;
    }

    public enum RegraNivel
    {
        Nenhuma,
        PavimentoPelaOrigem,
        NivelPelaOrigem,
        ReservaAssociado,
    }

    public enum StatusRevisaoVista
    {
        Ok,
        Conflito,
        Destravada,
        Falha,
    }
}
