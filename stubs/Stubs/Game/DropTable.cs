// Stand-in for the game's drop tables and the resource objects holding them: a tree log (TreeLog), a rock in
// parts (MineRock5) and a whole rock or ore vein (MineRock), each dropping between m_dropMin and m_dropMax items.
using UnityEngine;

public partial class DropTable
{
    public int m_dropMin = 1;
    public int m_dropMax = 1;
}

public partial class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public partial class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}
