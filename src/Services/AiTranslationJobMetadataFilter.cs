/*
 * When a job is created, this Hangfire client filter copies arguments 1 to 3 of
 * AiTranslationJobProcessor.ExecuteAsync jobs into named job parameters. All other jobs pass
 * through unchanged.
 */
using Hangfire.Client;
using Hangfire.Common;

namespace Cheapskate.AITranslator.Services
{
    public sealed class AiTranslationJobMetadataFilter : JobFilterAttribute, IClientFilter
    {
        public void OnCreating(CreatingContext context)
        {
            // The count check guards the read of index 3, and argument 0 is not recorded.
            if (context.Job.Type != typeof(AiTranslationJobProcessor) ||
                context.Job.Method.Name != nameof(AiTranslationJobProcessor.ExecuteAsync) ||
                context.Job.Args.Count < 4)
                return;

            context.SetJobParameter("PageId", context.Job.Args[1]);
            context.SetJobParameter("SourceLanguage", context.Job.Args[2]);
            context.SetJobParameter("TargetLanguage", context.Job.Args[3]);
        }

        public void OnCreated(CreatedContext context)
        {
        }
    }
}
