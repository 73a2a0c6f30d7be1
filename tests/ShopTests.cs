/*
 * Hosts the example app in memory through WebApplicationFactory and calls it over HTTP. The
 * fixture shares one app, and so one in-memory database, across every test in the class. The tests
 * check query, form and route binding, property injection, the generic order endpoints, the
 * signature gate, Swagger docs and the generated unsigned-path check.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Belterel.MicroService.SourceGenerators.Tests;

/// <summary>
/// End to end through the example web project, whose endpoints the generator writes.
/// </summary>
public class ShopTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    readonly HttpClient client = factory.CreateClient();

    /// <summary>
    /// Sends the fields form-encoded, since form is the default binding. A status outside 2xx
    /// throws and fails the test.
    /// </summary>
    async Task<string> Post(string path, params (string Key, string Value)[] form)
    {
        var response = await client.PostAsync(path, new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Key, f.Value))));
        return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Actions_answer_from_the_query_the_form_and_the_route()
    {
        // Results are serialized as JSON, so strings come back quoted.
        Assert.Equal("\"Hello, Ann!\"", await client.GetStringAsync("/shop/gethello?name=Ann"));
        Assert.Equal("5", await Post("/shop/postsum", ("a", "2"), ("b", "3")));
        // b is left out and takes its default: 2 + 10 = 12.
        Assert.Equal("12", await Post("/shop/postsum", ("a", "2")));
        Assert.Equal("\"item 7\"", await client.GetStringAsync("/shop/item/7"));
    }

    [Fact]
    public async Task FromServices_property_reaches_its_action()
    {
        // "tea" is priced 3.5, while "bread" is not listed, so Find gives null and the action
        // answers 404.
        Assert.Equal("3.5", await client.GetStringAsync("/shop/getprice?good=tea"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/shop/getprice?good=bread")).StatusCode);
    }

    [Fact]
    public async Task Generic_controller_creates_lists_and_deletes_orders()
    {
        // Form keys bind to Order's properties, and Quantity "2" becomes 2.
        await Post("/order/create", ("Id", "a1"), ("Product", "Tea"), ("Quantity", "2"));
        await Post("/order/create", ("Id", "a2"), ("Product", "Cake"), ("Quantity", "1"));
        // GetListAsync orders by Id, and the JSON uses camelCase names.
        Assert.Equal("""[{"id":"a1","product":"Tea","quantity":2},{"id":"a2","product":"Cake","quantity":1}]""", await client.GetStringAsync("/order/getlist"));

        await Post("/order/delete", ("id", "a1"));
        Assert.Equal("""[{"id":"a2","product":"Cake","quantity":1}]""", await client.GetStringAsync("/order/getlist"));
    }

    [Fact]
    public async Task Signature_action_needs_the_header_and_the_unsigned_one_does_not()
    {
        // Without a Signature header the middleware answers 401, but any header value lets it
        // through.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/shop/getsecret")).StatusCode);
        var signed = new HttpRequestMessage(HttpMethod.Get, "/shop/getsecret") { Headers = { { "Signature", "s" } } };
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(signed)).StatusCode);
        Assert.Equal("\"open\"", await client.GetStringAsync("/shop/getopen"));
    }

    [Fact]
    public async Task Swagger_carries_the_xml_docs()
    {
        // Swagger reads the summary and parameter text that the generated endpoints carry.
        var swagger = await client.GetStringAsync("/swagger/v1/swagger.json");
        Assert.Contains("\"summary\": \"Greets a customer.\"", swagger);
        Assert.Contains("\"description\": \"The customer's name.\"", swagger);
    }

    [Fact]
    public void Generated_AllowUnSignature_knows_the_unsigned_path()
    {
        var options = new MicroServiceOptions();
        Assert.True(options.AllowUnSignature("/shop/getopen"));
        // The check matches the template item/{id}, so a concrete id counts too.
        Assert.True(options.AllowUnSignature("/shop/item/7"));
        // GetSecret is marked [Signature], so it is not in the list.
        Assert.False(options.AllowUnSignature("/shop/getsecret"));
    }
}
