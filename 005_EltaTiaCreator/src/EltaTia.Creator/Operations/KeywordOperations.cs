using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EltaTia.Creator.Documents;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Operations;

/// <summary>
/// The operations the keyword view binds its `⋯` menu to, as <see cref="EditCommand"/>s. Every
/// `At` argument is a <see cref="JsonPath"/> resolved *within one operation* against the document
/// as it then stands.
///
/// An operation that cannot be expressed reports <see cref="OperationResult.Blocked"/> with a
/// resource key and arguments.
/// </summary>
public static class KeywordOperations {
  /// <summary>The keyword a new definition is given while still nameless, until it is renamed.</summary>
  public const string DefaultName = "NewKeyword";
  private static readonly Regex Identifier = new Regex("^[A-Za-z][A-Za-z0-9]*$", RegexOptions.CultureInvariant);

  private static JArray Definitions(Workspace w) {
    if (w == null) throw new ArgumentNullException(nameof(w));
    if (w.Keywords.IsBroken) throw new ArgumentException("The keyword library cannot be edited: " + w.Keywords.LoadError, nameof(w));
    return w.Keywords.Root["keywords"] as JArray
        ?? throw new ArgumentException("The keyword library has no keywords list.", nameof(w));
  }
  private static int IndexOf(JArray defs, string keyword) {
    if (keyword == null) throw new ArgumentNullException(nameof(keyword));
    // Entries without a string name are skipped; if names repeat, the first match wins.
    for (var i = 0; i < defs.Count; i++) if (defs[i] is JObject d && NameOf(d) == keyword) return i;
    throw new ArgumentException("Unknown keyword '" + keyword + "'.", nameof(keyword));
  }
  private static JObject ParamsOf(JObject def, string param) {
    if (param == null) throw new ArgumentNullException(nameof(param));
    if (def["params"] is not JObject ps || ps.Property(param) == null)
      throw new ArgumentException("Unknown parameter '" + param + "'.", nameof(param));
    return ps;
  }
  private static string NameOf(JObject def) => def["keyword"] is JValue v && v.Type == JTokenType.String ? (string)v : null;
  private static bool IsName(JToken token, string name) => token is JValue v && v.Type == JTokenType.String && (string)v == name;

  /// <summary>Every place the library or a card references <paramref name="keyword"/>.</summary>
  public static IReadOnlyList<KeywordUsage> FindUsages(Workspace w, string keyword) {
    if (w == null) throw new ArgumentNullException(nameof(w));
    if (keyword == null) throw new ArgumentNullException(nameof(keyword));
    var usages = new List<KeywordUsage>();
    foreach (var file in w.CardSets) {
      // Broken or deleted sets are skipped, so Rename does not rewrite them and Delete does not
      // see their references.
      if (file.IsBroken || file.IsDeleted) continue;
      if (file.Root["cards"] is not JArray cards) continue;
      for (var i = 0; i < cards.Count; i++) {
        if (cards[i] is not JObject card) continue;
        var cardIndex = i;
        var cardId = card["id"] is JValue id && id.Type == JTokenType.String ? (string)id : null;
        var path = JsonPath.Index("cards", i);
        if (card["keywords"] is JArray kw) {
          for (var j = 0; j < kw.Count; j++) {
            if (kw[j] is JObject use && IsName(use["keyword"], keyword))
              usages.Add(new KeywordUsage(file.Ref, cardIndex, cardId, null, JsonPath.Property(JsonPath.Index(JsonPath.Property(path, "keywords"), j), "keyword")));
          }
        }
        // Walk also visits the card's keywords array, but entries there match only when they carry
        // a GrantKeyword or SpotEffect action.
        Walk(card, path, null, keyword, p => usages.Add(new KeywordUsage(file.Ref, cardIndex, cardId, null, p)));
      }
    }
    if (!w.Keywords.IsBroken && w.Keywords.Root["keywords"] is JArray defs) {
      for (var i = 0; i < defs.Count; i++) {
        if (defs[i] is not JObject def) continue;
        var name = def["keyword"] is JValue v && v.Type == JTokenType.String ? (string)v : null;
        // The definition's own "keyword" is left out so its name is not reported as a usage of
        // itself; Rename rewrites that name separately.
        foreach (var property in def.Properties().Where(p => p.Name != "keyword"))
          Walk(property.Value, JsonPath.Property(JsonPath.Index("keywords", i), property.Name), property.Name, keyword, p => usages.Add(new KeywordUsage(FileRef.Keywords, -1, null, name, p)));
      }
    }
    return usages;
  }

