/*
 * Exposes scale reading through IBalancaService by forwarding each call to the BalancaCheckout
 * received in the constructor.
 */
using PDV.Balanca;
using PDV.Core.Application.Services.Interfaces;
using System.Collections.Generic;

namespace PDV.Core.Application.Services
{
    /// <summary>
    /// Adaptador que expõe a leitura de balança via IBalancaService,
    /// delegando a <see cref="BalancaCheckout"/>.
    /// </summary>
    public class BalancaService : IBalancaService
    {
        private readonly BalancaCheckout _balancaCheckout;

        public BalancaService(BalancaCheckout balancaCheckout)
        {
            _balancaCheckout = balancaCheckout;
        }

        public string LerPesoBalanca()
        {
            // When no scale port is set, it returns an empty string without touching the device.
            if (string.IsNullOrEmpty(_balancaCheckout.PortaBalanca))
                return "";

            // The request has to come before the read, and both calls use -1.
            _balancaCheckout.Pede(-1);
            return _balancaCheckout.Recebe(-1);
        }

        public List<string> ListarPortasDisponiveis()
        {
            return _balancaCheckout.ListarPortasDisponiveis();
        }
    }
}
