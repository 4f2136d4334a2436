/*
 * Mounts the Hangfire dashboard so that only CMS administrators can reach it, and limits their
 * write actions to requeuing failed jobs. Hangfire calls two checks on each request. Authorize
 * decides whether the request is allowed at all. IsReadOnly decides whether action controls are
 * active. Both checks first test the administrator roles. For requeue requests, both also look up
 * the job's current state in Hangfire storage, so a job counts only while it is in the Failed
 * state.
 */
using System;
using Hangfire;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Cheapskate.AITranslator.Infrastructure.Episerver;

/// <summary>
/// Adds the protected Hangfire operations dashboard to the AdminMode pipeline.
/// </summary>
public static class AiTranslationDashboardExtensions
{
    /// <summary>
    /// Default mount path; callers can pass a different path.
    /// </summary>
    public const string DashboardPath = "/episerver/backoffice/ai-translator-jobs";

    public static IApplicationBuilder UseCheapskateAiTranslatorDashboard(
        this IApplicationBuilder app,
        string dashboardPath = DashboardPath)
    {
        ArgumentNullException.ThrowIfNull(app);
        // A blank path is rejected here instead of mounting the dashboard at an unusable route.
        ArgumentException.ThrowIfNullOrWhiteSpace(dashboardPath);

        // The authorization filter gates every dashboard request, while IsReadOnlyFunc only
        // decides whether write controls and commands are active for that request.
        return app.UseHangfireDashboard(dashboardPath, new DashboardOptions
        {
            Authorization = [new CmsAdministratorDashboardAuthorizationFilter()],
            IsReadOnlyFunc = CmsAdministratorDashboardAuthorizationFilter.IsReadOnly
        });
    }

    private sealed class CmsAdministratorDashboardAuthorizationFilter : IDashboardAuthorizationFilter
    {
        public bool Authorize(DashboardContext context)
        {
            var httpContext = context.GetHttpContext();

            if (!IsCmsAdministrator(httpContext.User))
            {
                return false;
            }

            var request = httpContext.Request;
            // Administrators may view every page with GET or HEAD, including pages for jobs that
            // are not in the Failed state.
            if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method))
            {
                return true;
            }

            // Any other method is denied, and POST is allowed only for the pages' stats polls and
            // requeue commands. For example, POST ".../jobs/actions/requeue/42" passes only while
            // job 42 is Failed, and POST ".../jobs/actions/delete/42" is refused.
            return HttpMethods.IsPost(request.Method)
                && (string.Equals(request.Path.Value, "/stats", StringComparison.OrdinalIgnoreCase)
                    || IsFailedJobRequeueCommand(context, request.Path.Value ?? string.Empty));
        }

        public static bool IsReadOnly(DashboardContext context)
        {
            var httpContext = context.GetHttpContext();
            if (!IsCmsAdministrator(httpContext.User))
            {
                return true;
            }

            var path = httpContext.Request.Path.Value ?? string.Empty;
            // The failed-jobs list page is editable so that its requeue controls are available.
            if ((HttpMethods.IsGet(httpContext.Request.Method) || HttpMethods.IsHead(httpContext.Request.Method))
                && EndsWithRoute(path, "/jobs/failed"))
            {
                return false;
            }

            // A job details page is editable only when that job is currently Failed; details pages
            // for other states stay read-only.
            if ((HttpMethods.IsGet(httpContext.Request.Method) || HttpMethods.IsHead(httpContext.Request.Method))
                && TryGetRouteId(path, "/jobs/details/", out var detailsId)
                && IsFailedJob(context, detailsId))
            {
                return false;
            }

            // Everything else is read-only except POST requeue commands. Those must not be
            // read-only, or Hangfire would refuse to run them.
            return !HttpMethods.IsPost(httpContext.Request.Method)
                || !IsFailedJobRequeueCommand(context, path);
        }

        /// <summary>
        /// Either role is enough; a missing or unauthenticated identity yields false.
        /// </summary>
        private static bool IsCmsAdministrator(System.Security.Claims.ClaimsPrincipal user) =>
            user.Identity?.IsAuthenticated == true
            && (user.IsInRole("CmsAdmins") || user.IsInRole("Administrators"));

        private static bool IsFailedJob(DashboardContext context, string jobId)
        {
            // Opens and disposes a storage connection on each check. An unknown job, or a job
            // without state data, gives a null name and therefore false.
            using var connection = context.Storage.GetConnection();
            return string.Equals(
                connection.GetStateData(jobId)?.Name,
                Hangfire.States.FailedState.StateName,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// The bulk route on the failed list is accepted by path alone; the single-job route needs
        /// an id that resolves to a Failed job.
        /// </summary>
        private static bool IsFailedJobRequeueCommand(DashboardContext context, string path) =>
            EndsWithRoute(path, "/jobs/failed/requeue")
            || (TryGetRouteId(path, "/jobs/actions/requeue/", out var jobId)
                && IsFailedJob(context, jobId));

        /// <summary>
        /// Case-insensitive suffix match, so "/Jobs/Failed" matches "/jobs/failed".
        /// </summary>
        private static bool EndsWithRoute(string path, string route) =>
            path.Equals(route, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(route, StringComparison.OrdinalIgnoreCase);

        private static bool TryGetRouteId(string path, string routePrefix, out string jobId)
        {
            // LastIndexOf takes the id after the final occurrence of the prefix.
            var index = path.LastIndexOf(routePrefix, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                jobId = string.Empty;
                return false;
            }

            // Example: "/jobs/details/42/" gives "42", which is accepted. "/jobs/details/a%2Fb"
            // unescapes to "a/b", which is rejected for its slash. A path that ends right after
            // the prefix gives an empty id, which is also rejected.
            jobId = Uri.UnescapeDataString(path[(index + routePrefix.Length)..].Trim('/'));
            return jobId.Length > 0 && !jobId.Contains('/');
        }
    }
}
