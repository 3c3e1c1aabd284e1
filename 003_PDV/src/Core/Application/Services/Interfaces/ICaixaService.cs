/*
 * Contract for the cash register: opening, lookup and closing are keyed by user, withdrawals and
 * top-ups by caixa id, and each change reports success as a bool.
 */
using PDV.Core.Domain.Entities;

namespace PDV.Core.Application.Services.Interfaces
{
    /// <summary>
    /// Abertura, movimentos e fechamento do caixa: grava local e sincroniza com a API.
    /// </summary>
    public interface ICaixaService
    {
        bool AbrirCaixa(int usuarioId, decimal valorAbertura, string observacao = "");

        Caixa? BuscarCaixaAberto(int usuarioId);

        /// <summary>
        /// Closing takes the company id and splits the counted amount into cash, check and other.
        /// </summary>
        bool FecharCaixa(int empresaId, int usuarioId, decimal valorFechamento,
                         decimal valorDinheiro, decimal valorCheque, decimal valorOutros);

        bool RegistrarSangria(int caixaId, decimal valor, string observacao = "", int? contaId = null, int? tipoPagamento = null);

        bool RegistrarSuprimento(int caixaId, decimal valor, string observacao = "", int? contaId = null, int? tipoPagamento = null);

        bool SincronizarAberturaPendente(int usuarioId);

        bool VerificarCaixaAberto(int usuarioId);
    }
}
