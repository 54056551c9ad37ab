/*
 * Keeps a capped, most-recent-last command list with a recall cursor, saving the half-typed draft
 * when browsing starts so that stepping past the newest entry gives it back.
 */
namespace Legend.Native.Services;

public sealed class CommandHistory(List<string> items)
{
    private int _index = items.Count;
    private string _draft = "";

    public void Add(string command)
    {
        // Removing first moves a repeated command to the end instead of duplicating it; a 501st
        // entry drops the oldest.
        items.Remove(command);
        items.Add(command);
        if (items.Count > 500)
        {
            items.RemoveAt(0);
        }
        Reset();
    }

    public string Previous(string currentInput = "")
    {
        if (items.Count == 0)
        {
            return currentInput;
        }
        if (_index >= items.Count)
        {
            _draft = currentInput;
        }
        _index = Math.Clamp(_index - 1, 0, items.Count - 1);
        return items[_index];
    }

    public string Next(string currentInput = "")
    {
        if (_index >= items.Count)
        {
            return currentInput;
        }
        _index++;
        return _index >= items.Count ? _draft : items[_index];
    }

    public void Reset()
    {
        _index = items.Count;
        _draft = "";
    }
}
