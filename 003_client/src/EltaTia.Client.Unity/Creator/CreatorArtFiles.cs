using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaTia.Client.Unity.UI;
using UnityEngine;

namespace EltaTia.Client.Unity.Creator;

/// <summary>
/// The card-art folder: <c>&lt;artRef&gt;&lt;ext&gt;</c> files for the accepted image
/// extensions. Loading tries the folder first and falls back to the bundled art.
/// Loaded images are cached keyed on the file stamp, so a re-saved file at the same
/// path is decoded again.
/// </summary>
internal sealed class CreatorArtFiles : IDisposable
{
    /// <summary>The accepted art extensions (PNG and JPEG).</summary>
    public static readonly string[] Extensions = { ".png", ".jpg", ".jpeg" };

    private readonly Dictionary<string, (long Stamp, Texture2D Texture)> _cache = new(StringComparer.OrdinalIgnoreCase);

    public CreatorArtFiles(string root) => Root = root;

    /// <summary>The set's art folder.</summary>
    public string Root { get; }

    /// <summary>The number of decoded images currently cached.</summary>
    internal int CachedCount => _cache.Count;

    /// <summary>The file-safe name for a card id: the "eltatia." prefix dropped and dots turned into dashes; null when none can be made.</summary>
    public static string? ArtName(string cardId)
    {
        if (string.IsNullOrWhiteSpace(cardId))
        {
            return null;
        }

        var body = cardId.StartsWith("eltatia.", StringComparison.Ordinal) ? cardId["eltatia.".Length..] : cardId;
        var safe = body.Replace('.', '-');
        return safe.Length == 0 || safe.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? null
            : safe;
    }

    public static string? ImageExtension(string path)
    {
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return Extensions.Contains(ext) ? ext : null;
    }

    /// <summary>Can the runtime decode these bytes as an image?</summary>
    public static bool IsReadableImage(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return false;
        }

        var probe = new Texture2D(2, 2);
        try
        {
            return ImageConversion.LoadImage(probe, bytes);
        }
        finally
        {
            UnityEngine.Object.Destroy(probe);
        }
    }

    /// <summary>Every existing <c>&lt;artRef&gt;&lt;extension&gt;</c> file across the accepted extensions.</summary>
    public IReadOnlyList<string> ExistingFiles(string? artRef)
    {
        if (Root is null || string.IsNullOrEmpty(artRef) || artRef.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return Array.Empty<string>();
        }

        return Extensions
            .Select(ext => Path.Combine(Root, artRef + ext))
            .Where(File.Exists)
            .ToList();
    }

    /// <summary>The existing file for <c>artRef</c> across the accepted extensions; the newest write wins.</summary>
    public string? FindFile(string? artRef)
    {
        if (Root is null || string.IsNullOrEmpty(artRef) || artRef.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        string? best = null;
        var bestStamp = DateTime.MinValue;
        foreach (var ext in Extensions)
        {
            var candidate = Path.Combine(Root, artRef + ext);
            if (!File.Exists(candidate))
            {
                continue;
            }

            var stamp = File.GetLastWriteTimeUtc(candidate);
            if (best is null || !(stamp <= bestStamp))
            {
                best = candidate;
                bestStamp = stamp;
            }
        }

        return best;
    }

    /// <summary>The card's art: own folder first, then the bundled art.</summary>
    public Texture2D? Load(string? artRef)
    {
        if (string.IsNullOrEmpty(artRef))
        {
            return null;
        }

        var file = FindFile(artRef);
        if (file is not null)
        {
            var local = LoadFile(file);
            if (local != null)
            {
                return local;
            }
        }

        return CardDetailView.LoadArtFromResources(artRef);
    }

    private Texture2D? LoadFile(string path)
    {
        long stamp;
        byte[] bytes;
        try
        {
            var info = new FileInfo(path);
            stamp = info.LastWriteTimeUtc.Ticks ^ (info.Length << 1);
            if (_cache.TryGetValue(path, out var cached) && cached.Stamp == stamp)
            {
                return cached.Texture;
            }

            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null; // raced a delete: the bundled fallback stands
        }

        Forget(path);
        var texture = new Texture2D(2, 2) { name = Path.GetFileName(path) };
        if (!ImageConversion.LoadImage(texture, bytes))
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        _cache[path] = (stamp, texture);
        return texture;
    }

    /// <summary>Drop a path's cached decode and destroy its texture.</summary>
    internal void Forget(string path)
    {
        if (!_cache.TryGetValue(path, out var entry))
        {
            return;
        }

        _cache.Remove(path);
        if (entry.Texture != null)
        {
            UnityEngine.Object.Destroy(entry.Texture);
        }
    }

    public void Dispose()
    {
        foreach (var (_, texture) in _cache.Values)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        _cache.Clear();
    }
}
