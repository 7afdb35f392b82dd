// Stand-in for the game's ship component: the forces that drive a ship under sail, oars and rudder.
using UnityEngine;

public partial class Ship : MonoBehaviour
{
    public float m_force = 1f;
    public float m_sailForceFactor = 1f;
    public float m_backwardForce = 1f;
    public float m_rudderSpeed = 1f;
}
