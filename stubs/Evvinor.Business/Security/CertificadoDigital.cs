// Stand-in da biblioteca de NF-e Evvinor.Business (código externo, não servido por registro):
// carga do certificado A1 e assinatura XML-DSig (RSA-SHA1, C14N, envelopada) dos XML da NF-e.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Evvinor.Exceptions;

namespace Evvinor.Business.Security;

public class CertificadoDigital
{
    /// <summary>Abre o arquivo .pfx/.p12 com a senha; falhas viram CarregarCertificadoException.</summary>
    public X509Certificate2 CarregarCertificadoDigitalA1(string caminho, string senha)
    {
        try
        {
            return X509CertificateLoader.LoadPkcs12FromFile(caminho, senha, X509KeyStorageFlags.Exportable);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new CarregarCertificadoException($"Não foi possível carregar o certificado digital A1 '{caminho}': {ex.Message}", ex);
        }
    }
}

/// <summary>Assinatura do elemento com atributo Id (infNFe, infEvento, infInut), posta no fim do elemento pai.</summary>
internal static class AssinaturaDigital
{
    public static void Assinar(XmlElement elemento, X509Certificate2 certificado)
    {
        if (certificado == null)
            throw new InvalidOperationException("Configuração sem certificado digital: o XML não pode ser assinado.");

        var assinatura = new SignedXml(elemento.OwnerDocument) { SigningKey = certificado.GetRSAPrivateKey() };
        assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        var referencia = new Reference("#" + elemento.GetAttribute("Id")) { DigestMethod = SignedXml.XmlDsigSHA1Url };
        referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        referencia.AddTransform(new XmlDsigC14NTransform());
        assinatura.AddReference(referencia);
        assinatura.KeyInfo = new KeyInfo();
        assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
        assinatura.ComputeSignature();
        elemento.ParentNode!.AppendChild(elemento.OwnerDocument.ImportNode(assinatura.GetXml(), true));
    }

    /// <summary>A Signature irmã do elemento, se houver.</summary>
    public static XmlElement Localizar(XmlElement elemento)
        => elemento.ParentNode!.SelectSingleNode($"*[local-name()='Signature' and namespace-uri()='{SignedXml.XmlDsigNamespaceUrl}']") as XmlElement;

    /// <summary>Confere que a assinatura referencia o Id do elemento e que digest e valor batem com o certificado do KeyInfo.</summary>
    public static bool Verificar(XmlElement elemento)
    {
        var sig = Localizar(elemento);
        if (sig == null)
            return false;
        try
        {
            var assinatura = new SignedXml((XmlElement)elemento.ParentNode!);
            assinatura.LoadXml(sig);
            return assinatura.SignedInfo.References.Count == 1
                && ((Reference)assinatura.SignedInfo.References[0]!).Uri == "#" + elemento.GetAttribute("Id")
                && assinatura.CheckSignature();
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
