/*
 * Performs an HTTP GET that is retried on transport failures, up to three attempts, and reports
 * failures as RenderException with code ERR-1003. A non-success status code ends the call at once.
 * Cancellation through the caller's token is rethrown unchanged. Exceptions that are not
 * transport-related propagate without retry. Waits between attempts come from RetryDelayProvider.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NorleVex.Services
{
    internal static class HttpTransportHelper
    {
        private const int MaxAttempts = 3;

        /// <summary>
        /// Supplies the delay before the next attempt; replaceable so that
        /// retry paths can be exercised without real waits.
        /// </summary>
        internal static Func<int, TimeSpan> RetryDelayProvider { get; set; } = attempt =>
            TimeSpan.FromSeconds(2 * attempt);

        public static async Task<string> GetStringWithRetryAsync(
            HttpClient httpClient,
            string url,
            string operationDescription,
            CancellationToken cancellationToken)
        {
            Exception? lastError = null;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Checked before every attempt, so a cancellation raised since the previous try
                // stops the loop before another request is sent.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // HttpClient timeouts surface as OperationCanceledException while the caller's
                    // token is not cancelled. The first catch filter lets them pass to the
                    // transient branch, so they are retried.
                    using var response = await httpClient.GetAsync(url, cancellationToken);

                    if (!response.IsSuccessStatusCode)
                    {
                        // Non-success status is not retried here: the response was received.
                        throw new RenderException(
                            "ERR-1003",
                            $"{operationDescription} returned HTTP {(int)response.StatusCode}.");
                    }

                    return await response.Content.ReadAsStringAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Genuine cancellation: never retried.
                    throw;
                }
                catch (RenderException)
                {
                    // A received non-success response: not retried.
                    throw;
                }
                catch (Exception ex) when (IsTransientTransportError(ex))
                {
                    // Task.Delay runs inside this catch block. If the token is cancelled during
                    // the wait, its exception leaves the method directly instead of reaching the
                    // sibling handlers.
                    lastError = ex;

                    AppLogger.Warn(
                        $"{operationDescription} failed (attempt {attempt}/{MaxAttempts}): {ex.Message}");

                    if (attempt < MaxAttempts)
                        await Task.Delay(RetryDelayProvider(attempt), cancellationToken);
                }
            }

            // After the final transient failure, that exception is kept as the inner exception of
            // the RenderException.
            throw lastError == null
                ? new RenderException("ERR-1003", $"Failed to reach the AI service ({operationDescription}).")
                : new RenderException(
                    "ERR-1003",
                    $"Failed to reach the AI service ({operationDescription}).",
                    lastError);
        }

        private static bool IsTransientTransportError(Exception exception)
        {
            // Walks the InnerException chain, so a wrapper of any type holding a SocketException
            // deeper down still counts as transient.
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                if (current is HttpRequestException
                    || current is IOException
                    || current is System.Net.Sockets.SocketException
                    || current is TimeoutException
                    || current is OperationCanceledException)
                    return true;
            }

            return false;
        }
    }
}
