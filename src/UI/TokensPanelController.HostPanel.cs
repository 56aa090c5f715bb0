/*
 * Supplies the header colour, from ModStyle.ConfirmDanger, shared by this tab's confirmation
 * popups.
 */
namespace SharePermissions.UI
{
    using SharePermissions.Core;
    using SharePermissions.Players;
    using SharePermissions.UI.Kit;
    using TMPro;
    using UnityEngine;

    internal sealed partial class TokensPanelController
    {
        private static readonly Color ConfirmHeaderColor = ModStyle.ConfirmDanger;
    }
}
