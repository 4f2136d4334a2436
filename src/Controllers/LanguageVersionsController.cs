/*
 * JSON endpoints for editors: the language options of a content item, creating its language
 * versions (with AI translation jobs on request) and the status of one translation job. They are
 * the start that an edit-mode client calls.
 */
using Cheapskate.AITranslator.Models;
using Cheapskate.AITranslator.Services;
using EPiServer.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Cheapskate.AITranslator.Controllers;

/// <summary>
/// A user outside these three roles reaches no action. The route base is shared by all three
/// endpoints.
/// </summary>
[ApiController]
[Authorize(Roles = "WebEditors,CmsAdmins,Administrators")]
[Route("cheapskate/ai-translator/language-versions")]
public sealed class LanguageVersionsController : ControllerBase
{
    private readonly ILanguageVersionCreationService _languageVersions;
    private readonly ITranslationJobQueue _translationJobs;

    public LanguageVersionsController(
        ILanguageVersionCreationService languageVersions,
        ITranslationJobQueue translationJobs)
    {
        _languageVersions = languageVersions;
        _translationJobs = translationJobs;
    }

    /// <summary>
    /// The content link arrives as a route string. A link that does not parse and a link to content
    /// that is not localizable both get the same 400 message.
    /// </summary>
    [HttpGet("options/{contentLink}")]
    public IActionResult GetLanguageOptions(string contentLink)
    {
        try
        {
            if (!ContentReference.TryParse(contentLink, out var link) || !_languageVersions.IsContentLocalizable(link))
            {
                return BadRequest(new { message = "Language versions can only be created for localizable content." });
            }

            return Ok(_languageVersions.GetLanguageOptions(link));
        }
        catch (ContentNotFoundException exception)
        {
            // Missing content gives 400 with the exception message, not 404.
            return BadRequest(new { message = exception.Message });
        }
    }

    /// <summary>
    /// Only ArgumentException, InvalidOperationException and ContentNotFoundException become 400
    /// with their message; any other exception is not caught here.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create(LanguageVersionCreationRequest request, CancellationToken cancellationToken)
    {
        try
        {
            return Ok(await _languageVersions.CreateLanguageVersionsAsync(request, cancellationToken));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or ContentNotFoundException)
        {
            return BadRequest(new { message = exception.Message });
        }
    }

    /// <summary>
    /// An unknown job id gives 404, because GetStatus returns null for it.
    /// </summary>
    [HttpGet("jobs/{jobId}")]
    public IActionResult GetStatus(string jobId)
    {
        var status = _translationJobs.GetStatus(jobId);
        return status is null ? NotFound() : Ok(status);
    }
}
