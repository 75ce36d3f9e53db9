// Stand-in for the game's save library ES3: one file of keys and their values per save name.
using System.IO;
using Newtonsoft.Json.Linq;

public static class ES3
{
    private static JObject Read(string filePath) => File.Exists(filePath) ? JObject.Parse(File.ReadAllText(filePath)) : new JObject();

    public static void Save<T>(string key, T value, string filePath)
    {
        var file = Read(filePath);
        file[key] = JToken.FromObject(value);
        File.WriteAllText(filePath, file.ToString());
    }

    public static T Load<T>(string key, string filePath) => Read(filePath)[key].ToObject<T>();
    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);
}
