/*
 * Values for the SaidaErros option: Video is 0 and Arquivo is 1.
 */
namespace Evvinor.Unidanfe.Enumerations
{
    public enum SaidaErros
    {
        Video,
        Arquivo
    }
}