  /// <summary>Appends a definition with no parameters and no effects.</summary>
  public static OperationResult NewKeyword(Workspace w) {
    var defs = Definitions(w);
    var taken = new HashSet<string>(defs.OfType<JObject>().Select(NameOf).Where(n => n != null), StringComparer.Ordinal);
    var name = DefaultName;
    // Suffixes start at 2, so the names run NewKeyword, NewKeyword2, NewKeyword3, and so on.
    for (var i = 2; taken.Contains(name); i++) name = DefaultName + i.ToString(CultureInfo.InvariantCulture);
    var def = new JObject { ["keyword"] = name, ["params"] = new JObject(), ["reminder"] = "", ["effects"] = new JArray() };
    return OperationResult.Ok(Edits.Insert(FileRef.Keywords, "keywords", defs.Count, def, "New keyword"));
  }

  /// <summary>Renames a definition and rewrites every document that names it.</summary>
  public static OperationResult Rename(Workspace w, string oldName, string newName) {
    var defs = Definitions(w);
    // An unknown old name throws before the new name is checked.
    var at = IndexOf(defs, oldName);
    if (string.IsNullOrEmpty(newName) || !Identifier.IsMatch(newName))
      return OperationResult.Blocked("creator.blocked.keyword-name-invalid", newName ?? "");
    // Renaming to the current name also counts as taken and is blocked.
    if (defs.OfType<JObject>().Any(d => NameOf(d) == newName))
      return OperationResult.Blocked("creator.blocked.keyword-name-taken", newName);
    var commands = new List<EditCommand> { Edits.Replace(FileRef.Keywords, JsonPath.Property(JsonPath.Index("keywords", at), "keyword"), new JValue(newName)) };
    // Every usage path was resolved against the document before any edit. Each command only swaps
    // a string value and never adds or removes array items, so those paths stay valid throughout
    // the batch.
    foreach (var usage in FindUsages(w, oldName)) commands.Add(Edits.Replace(usage.File, usage.Path, new JValue(newName)));
    return OperationResult.Ok(Edits.Batch("Rename keyword", commands));
  }

  /// <summary>Removes a definition, refusing while a card or definition still references it.</summary>
  public static OperationResult Delete(Workspace w, string keyword) {
    var defs = Definitions(w);
    var at = IndexOf(defs, keyword);
    // A definition that references itself appears among its own usages, so it blocks its own
    // deletion.
    var usages = FindUsages(w, keyword).Select(u => u.CardId ?? u.KeywordName).Distinct(StringComparer.Ordinal).ToArray();
    if (usages.Length > 0) return OperationResult.Blocked("creator.blocked.keyword-in-use", usages);
    return OperationResult.Ok(Edits.RemoveAt(FileRef.Keywords, "keywords", at, "Delete keyword"));
  }

  /// <summary>Renames a parameter, in its declaration, its effects and its reminder texts.</summary>
  public static OperationResult RenameParam(Workspace w, string keyword, string oldParam, string newParam) {
    var defs = Definitions(w);
    var at = IndexOf(defs, keyword);
    // The definition is edited as a clone and swapped in with one Replace, so the live document
    // changes only when the command runs.
    var def = (JObject)defs[at].DeepClone();
    var ps = ParamsOf(def, oldParam);
    if (string.IsNullOrEmpty(newParam) || !Identifier.IsMatch(newParam))
      return OperationResult.Blocked("creator.blocked.param-name-invalid", newParam ?? "");
    if (ps.Property(newParam) != null) return OperationResult.Blocked("creator.blocked.param-name-taken", newParam);
    var renamed = new JObject();
    // Properties are copied into a new object rather than renamed in place, which keeps the
    // parameters in their declared order.
    foreach (var p in ps.Properties()) renamed.Add(p.Name == oldParam ? newParam : p.Name, p.Value);
    def["params"] = renamed;
    // Only strings that are exactly "$" plus the name are rewritten; longer strings that merely
    // contain it stay as they are.
    foreach (var v in StringsIn(def["effects"], "$" + oldParam)) v.Value = "$" + newParam;
    ReplaceInTexts(def, "{" + oldParam + "}", "{" + newParam + "}");
    return OperationResult.Ok(Edits.Replace(FileRef.Keywords, JsonPath.Index("keywords", at), def, "Rename keyword parameter"));
  }

