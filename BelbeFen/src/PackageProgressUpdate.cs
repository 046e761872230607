namespace BelbeFen;

/// <summary>
/// One progress report of a download or package step, shown by PackageProgressDialog. Stage and
/// Message are English texts that the dialog localizes.
/// </summary>
internal sealed record PackageProgressUpdate(
    string Stage,
    string Message,
    int? Percent,
    long? BytesReceived,
    long? TotalBytes,
    double BytesPerSecond);
