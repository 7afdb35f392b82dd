// Stand-in for the game's simulation distance: how many zones around each player the world keeps simulated
// (near: fully, far: in part), held by ZNet.
public partial class SimulationDistance
{
    private int m_nearSimulationDistance = 2;
    private int m_farSimulationDistance = 4;
}

public partial class ZNet
{
    private SimulationDistance m_simulationDistance = new SimulationDistance();
}
