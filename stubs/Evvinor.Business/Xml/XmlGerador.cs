// Stand-in da biblioteca de NF-e Evvinor.Business (código externo, não servido por registro):
// gera o XML do leiaute da NF-e a partir das classes de Evvinor.Business.DFe.Xml.NFe.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace Evvinor.Business.DFe.Xml;

/// <summary>
/// Escreve um objeto como elemento do leiaute: cada propriedade pública, na ordem em que foi
/// declarada (as da classe base primeiro), vira um elemento com o nome do [XmlElement] ou o nome
/// da propriedade com a inicial minúscula; [XmlAttribute] vira atributo e [XmlIgnore] fica de fora.
/// Nulos e textos vazios não são escritos; uma lista repete o elemento.
/// Valores: double com 2 casas, ou 4 nas quantidades, valores unitários e percentuais (nomes
/// começados por Q, VUn ou P); enum pelo número; DateTimeOffset como yyyy-MM-ddTHH:mm:sszzz.
/// </summary>
internal static class XmlGerador
{
    public const string NsNFe = "http://www.portalfiscal.inf.br/nfe";

    /// <summary>
    /// O documento volta relido do seu texto, com a declaração xmlns escrita na raiz, para que a
    /// canonicalização da assinatura veja o mesmo que o destinatário verá.
    /// </summary>
    public static XmlDocument Gerar(object raiz, string nome)
    {
        var doc = new XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
        doc.AppendChild(Elemento(doc, nome, raiz));
        return Reler(doc);
    }

    public static XmlDocument Reler(XmlDocument doc)
    {
        var relido = new XmlDocument { PreserveWhitespace = true };
        relido.LoadXml(doc.OuterXml);
        return relido;
    }

    public static XmlElement Elemento(XmlDocument doc, string nome, object obj)
    {
        var el = doc.CreateElement(nome, NsNFe);
        foreach (var p in Propriedades(obj.GetType()))
        {
            var valor = p.GetValue(obj);
            if (valor == null || valor is string { Length: 0 })
                continue;

            var atributo = p.GetCustomAttribute<XmlAttributeAttribute>();
            if (atributo != null)
            {
                el.SetAttribute(atributo.AttributeName, Formatar(p.Name, valor));
                continue;
            }

            var nomeFilho = p.GetCustomAttribute<XmlElementAttribute>()?.ElementName
                ?? char.ToLowerInvariant(p.Name[0]) + p.Name[1..];
            if (valor is IEnumerable lista and not string)
            {
                foreach (var item in lista)
                    el.AppendChild(Filho(doc, nomeFilho, p.Name, item));
            }
            else
            {
                el.AppendChild(Filho(doc, nomeFilho, p.Name, valor));
            }
        }
        return el;
    }

    private static XmlElement Filho(XmlDocument doc, string nome, string propriedade, object valor)
    {
        if (valor is not (string or Enum or DateTimeOffset or DateTime) && !valor.GetType().IsPrimitive)
            return Elemento(doc, nome, valor);

        var el = doc.CreateElement(nome, NsNFe);
        el.InnerText = Formatar(propriedade, valor);
        return el;
    }

    private static IEnumerable<PropertyInfo> Propriedades(Type tipo)
    {
        var cadeia = new Stack<Type>();
        for (var t = tipo; t != null && t != typeof(object); t = t.BaseType)
            cadeia.Push(t);

        return cadeia.SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(p => p.GetCustomAttribute<XmlIgnoreAttribute>() == null)
            .OrderBy(p => p.MetadataToken));
    }

    private static string Formatar(string propriedade, object valor) => valor switch
    {
        double d => d.ToString(
            propriedade.StartsWith('Q') || propriedade.StartsWith("VUn") || propriedade.StartsWith('P') ? "0.0000" : "0.00",
            CultureInfo.InvariantCulture),
        Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
        DateTimeOffset dh => dh.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => valor.ToString()
    };
}
