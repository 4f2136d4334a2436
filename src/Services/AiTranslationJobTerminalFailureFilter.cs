/*
 * Hangfire state filter that copies the final state of AiTranslationJobProcessor runs into
 * AiTranslationJobStore. A failed state stores the exception message as the job's error, and a
 * succeeded state empties the stored payload.
 */
using Hangfire.States;
using Hangfire.Storage;

namespace Cheapskate.AITranslator.Services;

public sealed class AiTranslationJobTerminalFailureFilter : IApplyStateFilter
{
    private readonly AiTranslationJobStore _store;

    public AiTranslationJobTerminalFailureFilter(AiTranslationJobStore store)
    {
        _store = store;
    }

    public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
        // Only processor jobs whose first argument is the string job ID are handled. Any other
        // Hangfire job, or one without that argument, is ignored.
        if (context.BackgroundJob.Job.Type != typeof(AiTranslationJobProcessor) ||
            context.BackgroundJob.Job.Args.Count == 0 ||
            context.BackgroundJob.Job.Args[0] is not string jobId)
        {
            return;
        }

        if (context.NewState is FailedState failedState)
        {
            _store.MarkFailed(jobId, failedState.Exception.Message);
        }
        else if (context.NewState is SucceededState)
        {
            _store.ClearPayload(jobId);
        }
    }

    public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
    }
}
