/*
 * Immutable settings for one print job, plus an exception type carrying only a message.
 */
namespace Jalviren.Connector.Printing;

public sealed record PrintSpec(
    string PrinterName, string PaperSize, bool Colour, bool Duplex, int Copies,
    string DocumentName, string? OutputFile = null);

public sealed class CannotPrintException(string message) : Exception(message);
