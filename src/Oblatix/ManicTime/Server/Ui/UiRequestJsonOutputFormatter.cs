/*
 * A shared MVC JSON output formatter that serializes UI request responses with the default UI
 * request JSON options.
 */
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiRequestJsonOutputFormatter
{
	public static readonly SystemTextJsonOutputFormatter Default = new SystemTextJsonOutputFormatter(UiRequestJsonOptions.Default);
}
