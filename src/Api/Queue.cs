/*
 * Declares immutable records that System.Text.Json maps onto snake_case JSON field names through
 * JsonPropertyName attributes. QueueResponse holds a list of QueueEntry items, and MeResponse
 * nests a MeShop value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalviren.Connector.Api;

/// <summary>
/// The property: target puts each attribute on the generated property, so that property's JSON name
/// is used when serializing and deserializing.
/// </summary>
public sealed record MeResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("shop")] MeShop Shop,
    [property: JsonPropertyName("printer_name")] string PrinterName
);

/// <summary>
/// Orders is typed as IReadOnlyList, so callers cannot add or remove entries through it.
/// </summary>
public sealed record QueueResponse(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("orders")] IReadOnlyList<QueueEntry> Orders
);

/// <summary>
/// The three nullable members let a JSON null deserialize to null instead of failing.
/// </summary>
public sealed record QueueEntry(
    [property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("short_id")] string ShortId,
    [property: JsonPropertyName("pages_billed")] int PagesBilled,
    [property: JsonPropertyName("document_count")] int DocumentCount,
    [property: JsonPropertyName("payment_captured_at")] DateTimeOffset? PaymentCapturedAt,
    [property: JsonPropertyName("sla_deadline_at")] DateTimeOffset? SlaDeadlineAt,
    [property: JsonPropertyName("payment_method")] string PaymentMethod,
    [property: JsonPropertyName("manual_print_authorized_by")] string? ManualPrintAuthorizedBy,
    [property: JsonPropertyName("is_head")] bool IsHead
);

/// <summary>
/// UrlExpiresInSeconds is a relative count of seconds, not a timestamp.
/// </summary>
public sealed record DispatchDocument(
    [property: JsonPropertyName("document_id")] string DocumentId,
    [property: JsonPropertyName("position")] int Position,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("url_expires_in_seconds")] int UrlExpiresInSeconds,
    [property: JsonPropertyName("page_count")] int PageCount,
    [property: JsonPropertyName("copies")] int Copies,
    [property: JsonPropertyName("paper_size")] string PaperSize,
    [property: JsonPropertyName("colour_mode")] string ColourMode,
    [property: JsonPropertyName("duplex")] bool Duplex
);
