using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Documents;

/// <summary>
/// One reversible document edit: it may read the document's state when applied, and reverting it
/// restores the document value-for-value. A batch is one command: one undo step.
///
/// Commands are made by <see cref="Edits"/>.
/// </summary>
public abstract class EditCommand {
  internal EditCommand() { }
  /// <summary>What the edit is, for the undo stack and its menu entry.</summary>
  public abstract string Label { get; }
  internal abstract void Apply(Workspace w);
  internal abstract void Revert(Workspace w);
}

/// <summary>The edits the destructive operations of the keyword and card-set-settings slices are built from.</summary>
public static class Edits {
  /// <summary>
  /// Sets <paramref name="property"/> of the object at <paramref name="objectPath"/> to
  /// <paramref name="value"/>; a <c>null</c> value removes the property. The command holds its
  /// own copy of the value, so the caller may discard it.
  /// </summary>
  public static EditCommand SetProperty(FileRef file, string objectPath, string property, JToken value, string label = null) =>
      new SetPropertyCommand(NotNull(file, nameof(file)), NotNull(objectPath, nameof(objectPath)), NotNull(property, nameof(property)), value?.DeepClone(), label ?? "Set " + property);

  /// <summary>Replaces the value at a <see cref="JsonPath"/>; the root cannot be replaced.</summary>
  public static EditCommand Replace(FileRef file, string path, JToken value, string label = null) =>
      new ReplaceCommand(NotNull(file, nameof(file)), NotNull(path, nameof(path)), NotNull(value, nameof(value)).DeepClone(), label ?? "Replace");

  /// <summary>Inserts <paramref name="value"/> into the array at <paramref name="arrayPath"/>, at <paramref name="index"/> (0 for a prepend, the count for an append).</summary>
  public static EditCommand Insert(FileRef file, string arrayPath, int index, JToken value, string label = null) =>
      new InsertCommand(NotNull(file, nameof(file)), NotNull(arrayPath, nameof(arrayPath)), index, NotNull(value, nameof(value)).DeepClone(), label ?? "Insert");

  /// <summary>Removes the element of the array at <paramref name="arrayPath"/> at <paramref name="index"/>.</summary>
  public static EditCommand RemoveAt(FileRef file, string arrayPath, int index, string label = null) =>
      new RemoveAtCommand(NotNull(file, nameof(file)), NotNull(arrayPath, nameof(arrayPath)), index, label ?? "Remove");

  /// <summary>Moves an element of an array, both indices being positions before the move.</summary>
  public static EditCommand Move(FileRef file, string arrayPath, int from, int to, string label = null) =>
      new MoveCommand(NotNull(file, nameof(file)), NotNull(arrayPath, nameof(arrayPath)), from, to, label ?? "Move");

  /// <summary>Several edits as one command: one undo step.</summary>
  public static EditCommand Batch(string label, IReadOnlyList<EditCommand> commands) {
    NotNull(commands, nameof(commands));
    if (commands.Any(c => c == null)) throw new ArgumentException("A command is null.", nameof(commands));
    return new BatchCommand(label ?? "Edit", commands.ToArray());
  }

  /// <summary>Creates a new, empty card set.</summary>
  public static EditCommand CreateCardSet(string name) => new CreateCardSetCommand(NotNull(name, nameof(name)));

  /// <summary>Deletes a card set file.</summary>
  public static EditCommand DeleteCardSet(string name) => new DeleteCardSetCommand(NotNull(name, nameof(name)));

  private static T NotNull<T>(T value, string name) where T : class => value ?? throw new ArgumentNullException(name);
}

/// <summary>Sets one property of one object.</summary>
internal sealed class SetPropertyCommand : EditCommand {
  private readonly FileRef _file;
  private readonly string _objectPath;
  private readonly string _property;
  private readonly JToken _value;
  // What the property held before the edit: the value (a deep copy, so the file's own tree is
  // what a later edit may overwrite — never this record's) and where it stood among the object's
  // properties (reverting must put a property back where it was, or the rewritten file would
  // differ from one never touched).
  private JToken _oldValue;
  private int _oldIndex;

  public SetPropertyCommand(FileRef file, string objectPath, string property, JToken value, string label) {
    _file = file; _objectPath = objectPath; _property = property; _value = value; Label = label;
  }

  public override string Label { get; }

  internal override void Apply(Workspace w) {
    var obj = Target(w);
    var existing = obj.Property(_property, StringComparison.Ordinal);
    _oldValue = existing?.Value.DeepClone();
    _oldIndex = existing == null ? -1 : obj.Properties().ToList().IndexOf(existing);
    if (_value == null) { existing?.Remove(); return; }          // a default is not written down
    if (existing != null) existing.Value = _value.DeepClone();
    else obj.Add(new JProperty(_property, _value.DeepClone()));
  }

