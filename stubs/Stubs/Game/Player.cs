// Stand-in for the game's player tuning: its carry limit and the stamina running, sneaking, dodging, swimming and
// grappling cost.
public partial class Player
{
    public float m_maxCarryWeight = 300f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public float m_grapplingStaminaDrain = 10f;
}
