namespace SNGPC.Lib;

/// <summary>
/// Resultado de uma chamada à API SNGPC: a mensagem para o usuário, o corpo da resposta como veio
/// e, numa falha, o detalhe (status HTTP e texto da Anvisa).
/// </summary>
public class SngpcApiOperationResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? ResponseBody { get; init; }

    public string? ErrorDetails { get; init; }
}

/// <summary>
/// Resultado da consulta de um arquivo pelo hash: a situação dada pela Anvisa e, para uma
/// movimentação validada, a data fim do período validado.
/// </summary>
public class SngpcFileQueryResult : SngpcApiOperationResult
{
    public SngpcFileStatus Status { get; init; }

    public DateTime? ValidatedMovementEndDate { get; init; }
}
