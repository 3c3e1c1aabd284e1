/*
 * Formats client phone numbers, CEPs and addresses into display text and derives the Endereco and
 * Info fields of a Cliente. Every formatter first reduces its input to digits with SomenteDigitos
 * and picks a mask by digit count. Input it does not recognise comes back trimmed but otherwise
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PDV.Core.Domain.Entities;

namespace PDV.Core.Shared
{
    /// <summary>
    /// Formatação dos dados do cliente (telefone, CEP, endereço) e os campos que se derivam deles.
    /// </summary>
    public static class ClienteFormatacao
    {
        public static string SomenteDigitos(string? texto) =>
            string.IsNullOrEmpty(texto) ? string.Empty : new string(texto.Where(char.IsDigit).ToArray());

        /// <summary>
        /// (11) 91234-5678, (11) 1234-5678, 91234-5678 ou 1234-5678; outro tamanho volta como veio.
        /// </summary>
        public static string FormatarTelefone(string? telefone)
        {
            var d = SomenteDigitos(telefone);
            // The mask depends only on digit count. For example, "11912345678" becomes "(11)
            // 91234-5678" and "912345678" becomes "91234-5678". With 7 digits, " 1234567 " comes
            // back as "1234567".
            return d.Length switch
            {
                11 => $"({d[..2]}) {d.Substring(2, 5)}-{d[7..]}",
                10 => $"({d[..2]}) {d.Substring(2, 4)}-{d[6..]}",
                9 => $"{d[..5]}-{d[5..]}",
                8 => $"{d[..4]}-{d[4..]}",
                _ => (telefone ?? string.Empty).Trim()
            };
        }

        public static string FormatarCep(string? cep)
        {
            var d = SomenteDigitos(cep);
            // Only an 8-digit CEP is masked, so "01001000" becomes "01001-000"; any other length
            // returns trimmed.
            return d.Length == 8 ? $"{d[..5]}-{d[5..]}" : (cep ?? string.Empty).Trim();
        }

        /// <summary>
        /// "Rua, número - complemento - bairro - cidade/UF - CEP 00000-000", sem as partes vazias.
        /// </summary>
        public static string MontarEnderecoCompleto(string? rua, string? numero, string? bairro, string? cep,
            string? cidade = null, string? uf = null, string? complemento = null)
        {
            // Street and number join with ", " and city and UF join with "/". Blank parts are
            // dropped at the end, so no stray separators remain. For example, "Rua A", "10",
            // "Centro", "01001000" and UF "SP" give "Rua A, 10 - Centro - SP - CEP 01001-000".
            var partes = new List<string>();
            var logradouro = (rua ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(numero))
                logradouro = logradouro.Length > 0 ? $"{logradouro}, {numero.Trim()}" : numero.Trim();
            partes.Add(logradouro);
            partes.Add((complemento ?? string.Empty).Trim());
            partes.Add((bairro ?? string.Empty).Trim());
            var local = (cidade ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(uf))
                local = local.Length > 0 ? $"{local}/{uf.Trim()}" : uf.Trim();
            partes.Add(local);
            if (!string.IsNullOrWhiteSpace(cep))
                partes.Add("CEP " + FormatarCep(cep));
            return string.Join(" - ", partes.Where(p => p.Length > 0));
        }

        /// <summary>
        /// Preenche Endereco (texto completo) e Info ("nome · telefone") a partir dos campos do
        /// cliente e da cidade; a cidade informada passa a ser a do cliente.
        /// </summary>
        public static void AplicarCamposDerivados(Cliente cliente, Cidade? cidade = null)
        {
            if (cliente == null) return;
            // A city passed in is stored on the client first and then used for the address;
            // without one, the client's current city is used.
            if (cidade != null) cliente.Cidade = cidade;
            cidade ??= cliente.Cidade;

            cliente.Endereco = MontarEnderecoCompleto(cliente.Rua, cliente.Numero, cliente.Bairro, cliente.Cep,
                cidade?.Nome, cidade?.Uf, cliente.Complemento?.ToString());

            // Falls back to NomeFantasia only when RazaoSocial is null. The phone is added after "
            // · " only when formatting leaves something non-blank.
            var nome = (cliente.RazaoSocial ?? cliente.NomeFantasia ?? string.Empty).Trim();
            var telefone = FormatarTelefone(cliente.Telefone);
            cliente.Info = string.IsNullOrWhiteSpace(telefone) ? nome : nome + " · " + telefone;
        }

        public static string MensagemClienteDuplicado(Cliente cliente, bool documento)
        {
            // A null client is accepted and gives the message without a name. The documento flag
            // chooses between the CPF/CNPJ wording and the phone wording.
            var nome = (cliente?.RazaoSocial ?? cliente?.NomeFantasia ?? string.Empty).Trim();
            var campo = documento ? "este CPF/CNPJ" : "este telefone";
            return string.IsNullOrEmpty(nome)
                ? $"Já existe um cliente cadastrado com {campo}."
                : $"Já existe um cliente cadastrado com {campo}: {nome}.";
        }
    }
}
