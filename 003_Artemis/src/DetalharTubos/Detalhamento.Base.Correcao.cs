using System.Collections.Generic;

namespace DetalharTubos
{
    // A correcao negociada (05.2.35) em memoria: os retangulos reais das tags ja lancadas, e quais
    // pares ainda se cruzam.
    public partial class Detalhamento
    {
        private static bool SeCruzamCorrNego(double uMin, double vMin, double uMax, double vMax, TagCorrNegoTubo o)
        {
            return uMin < o.UMax && uMax > o.UMin && vMin < o.VMax && vMax > o.VMin;
        }

        // o retangulo previsto da tag i cruza o de outra tag?
        private bool CruzaOutroCorrNegoTubo(List<TagCorrNegoTubo> t, int i, double uMin, double vMin, double uMax, double vMax)
        {
            for (int j = 0; j < t.Count; j++)
                if (j != i && SeCruzamCorrNego(uMin, vMin, uMax, vMax, t[j])) return true;
            return false;
        }

        private bool ColideComAlguemCorrNegoTubo(List<TagCorrNegoTubo> t, int i)
        {
            return CruzaOutroCorrNegoTubo(t, i, t[i].UMin, t[i].VMin, t[i].UMax, t[i].VMax);
        }

        // pares que se cruzam; os de duas tags fixas nao contam e saem como dispensados
        private int ContarParesCorrNegoTubo(List<TagCorrNegoTubo> t, out int dispensados)
        {
            int n = 0;
            dispensados = 0;
            for (int i = 0; i < t.Count; i++)
                for (int j = i + 1; j < t.Count; j++)
                {
                    if (!SeCruzamCorrNego(t[i].UMin, t[i].VMin, t[i].UMax, t[i].VMax, t[j])) continue;
                    if (t[i].Fixa && t[j].Fixa) dispensados++;
                    else n++;
                }
            return n;
        }
    }
}
