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
