/// <summary>
/// Text encodings a secret can be written in; values are explicit so they stay fixed.
/// </summary>
internal enum SecretEncoding
{
    Hex = 0,
    Base32 = 1,
}
