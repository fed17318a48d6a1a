/// <summary>
/// Declares no members, so any type can implement it without adding code.
/// </summary>
public interface IGrowingLineRenderer
{
}
