using System.IO;
using UnityEngine;

namespace EltaTia.Client.Unity.App;

/// <summary>
/// Writes a crash bundle into Unity's persistent data path under
/// crash-reports/ (one uniquely-named local JSON report per crash).
/// </summary>
public static class CrashReports
{
    public static string Save(string bundleJson)
    {
        var directory = Path.Combine(Application.persistentDataPath, "crash-reports");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory,
            System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-"
            + System.Guid.NewGuid().ToString("N")[..6] + ".json");
        File.WriteAllText(path, bundleJson ?? "{}");
        return path;
    }
}
