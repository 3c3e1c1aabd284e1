namespace SNGPC.Lib;

/// <summary>
/// Ações SOAP disponíveis na API SNGPC
/// </summary>
internal enum SoapAction
{
    /// <summary>
    /// Consulta informações de um arquivo específico no SNGPC
    /// </summary>
    ConsultaDadosArquivoSNGPC = 0,

    /// <summary>
    /// Envia arquivos para o SNGPC
    /// </summary>
    EnviaArquivoSNGPC = 1,

    /// <summary>
    /// Autentica e valida as credenciais do usuário no SNGPC
    /// </summary>
    ValidarUsuario = 2,
}
