/*
 * An e-mail account, read from the XML that the InfoContasEmail action returns. Two bool
 * properties are XmlIgnore wrappers over raw stored fields: AutenticarSMTP over an int and Padrao
 * over a "Sim"/"Não" string. The serializer reads and writes only the raw fields, and code should
 * use the wrappers to get a bool.
 */
using System.Xml.Serialization;
namespace Evvinor.Unidanfe.Shared.Model.Information
{
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "contaEmail")]
    public class ContaEmail
    {
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "apelido")]
        public string Apelido { get; set; }

        [XmlIgnore]
        public bool AutenticarSMTP { get => AutenticarSMTPField == 1; set => AutenticarSMTPField = value ? 1 : 0; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "autenticarSMTP")]
        public int AutenticarSMTPField { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "conta")]
        public string Conta { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "email")]
        public string Email { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "enderecoResposta")]
        public object EnderecoResposta { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "erro")]
        public string Erro { get; set; }

        /// <summary>
        /// Serialized as an id attribute on the contaEmail element, not as a child element.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute(AttributeName = "id")]
        public int Id { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "nome")]
        public object Nome { get; set; }

        [XmlIgnore]
        public bool Padrao { get => PadraoField == "Sim"; set => PadraoField = value  ? "Sim" : "Não"; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "padrao")]
        public string PadraoField { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "portaPOP")]
        public int PortaPOP { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "portaSMTP")]
        public int PortaSMTP { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "servidorPOP")]
        public string ServidorPOP { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "servidorSMTP")]
        public string ServidorSMTP { get; set; }
    }
}
