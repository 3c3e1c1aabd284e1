/*
 * Plain data holder for the NF-e/NFC-e issuer: name, tax registrations, address, contact,
 * numbering and certificate settings. It has no validation, so every string may be null and the
 * city and state ids start at 0.
 */
namespace PDV.BaseApi
{
    /// <summary>
    /// Dados do emitente (empresa) para a NF-e/NFC-e.
    /// </summary>
    public class DadosEmpresa
    {
        public string? Nome { get; set; }
        public string? NomeFantasia { get; set; }
        public string? CpfCnpj { get; set; }
        public string? IE { get; set; }
        public string? IM { get; set; }
        public string? CNAE { get; set; }
        public string? CRT { get; set; }
        public string? Rua { get; set; }
        public string? Numero { get; set; }
        public string? Complemento { get; set; }
        public string? Bairro { get; set; }
        public string? CEP { get; set; }
        public int CidadeCodigo { get; set; }
        public string? CidadeNome { get; set; }
        public string? CidadeUF { get; set; }
        public int EstadoId { get; set; }
        public string? Celular { get; set; }
        public string? Telefone { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// Serie starts at 1 when not set, while both last-issued numbers start at 0.
        /// </summary>
        public int Serie { get; set; } = 1;
        public int UltimoNumeroNFe { get; set; }
        public int UltimoNumeroNFCe { get; set; }
        /// <summary>
        /// TipoAmbiente starts at 2 when not set.
        /// </summary>
        public int TipoAmbiente { get; set; } = 2;
        public string? CertificadoPath { get; set; }
        public string? CertificadoSenha { get; set; }
    }
}
