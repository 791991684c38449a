/// <summary>
/// Pairs a label with an EntryKind. Both are set only in the constructor, because the setters are
/// private.
/// </summary>
public sealed class TaggedItem
{
    private string label;
    private EntryKind kind;

    public TaggedItem(string label, EntryKind kind)
    {
        this.SetLabel(label);
        this.SetKind(kind);
    }

    public string GetLabel()
    {
        return this.label;
    }

    private void SetLabel(string value)
    {
        this.label = value;
    }

    public EntryKind GetKind()
    {
        return this.kind;
    }

    private void SetKind(EntryKind value)
    {
        this.kind = value;
    }
}
