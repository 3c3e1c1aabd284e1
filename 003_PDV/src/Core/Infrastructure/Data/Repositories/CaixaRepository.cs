/*
 * Implements ICaixaRepository as a thin layer over a DatabaseHelper received in the constructor:
 * most methods pass their arguments unchanged to one DatabaseHelper method and return its result,
 * so query logic and connection handling stay in DatabaseHelper.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data.Repositories.Interfaces;

namespace PDV.Core.Infrastructure.Data.Repositories;

/// <summary>
/// Implementação do repositório de Caixa usando DatabaseHelper
/// </summary>
public class CaixaRepository : ICaixaRepository
{
    private readonly DatabaseHelper _dbHelper;

    public CaixaRepository(DatabaseHelper dbHelper)
    {
        // The helper is stored as given; no null check is made here.
        _dbHelper = dbHelper;
    }

    public Caixa? BuscarCaixaAberto(int usuarioId)
    {
        return _dbHelper.BuscarCaixaAberto(usuarioId);
    }

    public Caixa? GetById(int id)
    {
        return null;
    }

    public void Save(Caixa caixa)
    {
        _dbHelper.SalvarCaixa(caixa);
    }

    /// <summary>
    /// Closing amounts arrive as strings and go to FecharCaixaLocal unparsed, along with its
    /// success flag.
    /// </summary>
    public bool FecharCaixa(int usuarioId, string valorFechamento,
        string valorDinheiro, string valorCheque, string valorOutros)
    {
        return _dbHelper.FecharCaixaLocal(usuarioId, valorFechamento,
            valorDinheiro, valorCheque, valorOutros);
    }

    public Dictionary<string, decimal> BuscarResumoVendas(int caixaId, string dataInicio)
    {
        return _dbHelper.BuscarResumoVendas(caixaId, dataInicio);
    }

    public List<(string formaPagto, decimal total)> BuscarFormasPagamento(
        int caixaId, string dataInicio)
    {
        return _dbHelper.BuscarFormasPagamento(caixaId, dataInicio);
    }

    public decimal BuscarValorDinheiro(int caixaId, string dataInicio)
    {
        return _dbHelper.BuscarValorDinheiro(caixaId, dataInicio);
    }

    /// <summary>
    /// Maps onto the differently named BuscarDataAberturaCaixa; null is passed through when the
    /// helper returns none.
    /// </summary>
    public DateTime? BuscarDataAbertura(int usuarioId)
    {
        return _dbHelper.BuscarDataAberturaCaixa(usuarioId);
    }
}
