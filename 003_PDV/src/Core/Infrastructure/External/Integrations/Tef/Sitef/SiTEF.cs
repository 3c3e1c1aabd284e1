/*
 * Declares the SiTEF class in the Sitef namespace; it has no fields, methods or constructors.
 */
using System.Drawing.Printing;
using System.Net.Http;
using System.Net.Sockets;
using System.Xml;
using PDV.Integrations.Tef;
using PDV.Core.Infrastructure;
using PDV.Core.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Formatting = System.Xml.Formatting;


namespace PDV.Core.Infrastructure.External.Integrations.Tef.Sitef
{
    public class SiTEF
    {
    }
}
