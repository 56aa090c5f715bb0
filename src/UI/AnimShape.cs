namespace SharePermissions.UI
{
    /// <summary>The shape of a Curve. None is the default curve: no animation, value 1.</summary>
    internal enum AnimShape
    {
        None,
        Sine,
        RaisedCosine,
        Keys,
        Polyline,
        SinBump,
        AttackDecay,
    }
}
