/*
 * Actions a run can perform; ToAction sends each one lowercased as a console argument.
 */
namespace Evvinor.Unidanfe.Enumerations
{
    public enum AcoesDLL
    {
        Dfe,
        Configurar,
        Emails,
        Licencas,
        EmailExt,
        Envia_Email,
        InfoContasEmail
    }
}
