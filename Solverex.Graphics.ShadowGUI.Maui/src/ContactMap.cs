using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Solverex.Graphics.ShadowGUI.Maui;

internal sealed class ContactMap
{
  private readonly Dictionary<long, Entry> _contacts = [];

  public int Count => _contacts.Count;

  /// <summary>
  /// This is a live view of the keys; copy it before calling Remove or Reconcile while iterating.
  /// </summary>
  public IReadOnlyCollection<long> PlatformIds => _contacts.Keys;

  /// <summary>Adds (or repositions) a press. An existing mapping is returned untouched.</summary>
  public int Add(long platformId, Vector2 position)
  {
    // A repeated press keeps its id and only takes the new position.
    if (_contacts.TryGetValue(platformId, out var entry))
    {
      entry.Position = position;
      return entry.Id;
    }

    var id = SmallestFreeId();
    _contacts[platformId] = new Entry(id, position);
    return id;
  }

  /// <summary>Repositions a contact; <paramref name="moved"/> reports a genuine position change.</summary>
  public bool TryMove(long platformId, Vector2 position, out int id, out bool moved)
  {
    if (_contacts.TryGetValue(platformId, out var entry))
    {
      id = entry.Id;
      moved = entry.Position != position;
      entry.Position = position;
      return true;
    }
    id = 0;
    moved = false;
    return false;
  }

  public bool TryGet(long platformId, out int id)
  {
    if (_contacts.TryGetValue(platformId, out var entry))
    {
      id = entry.Id;
      return true;
    }
    id = 0;
    return false;
  }

  public bool Remove(long platformId, out int id, out Vector2 lastPosition)
  {
    if (_contacts.Remove(platformId, out var entry))
    {
      id = entry.Id;
      lastPosition = entry.Position;
      return true;
    }
    id = 0;
    lastPosition = default;
    return false;
  }

  /// <summary>
  /// Drops every contact whose platform point is reported not down, returning their ids and last positions.
  /// </summary>
  public List<(int Id, Vector2 LastPosition)> Reconcile(Func<long, bool> stillDown)
  {
    ArgumentNullException.ThrowIfNull(stillDown);

    var released = new List<(int Id, Vector2 LastPosition)>();
    List<long>? lost = null;
    foreach (var (platformId, entry) in _contacts)
    {
      if (stillDown(platformId))
        continue;
      (lost ??= []).Add(platformId);
      released.Add((entry.Id, entry.Position));
    }
    // Removal waits until after the loop, because changing a Dictionary while enumerating it
    // throws.
    if (lost != null)
      foreach (var platformId in lost)
        _contacts.Remove(platformId);
    return released;
  }

  /// <summary>Drops every tracked contact, returning their ids and last positions.</summary>
  public List<(int Id, Vector2 LastPosition)> CancelAll() => Reconcile(_ => false);

  private int SmallestFreeId()
  {
    // Ids start at 1, so 0 never names a contact. With n contacts some id in 1..n+1 is free and
    // the loop ends; ids {1, 3} give 2.
    for (var id = 1; ; id++)
    {
      var taken = false;
      foreach (var entry in _contacts.Values)
      {
        if (entry.Id == id)
        {
          taken = true;
          break;
        }
      }
      if (!taken)
        return id;
    }
  }

  private sealed class Entry(int id, Vector2 position)
  {
    public int Id { get; } = id;
    public Vector2 Position { get; set; } = position;
  }
}

/// <summary>
/// Cached clipboard text, replaced by drops and refreshed from the platform clipboard.
/// </summary>
internal sealed class ClipboardCache
{
  private string? _text;
  private long _generation;

  /// <summary>
  /// The cached platform clipboard text. Readers may run on any thread, so the field reads are volatile.
  /// </summary>
  public string? Text => Volatile.Read(in _text);

  /// <summary> Replaces the cached text with a drop's content. </summary>
  public void Set(string text)
  {
    // The generation moves first so a refresh that snapshotted before this drop sees a changed
    // value and skips its write.
    Interlocked.Increment(ref _generation);
    Volatile.Write(ref _text, text);
  }

  /// <summary>
  /// Refreshes the cached text from the platform clipboard.
  /// A drop that landed mid-read wins: the snapshot is taken before the read, and the write subsequent to it is
  /// skipped when a concurrent <see cref="Set"/> advanced the generation.
  /// </summary>
  public async Task RefreshAsync(Func<Task<string?>> read)
  {
    ArgumentNullException.ThrowIfNull(read);
    var generation = Interlocked.Read(ref _generation);
    string? text;
    try
    {
      text = await read().ConfigureAwait(false);
    }
    catch (Exception)
    {
      // A failing clipboard read must not fault the refresh callers.
      return;
    }
    // Bumping the generation by CAS skips the write when a Set (or another refresh) advanced it
    // since the snapshot: snapshot 4, a drop makes it 5, the exchange expecting 4 fails and the
    // drop's text stays.
    if (Interlocked.CompareExchange(ref _generation, generation + 1, generation) == generation)
      Volatile.Write(ref _text, text);
  }
}
