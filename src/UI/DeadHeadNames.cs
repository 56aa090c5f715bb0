using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    /// <summary>
    /// A dead player's name over the head they left behind, shown while you look at it.
    ///
    /// One of these rides on each WorldSpaceUIPlayerName whose player's head is out. Every frame it sets the
    /// name's alpha, places the name just above the head, and sizes the font by the distance to the camera.
    /// </summary>
    internal sealed class DeadHeadNames : MonoBehaviour
    {
        private float checkTimer;
        private float showTimer;
        private float showTimeTotal;
        private float showTimeTotalResetTimer;
        private float alpha;
        private bool active;

        /// <summary>
        /// Four checks a second, each hit adding 0.25, so the name needs four hits, about a second
        /// of looking, with gaps under half a second.
        /// </summary>
        private const float CheckInterval = 0.25f;
        private const float Range = 15f;
        private const float AimRadius = 0.45f;
        private const float Lift = 0.35f;

        /// <summary>
        /// Drives the name while its player's head is out, and resets a driver seated earlier when it is not.
        /// </summary>
        internal static void Apply(WorldSpaceUIPlayerName name)
        {
            PlayerAvatar avatar = name.playerAvatar;
            PlayerDeathHead? head = HeadOf(avatar);
            var driver = name.GetComponent<DeadHeadNames>();
            if (head == null)
            {
                // Not a dead player: a driver seated earlier starts over.
                if (driver != null && driver.active) driver.Clear();
                return;
            }
            if (driver is null)
                driver = name.gameObject.AddComponent<DeadHeadNames>();
            driver.Drive(name, head);
        }

        /// <summary>
        /// Clearing makes a later death start hidden, with no looking time carried over.
        /// </summary>
        private void Clear()
        {
            active = false;
            alpha = 0f;
            showTimer = 0f;
            showTimeTotal = 0f;
            showTimeTotalResetTimer = 0f;
            checkTimer = 0f;
        }

        private void Drive(WorldSpaceUIPlayerName name, PlayerDeathHead head)
        {
            active = true;

            float dt = Time.deltaTime;
            Camera cam = Camera.main;
            Vector3 centre = head.physGrabObject.centerPoint;

            // This lapse timer runs even while names are not allowed.
            if (showTimeTotalResetTimer > 0f)
            {
                showTimeTotalResetTimer -= dt;
                if (showTimeTotalResetTimer <= 0f) showTimeTotal = 0f;
            }

            bool allowed = cam != null && Allowed();
            if (allowed)
            {
                // checkTimer starts at 0, so the first check runs on the first allowed frame.
                if (checkTimer <= 0f)
                {
                    checkTimer = CheckInterval;
                    if (LookedAt(cam!, centre)) Seen();
                }
                else
                {
                    checkTimer -= dt;
                }
            }

            if (!allowed || showTimer <= 0f)
            {
                // Fades out at rate 20 but in at rate 5, and only ever toward half opacity.
                alpha = Mathf.Lerp(alpha, 0f, dt * 20f);
            }
            else
            {
                showTimer -= dt;
                alpha = Mathf.Lerp(alpha, 0.5f, dt * 5f);
            }

            name.text!.color = new Color(1f, 1f, 1f, alpha);

            // Set every frame, so the name follows the head as it moves.
            name.worldPosition = centre + Vector3.up * Lift;

            // The font shrinks with the distance to the camera: 20 less that distance.
            if (cam != null)
            {
                float d = Vector3.Distance(name.worldPosition, cam!.transform.position);
                // At 5 units the font is 15; at the 15-unit range it is 5.
                name.text!.fontSize = 20f - d;
            }
        }

        /// <summary>
        /// Each check that finds the head looked at adds to a total, which lapses half a second after the last such
        /// check; once the total reaches a second, the name shows for another half second.
        /// </summary>
        private void Seen()
        {
            showTimeTotal += CheckInterval;
            showTimeTotalResetTimer = 0.5f;
            if (showTimeTotal >= 1f) showTimer = 0.5f;
        }

        /// <summary>
        /// No names while spectating, outside the main game state, while the map is open, or when the game's
        /// GameplayManager.playerNames setting is off.
        /// </summary>
        private static bool Allowed()
        {
            if (SpectateCamera.instance != null) return false;
            if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
            if (Map.Instance != null && Map.Instance.Active) return false;
            return GameplayManager.instance != null && GameplayManager.instance.playerNames;
        }

        /// <summary>
        /// Looking at the head: its centre lies in front of the camera within range, close to the line of sight,
        /// and nothing that blocks vision lies between the two.
        /// </summary>
        private static bool LookedAt(Camera cam, Vector3 centre)
        {
            Vector3 from = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            Vector3 toward = centre - from;
            float along = Vector3.Dot(toward, forward);
            if (along <= 0f || along > Range) return false;
            // Squared distance of the centre from the line of sight, against 0.45² = 0.2025.
            if ((toward - forward * along).sqrMagnitude > AimRadius * AimRadius) return false;
            // Players do not block the view.
            Vector3 ray = from - centre;
            int mask = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
            // Cast from the head back to the camera, exactly that far, so any hit lies between
            // them; trigger colliders count as blocking.
            return !Physics.Raycast(centre, ray, ray.magnitude, mask, QueryTriggerInteraction.Collide);
        }

        private static PlayerDeathHead? HeadOf(PlayerAvatar avatar)
        {
            // Only a disabled avatar whose head is triggered and has a grab object; Drive reads
            // that object's centre.
            if (!avatar.isDisabled) return null;
            PlayerDeathHead head = avatar.playerDeathHead;
            return head != null && head.triggered && head.physGrabObject != null ? head : null;
        }
    }
}
