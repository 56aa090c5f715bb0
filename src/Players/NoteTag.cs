namespace SharePermissions.Players
{
    /// <summary>
    /// A note's tag. Ordered by how serious it is, None lowest: NoteTagsCore.MostSerious takes
    /// the largest value.
    /// </summary>
    internal enum NoteTag
    {
        None,
        Good,
        Warning,
        Toxic,
        Griefer,
        Cheater,
    }
}
