namespace QuabeBex.FirstPerson;

/// <summary>
/// What FirstPersonRig.Update tells RestingBodyView each frame: the resting body shows in bed and
/// seated, and stays hidden while dodging and standing.
/// </summary>
internal enum BodyViewMode
{
    Bed,
    Seated,
    Hidden,
    Standing
}
