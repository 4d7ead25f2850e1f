// Stand-in for the Easy Save 3 library the game saves with: each save file is a plain text file in the game's folder, one
// "key=value" line per key (the stand-in's own format).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;

public static class ES3
{
    static string PathOf(string filePath) => Path.Combine(Paths.GameRootPath, filePath);

    static Dictionary<string, string> Read(string filePath) => File.Exists(PathOf(filePath))
        ? File.ReadAllLines(PathOf(filePath)).Select(line => line.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
        : new Dictionary<string, string>();

    public static void Save<T>(string key, T value, string filePath)
    {
        var values = Read(filePath);
        values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        File.WriteAllLines(PathOf(filePath), values.Select(kv => kv.Key + "=" + kv.Value));
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
}
