/*
 * Immutable record of enabled flag, optional expiry date, optional user limit and customer name.
 */
using System;

internal record LicenseDetails( bool IsEnabled, DateOnly? ExpiryDate, int? UserLimit, string CustomerName );
