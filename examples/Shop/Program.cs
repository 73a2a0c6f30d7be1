/*
 * Sets up the Shop example app with an in-memory EF Core database, a singleton price list, the
 * micro-service registrations and middleware, and Swagger.
 */
using Belterel.MicroService;
using Microsoft.EntityFrameworkCore;
using Shop;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDbContext<ShopDb>(o => o.UseInMemoryDatabase("shop"));
builder.Services.AddSingleton<PriceList>();
builder.Services.AddMicroService();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

var app = builder.Build();
app.UseMicroService();
app.UseSwagger();
app.Run();

public partial class Program;
