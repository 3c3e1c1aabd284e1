/*
 * Converts AcoesDLL values to lowercase action text, e.g. Envia_Email gives "envia_email";
 * ToInitDll maps InfoContasEmail to "info".
 */
using Evvinor.Unidanfe.Enumerations;

public static class AcoesDLLExtensions
{
    public static string ToAction(this AcoesDLL acoes) => acoes.ToString().ToLower();

    public static string ToInitDll(this AcoesDLL acoes)
    {
        if (acoes == AcoesDLL.InfoContasEmail)
        {
            return "info";
        }

        return ToAction(acoes);
    }
}
