// Stand-in for the game's crafting recipe cost: Recipe.m_resources, the same requirements a piece has.
public partial class Recipe
{
    public Piece.Requirement[] m_resources;
}
