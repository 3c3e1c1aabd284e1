/*
 * Two immutable records holding preformatted display strings, with raw numeric percentages
 * alongside them.
 */
namespace PDV.Desktop.Wpf;

public sealed record PagamentoHoje( string Icone, string Nome, string Detalhe, string Valor, double Percentual, string PercentualTexto, string Cor );
/// <summary>
/// Posicao is an integer position, kept separate from the formatted Valor and numeric Percentual.
/// </summary>
public sealed record ClienteTop( int Posicao, string Nome, string Iniciais, string Detalhe, string Valor, double Percentual );
