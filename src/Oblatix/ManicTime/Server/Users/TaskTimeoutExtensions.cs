namespace Oblatix.ManicTime.Server.Users;

public static class TaskTimeoutExtensions
{
    /// <summary>
    /// Waits for the task, throwing TimeoutException after the timeout or when cancelled.
    /// </summary>
    public static Task<T> TimeoutAndCancel<T>(this Task<T> task, TimeSpan timeout, CancellationToken cancellationToken) =>
        task.WaitAsync(timeout, cancellationToken);
}
