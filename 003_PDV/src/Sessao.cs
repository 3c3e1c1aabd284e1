/// <summary>
/// Keeps the current login's user, token, server address and company as process-wide static values,
/// readable from anywhere until reassigned.
/// </summary>
public static class Sessao
{
    /// <summary>
    /// Zero and empty strings mean no session is set.
    /// </summary>
    public static int UsuarioID { get; set; } = 0;
    public static string UsuarioNome { get; set; } = string.Empty;
    public static string Token { get; set; } = string.Empty;
    public static string BaseURL { get; set; } = string.Empty;
    public static string CodigoOperador { get; set; } = string.Empty;
    public static int WebEmpId { get; set; } = 0; // Guarda o ID da empresa na nuvem (tabela Empresas)

    public static bool FoiPrimeiroAcesso { get; set; } = false;
}
