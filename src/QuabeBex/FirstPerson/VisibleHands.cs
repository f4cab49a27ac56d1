namespace QuabeBex.FirstPerson;

/// <summary>
/// Which lower arms the equipment view shows. EquipmentView indexes arrays of four by it.
/// </summary>
[System.Flags]
internal enum VisibleHands
{
    None = 0,
    Left = 1,
    Right = 2,
    Both = Left | Right
}
