/*
 * Values for the IgnorarEmailXML option, where NaoIgnorar is 0 and the first value.
 */
namespace Evvinor.Unidanfe.Enumerations
{
    public enum IgnorarEmailXML
    {
        NaoIgnorar,
        IgnoraTAG_Email,
        IgnoraTAG_ObsCont,
        IgnoraXMLAuxiliar
    }
}
