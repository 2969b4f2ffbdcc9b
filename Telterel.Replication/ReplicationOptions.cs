namespace Telterel.Replication;

/// <summary>Hub-and-spoke HTTP. Cada caja es satélite salvo el consolidador.</summary>
public sealed class CajaReplicationOptions
{
    public int CajaId { get; set; } = 1;

    /// <summary>Este proceso es el consolidador hub.</summary>
    public bool EsConsolidador { get; set; }

    /// <summary>Base URL del consolidador (ej. http://servidor:7071) desde un satélite.</summary>
    public string? ConsolidadorHost { get; set; } = "http://localhost:7071";

    /// <summary>Dirección a la que el consolidador envía su anuncio UDP (Caja:DireccionAnuncio).</summary>
    public string DireccionAnuncio { get; set; } = "255.255.255.255";
}

public sealed class ReplicationOptions
{
    public int IntervaloSeg { get; set; } = 5;
}
