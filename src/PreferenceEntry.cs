/// <summary>A log payload of two named values (which setting changed, and to what).</summary>
internal sealed class PreferenceEntry<TState, TTarget>
{
    public PreferenceEntry(TState state, TTarget target)
    {
        State = state;
        Target = target;
    }

    public TState State { get; }

    public TTarget Target { get; }
}
