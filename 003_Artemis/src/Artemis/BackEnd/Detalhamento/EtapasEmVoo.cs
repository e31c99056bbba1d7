using System;
using System.Threading;
using System.Threading.Tasks;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Etapas "em voo" do lote: quando ligado, o calculo das etapas de uma vista roda fora da vez
    /// (em paralelo ou adiado) e so a gravacao volta para o Revit. Aqui ficam o estado do modo,
    /// o lote corrente e a espera que atende o Revit enquanto um calculo termina.
    /// </summary>
    public static partial class EtapasEmVoo
    {
        /// <summary>Modo ligado (chave etapas_em_voo); quem roda o lote pode ligar e desligar.</summary>
        public static bool Ligado { get; set; } = CfgLeitura.LerBoolCfg("etapas_em_voo", false);

        /// <summary>Lote continuo: as vistas seguem uma atras da outra sem fechar o lote.</summary>
        public static bool Continuo { get; set; } = CfgLeitura.LerBoolCfg("etapas_em_voo_continuo", false);

        /// <summary>Os motores de uma vista rodam em leque paralelo (cada um no seu processo).</summary>
        public static bool LequeParalelo { get { return Ligado && CfgLeitura.LerBoolCfg("leque_paralelo", false); } }

        /// <summary>No leque paralelo, as sessoes de tubo tambem sao separadas.</summary>
        public static bool LequeParaleloSessoes { get { return LequeParalelo && CfgLeitura.LerBoolCfg("leque_paralelo_sessoes", false); } }

        /// <summary>O lote corrente (o mesmo numero do BatchLog): caches por lote comparam com ele.</summary>
        public static int LoteId { get { return BatchLog.Lote; } }

        public static void Log(string s) { BatchLog.Log("  [VOO] " + s); }

        /// <summary>Espera a tarefa ate ms (negativo = sem teto), acordando a cada 15 ms para atender as leituras do voo; true se ela terminou.</summary>
        public static bool EsperarAtendendo(Task t, int ms)
        {
            if (t == null) return true;
            DateTime fim = ms < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(ms);
            while (!t.IsCompleted)
            {
                _AtenderLeituras();
                if (DateTime.UtcNow >= fim) return false;
                t.Wait(15);
            }
            return true;
        }
    }
}
