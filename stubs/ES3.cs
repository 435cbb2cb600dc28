// Stand-in for Easy Save 3: Save/Load/KeyExists/DeleteKey kept as JSON in one file per save name.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class ES3
{
    /// <summary>
    /// Files sit under Folder, which the host points at its config folder. Easy Save 3 by default
    /// keeps them under the application's persistent data path.
    /// </summary>
    public static string Folder = Path.Combine(System.AppContext.BaseDirectory, "saves");
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
    private static string PathOf(string file) => Path.Combine(Folder, file);
    private static JsonObject Read(string file) => File.Exists(PathOf(file)) ? JsonNode.Parse(File.ReadAllText(PathOf(file))) as JsonObject ?? new() : new();
    private static void Write(string file, JsonObject o) { Directory.CreateDirectory(Folder); File.WriteAllText(PathOf(file), o.ToJsonString()); }
    public static void Save<T>(string key, T value, string file)
    {
        var o = Read(file);
        o[key] = JsonSerializer.SerializeToNode(value, Options);
        Write(file, o);
    }
    public static T Load<T>(string key, string file)
    {
        var o = Read(file);
        if (!o.ContainsKey(key)) throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{file}\".");
        return o[key].Deserialize<T>(Options);
    }
    public static T Load<T>(string key, string file, T defaultValue) => KeyExists(key, file) ? Load<T>(key, file) : defaultValue;
    public static bool KeyExists(string key, string file) => Read(file).ContainsKey(key);
    public static void DeleteKey(string key, string file) { var o = Read(file); if (o.Remove(key)) Write(file, o); }
    public static void DeleteFile(string file) { if (File.Exists(PathOf(file))) File.Delete(PathOf(file)); }
}
