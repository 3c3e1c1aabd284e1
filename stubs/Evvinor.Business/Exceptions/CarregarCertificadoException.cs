// Stand-in da biblioteca de NF-e Evvinor.Business (código externo, não servido por registro):
// exceção da carga do certificado digital.
namespace Evvinor.Exceptions;

/// <summary>O certificado A1 não pôde ser aberto (arquivo, senha ou formato).</summary>
public class CarregarCertificadoException : Exception
{
    public CarregarCertificadoException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
