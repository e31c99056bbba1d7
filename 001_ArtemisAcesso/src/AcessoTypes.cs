/*
 * Plain data classes for the replies the Artemis server sends back. Resposta<T> is a generic
 * success-or-failure wrapper around any payload. The other classes are payloads for login, session
 * validation, time balance, quotas, usage, version updates and password messages. LoginResposta
 * and ValidarResposta repeat the same plan, package, link and balance fields, and both can embed a
 * MinutagemInfo, which in turn holds two CotaInfo. Beyond the two factory methods, the classes
 * hold no logic.
 */
using System;
using System.Collections.Generic;

namespace Artemis.Acesso
{
    // Resposta do servidor Artemis.

    public class Resposta<T>
    {
        public bool Ok { get; set; }
        public string Erro { get; set; }
        public T Dados { get; set; }

        /// <summary>
        /// Sucesso sets only Ok and Dados, so Erro stays null. Falha sets Ok to false and Erro, so
        /// Dados keeps default(T). Callers should check Ok before reading either field.
        /// </summary>
        public static Resposta<T> Sucesso(T d) => new Resposta<T> { Ok = true, Dados = d };
        public static Resposta<T> Falha(string e) => new Resposta<T> { Ok = false, Erro = e };
    }

    /// <summary>
    /// Holds the identity fields Token, SessionId, UserId, Nome and Email, plus the same plan,
    /// package, update and balance fields as ValidarResposta.
    /// </summary>
    public class LoginResposta
    {
        public string Token { get; set; }
        public string SessionId { get; set; }
        public string UserId { get; set; }
        public string Nome { get; set; }
        public string Email { get; set; }
        public string Plano { get; set; }
        public string Preco { get; set; }
        public DateTime ValidoAte { get; set; }
        public List<string> Pacotes { get; set; }
        public List<string> PacotesLite { get; set; }
        public bool IsAtivo { get; set; }
        public VersaoResposta AppUpdate { get; set; } // opcional: aviso de atualização inline
        public MinutagemInfo Minutagem { get; set; }  // opcional: minutagem/cotas inline
        public string MissionsUrl { get; set; }
        public string SubscribeUrl { get; set; }
        public long BancoHorasSegundos { get; set; }   // saldo do banco de horas
        public bool BancoHorasEmUso { get; set; }
    }

    public class ValidarResposta
    {
        /// <summary>
        /// Unlike LoginResposta, this type carries its own Ok flag and a Motivo text next to the
        /// plan data.
        /// </summary>
        public bool Ok { get; set; }
        public string Motivo { get; set; }
        public DateTime ValidoAte { get; set; }
        public string Plano { get; set; }
        public string Preco { get; set; }
        public List<string> Pacotes { get; set; }
        public List<string> PacotesLite { get; set; }
        public bool IsAtivo { get; set; }
        public VersaoResposta AppUpdate { get; set; } // opcional: aviso de atualização inline
        public MinutagemInfo Minutagem { get; set; }  // opcional: minutagem/cotas inline
        public string MissionsUrl { get; set; }
        public string SubscribeUrl { get; set; }
        public long BancoHorasSegundos { get; set; }   // saldo do banco de horas
        public bool BancoHorasEmUso { get; set; }
    }

    // Minutagem (saldo / cota).
    public class MinutagemInfo
    {
        public bool AssinaturaValida { get; set; }
        public long SaldoSegundos { get; set; }
        public long SaldoPlanoSegundos { get; set; }
        public long BancoHorasSegundos { get; set; }
        public int GratisRestanteHoje { get; set; }
        public string Dia { get; set; }
        /// <summary>
        /// Neither CotaInfo is initialised here, so both stay null unless the reply fills them.
        /// </summary>
        public CotaInfo CotaDetalhar { get; set; }
        public CotaInfo CotaCriar { get; set; }

        public bool CotasSempre { get; set; }
    }

    public class CotaInfo
    {
        /// <summary>
        /// The three counts are stored independently, and nothing in this class keeps Restantes
        /// equal to Limite minus Usadas.
        /// </summary>
        public int Limite { get; set; }
        public int Usadas { get; set; }
        public int Restantes { get; set; }
    }

    public class CotaResposta
    {
        public int Status { get; set; }
        public bool Aceito { get; set; }
        public string Erro { get; set; }
        /// <summary>
        /// Nullable, so a reply without a count leaves null instead of reading as zero remaining.
        /// </summary>
        public int? Restantes { get; set; }
    }

    public class UsoResposta
    {
        public int Status { get; set; }
        public bool Aceito { get; set; }
        public string Erro { get; set; }
        /// <summary>
        /// Both fields are nullable, so a value the reply left out stays null and is not mistaken
        /// for zero.
        /// </summary>
        public long? SaldoSegundos { get; set; }
        public int? GratisRestanteHoje { get; set; }
    }

    public class VersaoResposta
    {
        public string Versao { get; set; }
        public string DownloadUrl { get; set; }
        public bool DownloadEnabled { get; set; }
        public bool Obrigatorio { get; set; }
        public string NotasAtualizacao { get; set; }
        public bool NotasExibir { get; set; }
        public string Channel { get; set; }
        public string PlanChannel { get; set; }
    }

    public class SenhaResposta
    {
        public string Mensagem { get; set; }
        public int ExpiraEmMinutos { get; set; }
        public int ReenviarAposSegundos { get; set; }
        /// <summary>
        /// Null means no attempt count was given, which differs from zero attempts left.
        /// </summary>
        public int? TentativasRestantes { get; set; }
    }
}
