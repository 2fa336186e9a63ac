/*
 * Exposes authenticated endpoints that let an account queue a data export, list its own exports
 * and download a finished file. Every action reads the caller's mobile-phone claim and filters all
 * database work by it, so a job is reachable only by the account that requested it. RequestExport
 * only stores a job marked Pending; nothing shown here changes that status or writes the file.
 * Download serves a job only once its status reads "Completed" and the file exists under
 * exports/<phone> in the application base directory.
 */
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.Json;

namespace dorsaZo.Desktop.Controllers;

[ApiController]
[Route("api/exports")]
[Authorize]
public class ExportsController : ControllerBase
{
    private readonly DesktopDbContext _db;
    public ExportsController(DesktopDbContext db) { _db = db; }

    [HttpPost]
    public async Task<ActionResult> RequestExport(ExportRequestDto request)
    {
        // A token without a mobile-phone claim gets 401 before any database access.
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone == null) return Unauthorized();

        // SpecifyKind relabels the dates as UTC without shifting them, so an input of 10:00 stays
        // 10:00, now marked UTC. Columns is stored as a JSON array only when it has at least one
        // entry; a null or empty array both store null.
        var job = new ExportJob
        {
            JobId = Guid.NewGuid().ToString(),
            AccountPhone = phone,
            Format = request.Format,
            DataType = request.DataType,
            DateFrom = request.DateFrom == null
                ? null
                : DateTime.SpecifyKind(request.DateFrom.Value, DateTimeKind.Utc),
            DateTo = request.DateTo == null
                ? null
                : DateTime.SpecifyKind(request.DateTo.Value, DateTimeKind.Utc),
            Status = "Pending",
            Columns = request.Columns is { Length: > 0 }
                ? JsonSerializer.Serialize(request.Columns)
                : null
        };

        _db.ExportJobs.Add(job);
        await _db.SaveChangesAsync();

        // RequestedAt is not assigned here, so the returned value is whatever the entity holds
        // after saving.
        return Ok(new ExportJobDto
        {
            JobId = job.JobId,
            Status = job.Status,
            Format = job.Format,
            RequestedAt = job.RequestedAt
        });
    }

    [HttpGet]
    public async Task<ActionResult<List<ExportJobDto>>> GetExports()
    {
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone == null) return Unauthorized();

        // The query is projected in the database and sorted newest first.
        var jobs = await _db.ExportJobs
            .Where(j => j.AccountPhone == phone)
            .OrderByDescending(j => j.RequestedAt)
            .Select(j => new ExportJobDto
            {
                JobId = j.JobId,
                Status = j.Status,
                Format = j.Format,
                RequestedAt = j.RequestedAt,
                CompletedAt = j.CompletedAt,
                RecordCount = j.RecordCount,
                FileName = j.FileName
            })
            .ToListAsync();

        return Ok(jobs);
    }

    [HttpGet("{jobId}/download")]
    public async Task<ActionResult> Download(string jobId)
    {
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone == null) return Unauthorized();

        var job = await _db.ExportJobs
            .FirstOrDefaultAsync(j => j.JobId == jobId && j.AccountPhone == phone);

        if (job == null) return NotFound();
        // The status check is an exact string comparison, so any other value, including Pending,
        // gives 400.
        if (job.Status != "Completed") return BadRequest("Export pas encore prêt.");

        // Each account's files live in a folder named after its phone, and a completed job is
        // expected to carry a FileName.
        var exportsFolder = Path.Combine(AppContext.BaseDirectory, "exports", phone);
        var filePath = Path.Combine(exportsFolder, job.FileName!);

        if (!System.IO.File.Exists(filePath)) return NotFound();

        // Only a Format of exactly "CSV" is served as text/csv; every other value is sent with the
        // spreadsheet content type.
        var contentType = job.Format == "CSV"
            ? "text/csv"
            : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

        return PhysicalFile(filePath, contentType, job.FileName!);
    }
}
