/// <summary>
/// Maps a pair of strings to one ResolvedValue.
/// </summary>
internal interface IStringPairResolver
{
    ResolvedValue Resolve(string first, string second);
}
