/*
 * Stores model 55 NF-e XML files as UTF-8 without a BOM, in a tree under the data directory split
 * by category, year and month, and rebuilds or finds the signed and authorized documents. Every
 * Salvar method goes through Gravar, which picks the folder from the current clock and not from
 * any date inside the XML. MontarProcNFe joins the signed NFe with the protNFe that
 * LocalizarProtNFe picks out by key. DigestDoProt and LocalizarEnviadaPorDigest let a caller match
 * a protocol to the exact sent file, because one key can have several sent files with different
 * timestamps.
 */
using System.Linq;
using System.Xml;
using PDV.Core.Infrastructure.Configuration;
using PDV.Core.Shared.Constants;
using Evvinor.Unidanfe;

namespace PDV.Core.Infrastructure.External.Fiscal.Modelo55;

/// <summary>
/// Armazenamento de XML da NF-e modelo 55: autorizadas, denegadas, rejeitadas, eventos e inutilizações.
/// </summary>
public static class NfeArquivos
{
    public const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
    private const string NsDSig = "http://www.w3.org/2000/09/xmldsig#";
    private static readonly System.Text.UTF8Encoding Utf8SemBom = new(false);

    public static string Raiz => Path.Combine(ApplicationConstants.GetDataDirectory(), "NFe");

    private static string Pasta(string tipo, DateTime data)
    {
        // Builds Raiz/tipo/yyyy/MM, so files for one key can be spread over several month folders.
        var dir = Path.Combine(Raiz, tipo, data.ToString("yyyy"), data.ToString("MM"));
        // CreateDirectory does nothing when the folder exists, so every write can call it.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string Gravar(string tipo, string nome, string conteudo)
    {
        var arq = Path.Combine(Pasta(tipo, DateTime.Now), nome);
        // An existing file with the same name is overwritten, so saving an authorized or denied
        // note again for the same key replaces the earlier procNFe.
        File.WriteAllText(arq, conteudo, Utf8SemBom);
        return arq;
    }

    /// <summary>
    /// The millisecond timestamp keeps each send as its own file and fits the "{chave}-*-nfe.xml"
    /// pattern that LocalizarEnviadaPorDigest searches for.
    /// </summary>
    public static string SalvarEnviada(string chave, string xmlAssinado)
        => Gravar("Enviadas", $"{chave}-{DateTime.Now:yyyyMMddHHmmssfff}-nfe.xml", xmlAssinado);

    public static string SalvarAutorizada(string chave, string procNFe)
        => Gravar("Autorizadas", $"{chave}-procNFe.xml", procNFe);

    public static string SalvarDenegada(string chave, string procNFe)
        => Gravar("Denegadas", $"{chave}-procNFe.xml", procNFe);

    /// <summary>
    /// The timestamp only goes down to seconds, so two rejections for one key within the same
    /// second share a file name and the later one overwrites the earlier.
    /// </summary>
    public static string SalvarRejeicao(string chave, string retorno)
        => Gravar("Rejeitadas", $"{chave}-{DateTime.Now:yyyyMMddHHmmss}-ret.xml", retorno);

    public static string SalvarEvento(string chave, int tpEvento, int sequencia, string procEvento)
        => Gravar("Eventos", $"{chave}-{tpEvento}-{sequencia:D2}-procEventoNFe.xml", procEvento);

    public static string SalvarInutilizacao(string id, string procInut)
        => Gravar("Inutilizacoes", $"{id}-procInutNFe.xml", procInut);

    /// <summary>
    /// Monta o nfeProc (schema 4.00) com a NFe enviada e o protNFe.
    /// </summary>
    public static string MontarProcNFe(string xmlAssinado, XmlNode protNFe)
    {
        // PreserveWhitespace keeps the signed content byte-for-byte as it was, which the XML
        // signature needs.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xmlAssinado);
        var nfe = doc.GetElementsByTagName("NFe", NsNFe).Cast<XmlNode>().FirstOrDefault()
                  ?? throw new InvalidOperationException("XML enviado não contém o elemento NFe.");
        // Built by string concatenation, so protNFe is copied as its OuterXml with no check of its
        // contents.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
               + "<nfeProc versao=\"4.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">"
               + nfe.OuterXml + protNFe.OuterXml + "</nfeProc>";
    }

    /// <summary>Resolve o &lt;protNFe&gt; correspondente à chave no retorno do autorizar (pode trazer vários).</summary>
    public static XmlNode LocalizarProtNFe(XmlDocument retorno, string chave)
    {
        // Returns null both for a null document and when no protNFe carries this chNFe.
        if (retorno == null)
            return null;
        foreach (XmlNode p in retorno.GetElementsByTagName("protNFe", NsNFe))
        {
            // local-name() matches infProt and chNFe whatever namespace prefix they use.
            var ch = p.SelectSingleNode("*[local-name()='infProt']/*[local-name()='chNFe']")?.InnerText;
            if (string.Equals(ch, chave, StringComparison.Ordinal))
                return p;
        }
        return null;
    }

    /// <summary>Extrai o DigestValue do &lt;infProt&gt; de um &lt;protNFe&gt; (impresso no QR Code v2).</summary>
    public static string DigestDoProt(XmlNode protNFe)
        => protNFe.SelectSingleNode("*[local-name()='infProt']/*[local-name()='digVal']")?.InnerText;

    /// <summary>
    /// Localiza, entre as enviadas da chave, a que tem o DigestValue informado.
    /// Sem digest, retorna a enviada mais recente da chave.
    /// </summary>
    public static string LocalizarEnviadaPorDigest(string chave, string digest)
    {
        var pasta = Path.Combine(Raiz, "Enviadas");
        if (!Directory.Exists(pasta))
            return null;
        // Searches all year/month subfolders. Names share the key prefix followed by a fixed-width
        // timestamp, so an ordinal descending sort puts the newest send first.
        var arqs = Directory.GetFiles(pasta, $"{chave}-*-nfe.xml", SearchOption.AllDirectories)
            .OrderByDescending(f => f, StringComparer.Ordinal).ToList();
        // With no digest the newest file is returned, or null when the key has none.
        if (string.IsNullOrEmpty(digest))
            return arqs.FirstOrDefault();
        foreach (var arq in arqs)
        {
            try
            {
                var d = new XmlDocument { PreserveWhitespace = true };
                d.Load(arq);
                // Takes the first DigestValue in the XML-DSig namespace, which is the value
                // compared against digVal from the protocol.
                var dig = d.GetElementsByTagName("DigestValue", NsDSig).Cast<XmlNode>().FirstOrDefault()?.InnerText;
                if (string.Equals(dig, digest, StringComparison.Ordinal))
                    return arq;
            }
            catch
            {
                // arquivo corrompido — segue
            }
        }
        // Reached when no readable file has a matching digest.
        return null;
    }
}
