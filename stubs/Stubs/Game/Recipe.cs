// Stand-in for the game's crafting recipe cost: Recipe.m_resources, the same requirements a piece has.
public partial class Recipe
{
    public Piece.Requirement[] m_resources;
}

// What a recipe makes (item and amount), whether it is enabled, and the crafting station it needs.
public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
}
