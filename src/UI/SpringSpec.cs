/*
 * Immutable set of six spring parameters, stored unchanged by the constructor. A Track whose
 * Spring is never set holds default(SpringSpec), where all six are zero.
 */
namespace SharePermissions.UI
{
    internal readonly struct SpringSpec
    {
        internal readonly float Hz;
        internal readonly float Zeta;
        internal readonly float Gain;
        internal readonly float RimPx;
        internal readonly float ClampPx;
        internal readonly float MaxStep;

        internal SpringSpec(float hz, float zeta, float gain, float rimPx,
                            float clampPx, float maxStep)
        {
            Hz = hz;
            Zeta = zeta;
            Gain = gain;
            RimPx = rimPx;
            ClampPx = clampPx;
            MaxStep = maxStep;
        }
    }
}
