namespace PDV.Desktop.Wpf;

/// <summary>Estado do serviço Windows do App Garçom (GarcomServer.exe --service).</summary>
public enum GarcomServicoEstado { NaoInstalado, Parado, Iniciando, EmExecucao, Parando, Pausado, Desconhecido }
