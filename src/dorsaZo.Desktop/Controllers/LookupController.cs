using dorsaZo.Desktop.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

/// <summary>
/// API de recherche locale<br/>
/// Les valeurs DISTINCT (opérateurs, statuts) servent aux
/// dropdown de filtre multi-critères.
/// </summary>
[ApiController]
[Route("api/lookup")]
[Authorize]
public class LookupController : ControllerBase
{
    private readonly DesktopDbContext _db;

    public LookupController(DesktopDbContext db) => _db = db;

    /// <summary>Liste des opérateurs distincts en base.</summary>
    [HttpGet("operators")]
    public async Task<ActionResult<List<string>>> GetOperators()
    {
        // Null and empty names are dropped so the filter dropdown never offers a blank entry.
        // Duplicates collapse to one entry, sorted alphabetically.
        var operators = await _db.SaleRecords
            .Where(s => s.OperatorName != null && s.OperatorName != "")
            .Select(s => s.OperatorName!)
            .Distinct()
            .OrderBy(o => o)
            .ToListAsync();

        return Ok(operators);
    }

    /// <summary>Statuts de transaction disponibles (valeurs fixes).</summary>
    [HttpGet("statuses")]
    public ActionResult<List<string>> GetStatuses()
    {
        // This list is fixed and never read from the database, so a status stored in sales but not
        // listed here cannot be chosen as a filter.
        return Ok(new List<string> { "Success", "Pending", "Failed" });
    }
}
