namespace ChestLink.SharedChests;

public static class ChestState
{
    // Reads the chest's latest owner data before a request is built on it.
    public static bool Refresh(Container chest, string reason)
    {
        if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid() || chest.GetInventory() == null)
        {
            Log.Warning($"chest unavailable for {reason}");
            return false;
        }

        // Only a non-owner pulls in changes, because the owner's inventory is already the current
        // one.
        if (!chest.m_nview.IsOwner())
        {
            chest.CheckForChanges();
        }

        return true;
    }
}
