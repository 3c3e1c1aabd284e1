/*
 * XML shape for TEF pendencies: a pendTEFs root holding a pendencias list of pendencia items,
 * which is never null after construction.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PDV.Core.Infrastructure.External.Integrations.Tef.Sitef
{
    [XmlRootAttribute(ElementName = "pendTEFs", DataType = "string", IsNullable = true)]
    public class PendTEFXml
    {
        [XmlArrayAttribute("pendencias")]
        [XmlArrayItemAttribute("pendencia")]
        public List<PendenciaTEF> Pendencias { get; set; } = new List<PendenciaTEF>();
    }
}
