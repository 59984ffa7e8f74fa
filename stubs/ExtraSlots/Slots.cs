// Stand-in for the Extra Slots mod, loaded only as an installed mod would be: it keeps one row of
// equipment slots at the bottom of the player's inventory, under the player's own part.
namespace ExtraSlots
{
    public static class Slots
    {
        /// <summary>The rows of the player's own part of the inventory.</summary>
        public static int InventoryHeightPlayer
        {
            get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().GetHeight() - 1 : 0; }
        }
    }
}
