/// <summary>
/// Attribute with no logic; it only carries the AllMembers and Conditional flags.
/// </summary>
public sealed class PreserveAttribute : System.Attribute
{
    public bool AllMembers;
    public bool Conditional;

    public PreserveAttribute()
    {
    }
}
