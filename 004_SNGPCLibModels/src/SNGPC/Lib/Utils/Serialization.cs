using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SNGPC.Lib.Utils;

public static class Serialization
{
    /// <summary>
    /// Texto XML (UTF-8, indentado) de uma mensagem. Os tipos sem namespace próprio tomam o da raiz,
    /// de modo que todos os elementos ficam no namespace do esquema SNGPC. Com
    /// removerNamespacesPadrao, os prefixos xsi e xsd não são declarados.
    /// </summary>
    public static string ClassToXml(object objeto, bool removerNamespacesPadrao)
    {
        var tipo = objeto.GetType();
        var namespaceRaiz = tipo.GetCustomAttribute<XmlRootAttribute>()?.Namespace;
        var serializador = new XmlSerializer(tipo, namespaceRaiz);
        XmlSerializerNamespaces? namespaces = null;
        if (removerNamespacesPadrao)
        {
            namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, namespaceRaiz ?? string.Empty);
        }

        using var memoria = new MemoryStream();
        using (var escritor = XmlWriter.Create(memoria, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            serializador.Serialize(escritor, objeto, namespaces);
        return Encoding.UTF8.GetString(memoria.ToArray());
    }
}
