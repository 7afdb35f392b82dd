// Stand-in for the game's item database load: when the world loads, the world's ObjectDB takes the start scene's
// items and recipes (CopyOtherDB, the frame after it wakes) and rebuilds its by-name lookups (UpdateRegisters).
// Here there is one database, built from GameContent, so it is its own source.
using System.Linq;
using System.Runtime.CompilerServices;

public partial class ObjectDB
{
    private void Start() { CopyOtherDB(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        if (other != this)
        {
            m_items = other.m_items.ToList();
            m_recipes = other.m_recipes.ToList();
        }
        UpdateRegisters();
    }

    /// <summary>GetItemPrefab looks items up on demand, so there is nothing to rebuild.</summary>
    private void UpdateRegisters() { }
}
