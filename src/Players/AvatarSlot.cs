namespace SharePermissions.Players
{
    /// <summary>
    /// The slots of a built head look. The values index arrays (a look's colours, the picker's
    /// rows), 0 to 5 without gaps, in the order Hat, Face, Bottom, Nose, Moustache, Upper.
    /// </summary>
    internal enum AvatarSlot
    {
        Hat = 0,
        Face = 1,
        Bottom = 2,
        Nose = 3,
        Moustache = 4,
        Upper = 5,
    }
}
