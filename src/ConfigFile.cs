/*
 * Holds the state of one file entry: its path, a status, a ConfirmResult, an error, Subtitle items
 * grouped by string, and keyed items with text values in insertion order. Setters are internal, so
 * surrounding code fills the entry in while public callers read it. The keyed items, values and
 * order list are parallel collections that ReplaceEntry updates together. Most getters hand out
 * copies, so callers cannot change the stored collections, but the grouped items are returned as
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed class ConfigFile
{
    readonly string _fileName;
    string[] _names;

    /// <summary>
    /// A public delegate field rather than an event, raised by OnChanged with empty event args.
    /// </summary>
    public EventHandler Loaded;

    /// <summary>
    /// These three collections share keys: ReplaceEntry adds or removes a key in all of them at
    /// once. _orderedKeys keeps first-insertion order for FindFirstValue and GetOrderedKeys.
    /// </summary>
    readonly Dictionary<string, Subtitle> _itemsByKey = new Dictionary<string, Subtitle>();
    readonly List<string> _orderedKeys = new List<string>();
    readonly Dictionary<string, string> _valuesByKey = new Dictionary<string, string>();
    EntryState _status;
    ConfirmResult _parser;
    Exception _error;
    Dictionary<string, List<Subtitle>> _groupedItems;
    bool _loaded;

    public ConfigFile(string filename)
    {
        _fileName = filename;
        SetStatus(EntryState.None);
    }

    public String Filename
    {
        get { return _fileName; }
    }

    public Dictionary<string, Subtitle> GetItemsByKey()
    {
        return new Dictionary<string, Subtitle>(_itemsByKey);
    }

    public Dictionary<string, string> GetValuesByKey()
    {
        return new Dictionary<string, string>(_valuesByKey);
    }

    /// <summary>
    /// Returns a clone so that callers cannot alter the stored array. Before any names are set, it
    /// returns an empty array rather than null.
    /// </summary>
    public string[] GetNames()
    {
        if (null == _names)
        {
            return new string[0];
        }

        return (string[])_names.Clone();
    }

    internal void SetNames(string[] value)
    {
        _names = value;
    }

    public EntryState GetStatus()
    {
        return _status;
    }

    internal void SetStatus(EntryState value)
    {
        _status = value;
    }

    public ConfirmResult GetParser()
    {
        return _parser;
    }

    internal void SetParser(ConfirmResult value)
    {
        _parser = value;
    }

    public Exception GetError()
    {
        return _error;
    }

    internal void SetError(Exception value)
    {
        _error = value;
    }

    public Dictionary<string, List<Subtitle>> GetGroupedItems()
    {
        return _groupedItems;
    }

    internal void SetGroupedItems(Dictionary<string, List<Subtitle>> value)
    {
        _groupedItems = value;
    }

    public bool IsLoaded()
    {
        return _loaded;
    }

    internal void SetLoaded(bool value)
    {
        _loaded = value;
    }

    /// <summary>
    /// Raises Loaded: the session calls it after it changes the request.
    /// </summary>
    internal void OnChanged()
    {
        EventHandler handler = Loaded;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }

    public string GetFileName()
    {
        return Path.GetFileName(_fileName);
    }

    /// <summary>
    /// A request that has ended (finished or failed) may be removed from the list.
    /// </summary>
    public bool CanRemove()
    {
        return GetStatus() == EntryState.Finished || GetStatus() == EntryState.Failed;
    }

    public bool IsReady()
    {
        return GetStatus() == EntryState.Loaded || GetStatus() == EntryState.Modified;
    }

    /// <summary>
    /// Totals the sizes of all group lists and skips null lists. With no grouping set, the count is
    /// 0.
    /// </summary>
    public int CountItems()
    {
        int count = 0;
        if (GetGroupedItems() != null)
        {
            foreach (KeyValuePair<string, List<Subtitle>> pair in GetGroupedItems())
            {
                if (pair.Value != null)
                {
                    count += pair.Value.Count;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Each kind is listed once, in the order it is first met while walking the groups.
    /// </summary>
    public ItemKind[] GetDistinctKinds()
    {
        List<ItemKind> kinds = new List<ItemKind>();
        if (GetGroupedItems() != null)
        {
            foreach (KeyValuePair<string, List<Subtitle>> pair in GetGroupedItems())
            {
                if (pair.Value != null)
                {
                    foreach (Subtitle item in pair.Value)
                    {
                        if (!kinds.Contains(item.GetKind()))
                        {
                            kinds.Add(item.GetKind());
                        }
                    }
                }
            }
        }
        return kinds.ToArray();
    }

    /// <summary>
    /// Walks the keys in insertion order and returns the first value that is neither null nor
    /// empty, or null if there is none.
    /// </summary>
    public string FindFirstValue()
    {
        foreach (string key in _orderedKeys)
        {
            string value;
            if (_valuesByKey.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        return null;
    }

    public string[] GetOrderedKeys()
    {
        return _orderedKeys.ToArray();
    }

    /// <summary>
    /// A null or empty key asks whether any entry exists at all. Otherwise the key must be present
    /// in both the items map and the values map.
    /// </summary>
    internal bool HasEntry(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return _itemsByKey.Count > 0 && _valuesByKey.Count > 0;
        }
        return _itemsByKey.ContainsKey(key) && _valuesByKey.ContainsKey(key);
    }

    /// <summary>
    /// Every existing key whose value equals the new value is dropped first, so afterwards only the
    /// item's key holds that value. Example: with a=x, b=y and order [a, b], replacing with an item
    /// keyed c and value x leaves order [b, c] with c=x. An item whose key already exists keeps its
    /// place in the order.
    /// </summary>
    internal void ReplaceEntry(Subtitle item, string value)
    {
        // Iterates over a copy because removing from a Dictionary while enumerating it throws.
        foreach (KeyValuePair<string, string> pair in new Dictionary<string, string>(_valuesByKey))
        {
            if (pair.Value == value)
            {
                _orderedKeys.Remove(pair.Key);
                _valuesByKey.Remove(pair.Key);
                _itemsByKey.Remove(pair.Key);
            }
        }
        if (!_orderedKeys.Contains(item.GetKey()))
        {
            _orderedKeys.Add(item.GetKey());
        }
        _itemsByKey[item.GetKey()] = item;
        _valuesByKey[item.GetKey()] = value;
    }

    /// <summary>
    /// Matches by reference identity, so an equal but distinct Subtitle is not found.
    /// </summary>
    public bool ContainsItem(Subtitle item)
    {
        foreach (Subtitle existing in _itemsByKey.Values)
        {
            if (ReferenceEquals(existing, item))
            {
                return true;
            }
        }
        return false;
    }
}
