namespace Jalviren.Connector.Services;

/// <summary>
/// The print in hand: which dispatch, the stage it has reached and how many of its pages are out.
/// Pages stays 0 until the documents are downloaded and counted.
/// </summary>
public sealed record ActiveJob(
    string OrderId, string ShortId, string DispatchId, int Attempt, string Stage, int Pages, int PagesDone);
