// Stand-in for the game's interact interface: the Use key (or an item used) on the object in front of the player.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
