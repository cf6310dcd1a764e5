/*
 * Bundles one immutable snapshot of the connector's phase, pairing, shop, printer, spooler,
 * connectivity, queue and error details into a single value.
 */
using Jalviren.Connector.Api;
using Jalviren.Connector.Printing;

namespace Jalviren.Connector.Services;

/// <summary>
/// Record equality compares Queue by list reference, not by its entries, so two snapshots with
/// equal queues in different lists are unequal.
/// </summary>
public sealed record ConnectorStatus(
    ConnectorPhase Phase,
    string? PairingCode,
    DateTimeOffset? PairingExpiresAt,
    string? ShopName,
    string? Mode,
    string? PrinterName,
    string? ColourPrinterName,
    string? PrinterProblem,
    string? ColourPrinterProblem,
    SpoolerState Spooler,
    bool Online,
    bool PushConnected,
    DateTimeOffset? LastHeartbeatAt,
    IReadOnlyList<QueueEntry> Queue,
    ActiveJob? Active,
    string? LastError,
    string? Notice);
