using System;
using System.IO;
using EltaTia.Client.Session;
using UnityEngine;

namespace EltaTia.Client.Unity.App;

/// <summary>
/// Autosave file in Unity's persistent data path: autosave.json.
/// One Save = one complete commit; a missing file reads as null.
/// </summary>
public sealed class FileAutosaveStore : IAutosaveStore
{
    readonly string _path;

    public FileAutosaveStore(string? directory = null)
        => _path = Path.Combine(directory ?? Application.persistentDataPath, "autosave.json");

    public void Save(string json)
    {
        try { SafeFileWriter.Write(_path, json); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        { Debug.LogError("EltaTia: autosave could not be written: " + e.Message); }
    }

    public string? Load()
        => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    public bool Exists => File.Exists(_path);
}