  internal override void Revert(Workspace w) {
    var obj = Target(w);
    if (_oldValue == null) { obj.Property(_property, StringComparison.Ordinal)?.Remove(); return; }
    if (obj.Property(_property, StringComparison.Ordinal) is JProperty existing) { existing.Value = _oldValue.DeepClone(); return; }
    var restored = new JProperty(_property, _oldValue.DeepClone());
    if (_oldIndex <= 0 || obj.Count == 0) obj.AddFirst(restored);
    else if (_oldIndex >= obj.Count) obj.Add(restored);
    else obj.Properties().ElementAt(_oldIndex - 1).AddAfterSelf(restored);
  }

  private JObject Target(Workspace w) =>
      JsonPath.Resolve(w.EditableFile(_file).Root, _objectPath) as JObject
      ?? throw new ArgumentException("No object at '" + _objectPath + "' in " + _file + ".");
}

/// <summary>Replaces the value at a path, keeping its place (and so the properties around it).</summary>
internal sealed class ReplaceCommand : EditCommand {
  private readonly FileRef _file;
  private readonly string _path;
  private readonly JToken _value;
  private JToken _oldValue;

  public ReplaceCommand(FileRef file, string path, JToken value, string label) {
    _file = file; _path = path; _value = value; Label = label;
  }

  public override string Label { get; }

  internal override void Apply(Workspace w) { var n = Node(w); _oldValue = n.DeepClone(); n.Replace(_value.DeepClone()); }

  internal override void Revert(Workspace w) => Node(w).Replace(_oldValue.DeepClone());

  private JToken Node(Workspace w) {
    var node = JsonPath.Resolve(w.EditableFile(_file).Root, _path) ?? throw new ArgumentException("Nothing at '" + _path + "' in " + _file + ".");
    if (node.Parent == null) throw new ArgumentException("The document root cannot be replaced.");
    return node;
  }
}

/// <summary>The array the commands below act on.</summary>
internal static class ArrayTarget {
  public static JArray Resolve(Workspace w, FileRef file, string arrayPath) =>
      JsonPath.Resolve(w.EditableFile(file).Root, arrayPath) as JArray
      ?? throw new ArgumentException("No array at '" + arrayPath + "' in " + file + ".");

  /// <summary>Positions are checked before <see cref="Newtonsoft.Json.Linq.JArray"/> sees them: it throws a bare, unnamed exception for a bad index.</summary>
  public static void CheckIndex(int index, int count, string name) {
    if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(name, index, "Index outside the array (" + count + " elements).");
  }
}

/// <summary>Inserts one JSON value into an array.</summary>
internal sealed class InsertCommand : EditCommand {
  private readonly FileRef _file;
  private readonly string _arrayPath;
  private readonly int _index;
  private readonly JToken _value;

  public InsertCommand(FileRef file, string arrayPath, int index, JToken value, string label) {
    _file = file; _arrayPath = arrayPath; _index = index; _value = value; Label = label;
  }

  public override string Label { get; }

  internal override void Apply(Workspace w) {
    var arr = ArrayTarget.Resolve(w, _file, _arrayPath);
    ArrayTarget.CheckIndex(_index, arr.Count + 1, "index");
    arr.Insert(_index, _value.DeepClone());
  }

  internal override void Revert(Workspace w) => ArrayTarget.Resolve(w, _file, _arrayPath).RemoveAt(_index);
}

/// <summary>Removes one element from an array, keeping it for the undo.</summary>
internal sealed class RemoveAtCommand : EditCommand {
  private readonly FileRef _file;
  private readonly string _arrayPath;
  private readonly int _index;
  private JToken _removed;

  public RemoveAtCommand(FileRef file, string arrayPath, int index, string label) {
    _file = file; _arrayPath = arrayPath; _index = index; Label = label;
  }

  public override string Label { get; }

  internal override void Apply(Workspace w) {
    var arr = ArrayTarget.Resolve(w, _file, _arrayPath);
    ArrayTarget.CheckIndex(_index, arr.Count, "index");
    _removed = arr[_index].DeepClone();
    arr.RemoveAt(_index);
  }

  internal override void Revert(Workspace w) => ArrayTarget.Resolve(w, _file, _arrayPath).Insert(_index, _removed.DeepClone());
}

/// <summary>Moves one element of an array from one position to another.</summary>
internal sealed class MoveCommand : EditCommand {
  private readonly FileRef _file;
  private readonly string _arrayPath;
  private readonly int _from;
  private readonly int _to;

  public MoveCommand(FileRef file, string arrayPath, int from, int to, string label) {
    _file = file; _arrayPath = arrayPath; _from = from; _to = to; Label = label;
  }

  public override string Label { get; }

  internal override void Apply(Workspace w) => Move(w, _from, _to);

  internal override void Revert(Workspace w) => Move(w, _to, _from);

  private void Move(Workspace w, int from, int to) {
    var arr = ArrayTarget.Resolve(w, _file, _arrayPath);
    ArrayTarget.CheckIndex(from, arr.Count, "from");
    ArrayTarget.CheckIndex(to, arr.Count, "to");
    if (from == to) return;
    var token = arr[from]; token.Remove(); arr.Insert(to, token);
  }
}
