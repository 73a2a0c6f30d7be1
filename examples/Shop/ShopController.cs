using Belterel.MicroService;
using Microsoft.AspNetCore.Mvc;

namespace Shop;

/// <summary>
/// Shop
/// </summary>
[Controller]
public partial class ShopController
{
    [FromServices]
    public PriceList? Prices { get; set; }

    /// <summary>
    /// Greets a customer.
    /// </summary>
    /// <param name="name">The customer's name.</param>
    public IResult GetHello([FromQuery] string name) => Results.Ok($"Hello, {name}!");

    /// <summary>
    /// Adds two numbers sent as a form.
    /// </summary>
    /// <param name="a">The first number.</param>
    /// <param name="b">The second number, 10 when left out.</param>
    public IResult PostSum(int a, int b = 10) => Results.Ok(a + b);

    /// <summary>
    /// Reads one item by its id.
    /// </summary>
    /// <param name="id">The item's id.</param>
    [HttpGet("item/{id}"), AllowUnSignature]
    public IResult GetItem(int id) => Results.Ok($"item {id}");

    /// <summary>
    /// The price of a good, from the price list.
    /// </summary>
    /// <param name="good">The good's name.</param>
    public IResult GetPrice([FromQuery] string good)
        => Prices?.Find(good) is decimal price ? Results.Ok(price) : Results.NotFound();

    /// <summary>
    /// Answers only a signed request.
    /// </summary>
    [Signature]
    public IResult GetSecret() => Results.Ok("secret");

    /// <summary>
    /// Answers without a signature.
    /// </summary>
    [AllowUnSignature]
    public IResult GetOpen() => Results.Ok("open");
}
