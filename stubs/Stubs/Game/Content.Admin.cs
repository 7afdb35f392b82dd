// Stand-in for the game's building pieces that Admin's destroy job finds in ZNetScene: one wooden floor piece.
public static partial class GameContent
{
    private static void BuildAdmin()
    {
        Prefabs.Add(MakePrefab("wood_floor", typeof(ZNetView), typeof(Piece)));
    }
}
