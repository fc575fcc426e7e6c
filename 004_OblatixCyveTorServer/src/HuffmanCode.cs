/// <summary>
/// One prefix code: Code holds the bits and Length says how many of them are used.
/// </summary>
internal struct HuffmanCode
{
    public int Code;
    public int Length;
}
