using Belterel.MicroService;
using Microsoft.EntityFrameworkCore;

namespace Shop;

/// <summary>
/// Orders
/// </summary>
[Controller<Order, ShopDb>]
public partial class OrderController
{
    /// <summary>
    /// Lists the orders.
    /// </summary>
    public async Task<IResult> GetListAsync() => Results.Ok(await DbContext.Orders.OrderBy(o => o.Id).ToListAsync());
}
