// Stand-in for the game's building piece cost: Piece.m_resources, a list of requirements (item and amount).
public partial class Piece
{
    public Requirement[] m_resources;

    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
    }
}

// The piece's build-menu text and category, and whether it may be placed on rock and is enabled.
public partial class Piece
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    public string m_description = string.Empty;
    public bool m_canRockJade;
    public PieceCategory m_category;
    public bool m_enabled = true;
}
