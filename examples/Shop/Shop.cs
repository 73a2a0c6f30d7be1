using Microsoft.EntityFrameworkCore;

namespace Shop;

/// <summary>
/// An order of the shop.
/// </summary>
public class Order
{
    public string Id { get; set; } = "";
    public string Product { get; set; } = "";
    public int Quantity { get; set; }
}

public class ShopDb(DbContextOptions<ShopDb> options) : DbContext(options)
{
    public DbSet<Order> Orders => Set<Order>();
}

/// <summary>
/// The prices of the goods, a service that ShopController takes by property injection.
/// </summary>
public class PriceList
{
    readonly Dictionary<string, decimal> prices = new(StringComparer.OrdinalIgnoreCase) { ["tea"] = 3.5m, ["cake"] = 4.25m };

    public decimal? Find(string good) => prices.TryGetValue(good, out var price) ? price : null;
}
