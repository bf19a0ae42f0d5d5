namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure;

/// <summary>
/// One request to the panel: the operation's name for messages, the path beneath the API prefix,
/// the query arguments, and the JSON body where the request carries one.
/// </summary>
internal sealed record SolusCall(
    HttpMethod Method,
    string Operation,
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    object? Body)
{
    public static SolusCall Get(string operation, string path, params KeyValuePair<string, string>[] query) =>
        new(HttpMethod.Get, operation, path, query, null);

    public static SolusCall Post(string operation, string path, object? body = null) =>
        new(HttpMethod.Post, operation, path, [], body);

    public static SolusCall Delete(string operation, string path) =>
        new(HttpMethod.Delete, operation, path, [], null);
}
