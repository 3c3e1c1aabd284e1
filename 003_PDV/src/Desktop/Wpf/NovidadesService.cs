using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PDV.Core.Domain.Entities;
using PDV.Core.Infrastructure.Data;

namespace PDV.Desktop.Wpf;

/// <summary>
/// Notas de novidades do PDV. As notas vêm no arquivo <c>novidades.json</c> da pasta do
/// programa (atualizado junto com cada versão, como o <c>versao.txt</c>); o que cada operador
/// já viu fica na tabela <c>novidades_lidas</c>.
/// </summary>
public class NovidadesService
{
    public const string NomeArquivo = "novidades.json";

    private readonly DatabaseHelper _db;

    public NovidadesService(DatabaseHelper db)
    {
        _db = db;
    }

    private static string CaminhoArquivo => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, NomeArquivo);

    /// <summary>Notas da mais recente para a mais antiga; sem arquivo (ou ilegível), lista vazia.</summary>
    public List<UpdateNews> Carregar()
    {
        try
        {
            if (!File.Exists(CaminhoArquivo))
                return new List<UpdateNews>();

            var notas = JsonConvert.DeserializeObject<List<UpdateNews>>(File.ReadAllText(CaminhoArquivo))
                        ?? new List<UpdateNews>();
            return notas.Where(n => n != null && !string.IsNullOrWhiteSpace(n.Id))
                .OrderByDescending(n => n.DataLancamento)
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.Error("Erro ao ler " + NomeArquivo, ex, nameof(NovidadesService));
            return new List<UpdateNews>();
        }
    }

    /// <summary>Ids das notas que o operador logado já abriu.</summary>
    public HashSet<string> ObterLidas() => _db.ObterNovidadesLidas(Sessao.UsuarioID);

    public void MarcarComoLidas(List<UpdateNews> notas) =>
        _db.MarcarNovidadesComoLidas(Sessao.UsuarioID, notas.Select(n => n.Id));

    /// <summary>Notas ainda não vistas pelo operador logado (o selo do painel).</summary>
    public int ContarNaoLidas()
    {
        var lidas = ObterLidas();
        return Carregar().Count(n => !lidas.Contains(n.Id));
    }

    /// <summary>A nota é da versão instalada (<c>versao.txt</c>)? "2.4" e "2.4.0" são a mesma.</summary>
    public static bool EhVersaoInstalada(string versao)
    {
        if (!Version.TryParse(versao?.Trim(), out var nota) || !Version.TryParse(VersaoApp.Obter(), out var instalada))
            return false;
        return Normalizar(nota) == Normalizar(instalada);
    }

    private static Version Normalizar(Version v) =>
        new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