  /// <summary>Deletes a parameter; uses of it substitute its declared default, if it has one.</summary>
  public static OperationResult DeleteParam(Workspace w, string keyword, string param) {
    var defs = Definitions(w);
    var at = IndexOf(defs, keyword);
    var def = (JObject)defs[at].DeepClone();
    var ps = ParamsOf(def, param);
    var spec = ps[param] as JObject;
    var defaultValue = spec?["default"];
    ps.Remove(param);
    if (defaultValue != null)
      foreach (var v in StringsIn(def["effects"], "$" + param)) v.Replace(defaultValue.DeepClone());
    // The placeholder is replaced with an ellipsis, because it has no value to show once the
    // parameter is gone.
    ReplaceInTexts(def, "{" + param + "}", "…");
    return OperationResult.Ok(Edits.Replace(FileRef.Keywords, JsonPath.Index("keywords", at), def, "Delete keyword parameter"));
  }

  // --- Reference collection ---------------------------------------------------------------------

  private static List<JValue> StringsIn(JToken root, string text) => root == null ? new List<JValue>()
      : (root is JContainer container ? container.DescendantsAndSelf() : (IEnumerable<JToken>)new[] { root }).OfType<JValue>().Where(v => v.Type == JTokenType.String && (string)v == text).ToList();

  private static void ReplaceInTexts(JObject def, string placeholder, string replacement) {
    foreach (var name in new[] { "reminder", "cardText" })
      if (def[name] is JValue v && v.Type == JTokenType.String && ((string)v).Contains(placeholder))
        v.Value = ((string)v).Replace(placeholder, replacement);
  }

  /// <summary>
  /// Walks <paramref name="token"/> reporting every place its document references
  /// <paramref name="keyword"/>: a <c>grantKeyword</c>, and the <c>keyword</c> of a
  /// <c>GrantKeyword</c>/<c>SpotEffect</c> action.
  /// </summary>
  private static void Walk(JToken token, string path, string propertyName, string keyword, Action<string> found) {
    switch (token) {
      case JObject o:
        // A grantKeyword counts only as the direct value of that property. Array elements pass a
        // null property name and never match by name, only by their action.
        if (IsKeywordReference(o, propertyName) && IsName(o["keyword"], keyword)) found(JsonPath.Property(path, "keyword"));
        foreach (var p in o.Properties()) Walk(p.Value, JsonPath.Property(path, p.Name), p.Name, keyword, found);
        break;
      case JArray a:
        for (var i = 0; i < a.Count; i++) Walk(a[i], JsonPath.Index(path, i), null, keyword, found);
        break;
    }
  }

  private static bool IsKeywordReference(JObject o, string propertyName) {
    if (propertyName == "grantKeyword") return true;
    return o["action"] is JValue v && v.Type == JTokenType.String && ((string)v == "GrantKeyword" || (string)v == "SpotEffect");
  }
}

/// <summary>The outcome of an operation: an edit command, or a statement of why the edit cannot be expressed by it.</summary>
public sealed class OperationResult {
  private OperationResult(EditCommand command, string blockedKey, IReadOnlyList<string> blockedArgs) { Command = command; BlockedKey = blockedKey; BlockedArgs = blockedArgs; }
  public EditCommand Command { get; }
  /// <summary>
  /// Ok rejects a null command, so a result is blocked exactly when it carries a resource key.
  /// </summary>
  public bool IsBlocked => Command == null;
  /// <summary>The message's resource key.</summary>
  public string BlockedKey { get; }
  public IReadOnlyList<string> BlockedArgs { get; }
  internal static OperationResult Ok(EditCommand command) => new OperationResult(command ?? throw new ArgumentNullException(nameof(command)), null, System.Array.Empty<string>());
  internal static OperationResult Blocked(string key, params string[] args) => new OperationResult(null, key ?? throw new ArgumentNullException(nameof(key)), args ?? System.Array.Empty<string>());
}

/// <summary>One reference to a keyword in a document.</summary>
public sealed class KeywordUsage {
  internal KeywordUsage(FileRef file, int cardIndex, string cardId, string keywordName, string path) { File = file; CardIndex = cardIndex; CardId = cardId; KeywordName = keywordName; Path = path; }
  public FileRef File { get; }
  /// <summary>The card's index in its set, or -1 for a library (definition) reference.</summary>
  public int CardIndex { get; }
  public string CardId { get; }
  /// <summary>For a library reference, the keyword whose definition holds it; null for a card.</summary>
  public string KeywordName { get; }
  public string Path { get; }
  public override string ToString() => File + ":" + Path;
}
