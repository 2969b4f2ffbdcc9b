namespace Telterel.Replication;

/// <summary>Hub-and-spoke HTTP (MVP). Cada caja es satélite salvo el consolidador.</summary>
public sealed class CajaReplicationOptions
{
    public int CajaId { get; set; } = 1;

    /// <summary>Este proceso es el consolidador hub.</summary>
    public bool EsConsolidador { get; set; }

    /// <summary>Base URL del consolidador (ej. http://servidor:7071) desde un satélite.</summary>
    public string? ConsolidadorHost { get; set; } = "http://localhost:7071";
}

public sealed class ReplicationOptions
{
    public int IntervaloSeg { get; set; } = 5;
}
