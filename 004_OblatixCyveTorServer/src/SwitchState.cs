/// <summary>
/// Two-state switch with explicit numeric values.
/// </summary>
internal enum SwitchState
{
    Off = 0,
    On = 1,
}
