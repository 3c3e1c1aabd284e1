/*
 * Carries the PDV general settings row returned by the API, mapping each snake_case JSON key to a
 * property; most flags are nullable ints, so a missing key stays null rather than zero. One
 * derived property tells whether changing a value requires a password.
 */
using Newtonsoft.Json;

namespace PDV.Core.Domain.Entities
{
    /// <summary>
    /// Configurações gerais do PDV
    /// </summary>
    public class ConfigGeral
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("empresa_id")]
        public int EmpresaId { get; set; }

        [JsonProperty("senha_manipula_valor")]
        public string? SenhaManipulaValor { get; set; }

        [JsonProperty("balanca_digito_verificador")]
        public string? BalancaDigitoVerificador { get; set; }

        /// <summary>
        /// Flags such as AgruparItens are int? rather than bool, so callers must compare against
        /// concrete values and handle null separately.
        /// </summary>
        [JsonProperty("agrupar_itens")]
        public int? AgruparItens { get; set; }

        [JsonProperty("abrir_modal_cartao")]
        public int? AbrirModalCartao { get; set; }

        [JsonProperty("modelo")]
        public string? Modelo { get; set; }

        [JsonProperty("alerta_sonoro")]
        public int? AlertaSonoro { get; set; }

        [JsonProperty("cabecalho_pdv")]
        public int? CabecalhoPdv { get; set; }

        [JsonProperty("ticket_troca")]
        public int? TicketTroca { get; set; }

        [JsonProperty("mensagem_ticket_troca")]
        public string? MensagemTicketTroca { get; set; }

        [JsonProperty("definir_vendedor_pdv")]
        public int? DefinirVendedorPdv { get; set; }

        [JsonProperty("impressao_sem_janela_cupom")]
        public int? ImpressaoSemJanela { get; set; }

        [JsonProperty("documento_pdv")]
        public string? DocumentoPdv { get; set; }

        [JsonProperty("numero_inicial_comanda")]
        public int? NumeroInicialComanda { get; set; }

        [JsonProperty("numero_final_comanda")]
        public int? NumeroFinalComanda { get; set; }

        [JsonProperty("margem_lateral_impressao")]
        public int? MargemLateralImpressao { get; set; }

        /// <summary>
        /// TiposPagamentoPdv is kept as a raw string; any list structure inside it has to be parsed
        /// by the caller.
        /// </summary>
        [JsonProperty("tipos_pagamento_pdv")]
        public string? TiposPagamentoPdv { get; set; }

        [JsonProperty("tipo_comissao")]
        public string? TipoComissao { get; set; }

        /// <summary>
        /// The payment provider key and access token are held as plain strings on this object, so
        /// anything that logs or serializes it carries them too.
        /// </summary>
        [JsonProperty("mercadopago_public_key_pix")]
        public string? MercadopagoPublicKeyPix { get; set; }

        [JsonProperty("mercadopago_access_token_pix")]
        public string? MercadopagoAccessTokenPix { get; set; }

        [JsonProperty("updated_at")]
        public string? UpdatedAt { get; set; }

        /// <summary>
        /// Se a manipulação de valor exige senha (senha_manipula_valor != null/vazio)
        /// </summary>
        public bool ExigeSenhaManipulacao => !string.IsNullOrWhiteSpace(SenhaManipulaValor);
    }
}
