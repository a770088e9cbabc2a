/*
 * Streams an async sequence as newline-delimited JSON: each item becomes one compact JSON value
 * followed by a newline, and the stream is flushed after each item so a reader sees items as they
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Ui
{
	public static class AsyncEnumerableUiRequestExtensions
	{
		private static readonly byte[] NewLine = "\n"u8.ToArray();

		public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
		{
			await using ConfiguredCancelableAsyncEnumerable<T>.Enumerator enumerator = items.WithCancellation(cancellationToken).GetAsyncEnumerator();
			while (await enumerator.MoveNextAsync())
			{
				// The item is serialized as the declared type T and with no token, so cancellation
				// takes effect between items and never partway through one.
				await JsonSerializer.SerializeAsync(stream, enumerator.Current, typeof(T), Shared.Ui.UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
				await stream.WriteAsync(NewLine, cancellationToken);
				await stream.FlushAsync(cancellationToken);
			}
		}
	}
}
