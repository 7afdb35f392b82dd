// Stand-in for the game's piece table: the list of pieces a building tool can place.
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
