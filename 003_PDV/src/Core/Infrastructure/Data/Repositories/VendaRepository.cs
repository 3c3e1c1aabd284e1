/*
 * Sale coupon repository that delegates each operation to DatabaseHelper; only BuscarCupomPorId
 * maps rows itself.
 */
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data.Repositories.Interfaces;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace PDV.Core.Infrastructure.Data.Repositories;

public class VendaRepository : IVendaRepository
{
    private readonly DatabaseHelper _dbHelper;

    public VendaRepository(DatabaseHelper dbHelper)
    {
        _dbHelper = dbHelper;
    }

    public int SaveCupom(Cupom cupom)
    {
        return _dbHelper.SalvarCupom(cupom);
    }

    public Cupom BuscarCupomPorId(int id)
    {
        // The reader is disposed when the method returns. Only the id and coupon number columns
        // are filled; other properties keep their defaults.
        using var reader = _dbHelper.RecuperarCupom(id);
        if (reader.Read()) 
        {
            return new Cupom
            {
                Id = reader.GetInt32(reader.GetOrdinal("cupom_id")),
                NumeroCupom = reader.IsDBNull(reader.GetOrdinal("numero_cupom")) ? null : reader.GetString(reader.GetOrdinal("numero_cupom"))
            };
        }
        // A missing coupon returns null rather than throwing.
        return null;
    }

    public List<Cupom> BuscarCuponsNaoEnviados()
    {
        return _dbHelper.BuscarCupomNaoEnviados();
    }

    public void AtualizarStatusEnvio(int cupomId, string enviado)
    {
        _dbHelper.AtualizarStatusEnvioCupom(cupomId, enviado);
    }

    public void AtualizarCupomComNfce(int cupomId, int nfceId)
    {
        _dbHelper.AtualizarCupomComNfce(cupomId, nfceId);
    }

    /// <summary>
    /// Returns the reader undisposed, so the caller owns it and must dispose it.
    /// </summary>
    public DbDataReader RecuperarCupom(int cupomId)
    {
        return _dbHelper.RecuperarCupom(cupomId);
    }
}
