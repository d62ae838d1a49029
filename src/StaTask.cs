/*
 * Runs a delegate on a new background STA thread and gives its return value, cancellation or
 * exception to the caller as a Task<T>, so callers can await work that needs a single-threaded
 * apartment.
 */
using System.Threading.Tasks;

namespace CaldeVio;

/// <summary>
/// Runs an operation on a dedicated background STA thread and exposes its
/// outcome (result, cancellation or failure) as a task.
/// </summary>
internal static class StaTask
{
    public static Task<T> Run<T>(Func<T> operation, string name)
    {
        // Continuations run asynchronously, so awaiting code does not resume on the short-lived
        // STA thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(operation());
            }
            catch (OperationCanceledException ex)
            {
                completion.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = name
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
