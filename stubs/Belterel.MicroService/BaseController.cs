// Stand-in for the runtime library Belterel.MicroService that the generated code calls.
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Belterel.MicroService;

/// <summary>
/// Base of every generated controller; the generated factory fills HttpContext.
/// </summary>
public class BaseController
{
    public HttpContext? HttpContext { get; set; }
}

/// <summary>
/// Base of the generic controllers: create, update and delete of TEntity through TDbContext.
/// </summary>
public class BaseController<TEntity, TDbContext> : BaseController
    where TEntity : class
    where TDbContext : DbContext
{
    public TDbContext DbContext { get; set; } = null!;

    public async Task<IResult> CreateAsync(TEntity entity)
    {
        DbContext.Add(entity);
        await DbContext.SaveChangesAsync();
        return Results.Ok(entity);
    }

    public async Task<IResult> UpdateAsync(TEntity entity)
    {
        DbContext.Update(entity);
        try
        {
            await DbContext.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            return Results.NotFound();
        }
        return Results.Ok(entity);
    }

    public async Task<IResult> DeleteAsync(string id)
    {
        var entity = await DbContext.Set<TEntity>().FindAsync(id);
        if (entity is null) return Results.NotFound();
        DbContext.Remove(entity);
        await DbContext.SaveChangesAsync();
        return Results.Ok(entity);
    }

    public async Task<IResult> MultipleDeleteAsync(IEnumerable<string> ids)
    {
        var removed = new List<TEntity>();
        foreach (var id in ids)
        {
            var entity = await DbContext.Set<TEntity>().FindAsync(id);
            if (entity is null) continue;
            DbContext.Remove(entity);
            removed.Add(entity);
        }
        await DbContext.SaveChangesAsync();
        return Results.Ok(removed);
    }
}
