using UnityEngine;

namespace AdvancedBackpacks
{
    // Places the dock every frame, after movement.
    internal sealed class DockFollower : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after all Update calls, so the dock is placed from this frame's final
        /// positions.
        /// </summary>
        private void LateUpdate() { Backpacks.PlaceDock(); }
    }
}
