/*
 * Plain data rows with public get/set properties and no behavior or shared state. Most string
 * fields start as an empty string, so readers and bindings get "" rather than null, while the
 * optional text fields of SngpcEnvioLinha start as null. Quantities are decimal.
 */
namespace PDV.Desktop.Wpf;

public class SngpcInventarioLinha
{
    public string Registro { get; set; } = "";
    public string Lote { get; set; } = "";
    public decimal Quantidade { get; set; }
    public string Classe { get; set; } = "";
}

public class SngpcMovimentoLinha
{
    public string Tipo { get; set; } = "";
    public string Data { get; set; } = "";
    public string Codigo { get; set; } = "";
    public decimal Quantidade { get; set; }
    public string Lote { get; set; } = "";
    /// <summary>
    /// A new movement row reports "Pendente" until its creator sets another status.
    /// </summary>
    public string Status { get; set; } = "Pendente";
}

public class SngpcCadastroLinha
{
    public string Registro { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Classe { get; set; } = "";
}

public class SngpcEnvioLinha
{
    public long Id { get; set; }
    public string Data { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// These fields are nullable and default to null, so a send record can lack any of its file
    /// path, response, request XML, error or query details.
    /// </summary>
    public string? CaminhoArquivo { get; set; }
    public string? Resposta { get; set; }
    public string? RequisicaoXml { get; set; }
    public string? ErroDetalhado { get; set; }
    public string? Cnpj { get; set; }
    public string? Hash { get; set; }
    public string? ConsultaResposta { get; set; }
    public string? ConsultaErro { get; set; }
    public string? ConsultaEm { get; set; }
}
