using Autodesk.Revit.DB;

namespace Artemis.Exportar.Sketchfab
{
    // Um passo da escada de tamanho do .glb: entra no nível de detalhe, mede o arquivo de uma
    // tentativa (0 = nível sem resultado) e, ao achar o que cabe, conclui a gravação.
    internal interface IPassoDeExport
    {
        void EntrarNivel(ViewDetailLevel nivel);
        long Executar(ViewDetailLevel nivel, bool incluirVinculos, double volMin, int iter);
        bool Concluir();
    }
}
