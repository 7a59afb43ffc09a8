/*
 * Supplies the globals a test script sees for one HTTP response: a JSON query helper over the
 * body, environment values, assertions, fake data and status checks that fail through Assert.
 */
namespace IntegratedTestsTool.Console.Core;

/// <summary>
/// Globals visible to test scripts: the parsed response, environment values,
/// assertion helpers and fake-data generators.
/// </summary>
public sealed class ScriptGlobals
{
    private readonly HttpResult _response;

    public ScriptGlobals(HttpResult response, Dictionary<string, string> environment)
    {
        _response = response;
        // The body is parsed once per response; empty or invalid JSON becomes an empty object.
        jq = new JqContext(response.Body);
        env = environment;
    }

    public JqContext jq { get; }

    public Dictionary<string, string> env { get; }

    public AssertContext Assert { get; } = new AssertContext();

    public FakerContext Faker { get; } = new FakerContext("en");

    public void EnsureHttpSucceeded()
    {
        // Accepts only 200 through 299, so a redirect such as 302 fails.
        if (_response.StatusCode < 200 || _response.StatusCode >= 300)
            Assert.Fail($"Expected a successful HTTP status (2xx) but got {_response.StatusCode}.");
    }

    public void EnsureHttpStatusEqual(int value)
    {
        if (_response.StatusCode != value)
            Assert.Fail($"Expected a successful HTTP status ({value}) but got {_response.StatusCode}.");
    }
}
