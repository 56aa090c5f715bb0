// Stand-in for Facepunch Steamworks' SteamId: a 64-bit Steam id with Steam's validity rule
// (universe, account type, account number).
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;

        public bool IsValid
        {
            get
            {
                uint instance = (uint)(Value >> 32) & 0xFFFFF;
                int type = (int)(Value >> 52) & 0xF;
                int universe = (int)(Value >> 56);
                if (universe <= 0 || universe >= 5) return false;
                if (type <= 0 || type >= 11) return false;
                // Individual accounts need an account number and a desktop/console/web instance;
                // chat and clan ids (lobbies are chat ids) need an account number.
                if (type == 1) return (uint)Value != 0 && instance <= 4;
                if (type == 7 || type == 3) return (uint)Value != 0;
                return true;
            }
        }

        public override string ToString() => Value.ToString();
    }
}
