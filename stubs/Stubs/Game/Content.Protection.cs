// Stand-in for the game's building pieces and workbench that Protection's census walks: plain building pieces
// (each placed one is a ZDO with prefab, position, revision and creator) and a workbench whose CraftingStation
// covers the pieces within its build range.
public static partial class GameContent
{
    private static void BuildProtection()
    {
        Prefabs.Add(MakePrefab("wood_wall", typeof(ZNetView), typeof(Piece)));
        Prefabs.Add(MakePrefab("stone_wall", typeof(ZNetView), typeof(Piece)));
        Prefabs.Add(MakePrefab("piece_workbench", typeof(ZNetView), typeof(Piece), typeof(CraftingStation)));
    }
}
