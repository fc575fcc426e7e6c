/// <summary>
/// Per-connection settings: on/off flag, optional expiry date, optional limit, and description.
/// </summary>
internal record ConnectionOptions(bool IsEnabled, System.DateOnly? ExpirationDate, int? Limit, string Description);
